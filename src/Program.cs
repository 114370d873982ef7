/*
 * Starts the desktop application as a single running instance and picks a MySQL host before
 * anything else. Localhost is tried first, then the host saved in the persistent config, and a
 * setup dialog appears if neither connects. The chosen host is saved and the tables are
 * initialized. A license dialog runs when the EAS limit is zero or less, and a folder dialog runs
 * when the saved pics folder is missing. It then registers autostart and a watchdog task, starts
 * sync, and runs the main form; the sync service and database are disposed only after that form
 * closes.
 */
using DraveVio.Forms;
using DraveVio.Services;

namespace DraveVio;

internal static class Program
{
    /// <summary>
    /// Kept in a static field so the named mutex stays owned for the whole run, until ReleaseMutex
    /// at the end of Main.
    /// </summary>
    private static Mutex? _mutex;

    [STAThread]
    static void Main(string[] args)
    {
        // Instancia única (mutex)
        _mutex = new Mutex(true, "DraveVio_SingleInstance", out bool isNewInstance);
        // A second launch returns here without showing anything, because the first process already
        // owns the named mutex.
        if (!isNewInstance) return;

        ApplicationConfiguration.Initialize();

        // Cargar config persistente (IP MySQL, carpeta fotos, credenciales Pics)
        ConfigService.Load();

        // The saved host is used only if the localhost connection test fails.
        string mysqlIp = ConfigService.Config.MysqlIp;

        // Probar primero localhost; si no conecta, la IP guardada.
        // Si ninguna conecta, abrimos el SetupForm para que el usuario configure
        DatabaseService? tmpDb = null;
        var testDb = new DatabaseService("localhost");
        if (testDb.TestConnection())
        {
            mysqlIp = "localhost";
            testDb.Dispose();
        }
        else
        {
            testDb.Dispose();
            if (mysqlIp != "localhost" && !string.IsNullOrEmpty(mysqlIp))
            {
                tmpDb = new DatabaseService(mysqlIp);
                if (!tmpDb.TestConnection())
                {
                    // IP guardada no responde → force setup
                    tmpDb.Dispose();
                    mysqlIp = null!;
                }
                else
                {
                    tmpDb.Dispose();
                }
            }
            else
            {
                // An empty saved value, or one equal to localhost that already failed, leads
                // straight to setup.
                mysqlIp = null!;
            }

            // Si mysqlIp quedó null, mostrar SetupForm (config inicial o reconfiguración)
            if (mysqlIp == null)
            {
                using var setup = new SetupForm();
                // Cancelling setup ends the program before any host is written to the config.
                if (setup.ShowDialog() != DialogResult.OK)
                    return;
                mysqlIp = setup.ResultIp!;
            }
        }

        // Guardar IP que conectó (localhost o remota)
        ConfigService.SetMysqlIp(mysqlIp);

        // Conectar a la DB con la IP elegida
        var db = new DatabaseService(mysqlIp);
        try
        {
            // If this fails, the error message is shown and the program exits without opening any
            // form.
            db.InitializeTables();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error inicializando base de datos:\n{ex.Message}", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            db.Dispose();
            return;
        }

        // Activación por licencia si no hay límite de EAS
        if (db.GetEasLimit() <= 0)
        {
            // Anything other than OK from the license dialog closes the database and exits.
            using var licenseForm = new LicenseForm(db, esPrimeraVez: true);
            if (licenseForm.ShowDialog() != DialogResult.OK)
            {
                db.Dispose();
                return;
            }
        }

        // Verificar que pics sea accesible (setup si no)
        if (!Directory.Exists(ConfigService.Config.PicsPath))
        {
            using var picsSetup = new PicsSetupForm();
            // A cancelled dialog or an empty path leaves the config unchanged, and startup
            // continues anyway.
            if (picsSetup.ShowDialog() == DialogResult.OK && !string.IsNullOrEmpty(picsSetup.ResultPath))
            {
                ConfigService.SetPicsPath(picsSetup.ResultPath);
            }
        }

        EnsureStartupRegistered();
        EnsureWatchdogTask();

        var syncService = new SyncService(db);
        syncService.Start();

        // Blocks until the main form closes; the cleanup below runs only after that.
        Application.Run(new MainForm(db, syncService));

        syncService.Dispose();
        db.Dispose();
        _mutex.ReleaseMutex();
    }

    /// <summary>
    /// Puts the executable path under the current user's Run key so Windows starts it at logon. The
    /// value is rewritten only when it differs, and any error is ignored.
    /// </summary>
    private static void EnsureStartupRegistered()
    {
        try
        {
            var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exePath)) return;
            using var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", true);
            if (rk == null) return;
            var current = rk.GetValue("DraveVio") as string;
            if (current != exePath)
                rk.SetValue("DraveVio", exePath);
        }
        catch { }
    }

    private static void EnsureWatchdogTask()
    {
        try
        {
            var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exePath)) return;
            // If schtasks cannot run, RunCmd returns an empty string, so the name check fails and
            // creation is attempted.
            var existing = RunCmd("schtasks", "/query /tn \"DraveVio_Watchdog\"");
            if (existing.Contains("DraveVio_Watchdog")) return;
            // Runs every minute at the highest run level, and /f overwrites a task with the same
            // name. The path is wrapped in escaped quotes so paths with spaces survive.
            RunCmd("schtasks", $"/create /tn \"DraveVio_Watchdog\" /tr \"\\\"{exePath}\\\"\" /sc minute /mo 1 /rl highest /f");
        }
        catch { }
    }

    /// <summary>
    /// Runs a console program with no window and returns its standard output, or an empty string if
    /// anything throws. Output is read to the end before the 5-second wait, so that wait only
    /// bounds the exit after output closes.
    /// </summary>
    private static string RunCmd(string fileName, string arguments)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var p = System.Diagnostics.Process.Start(psi);
            var output = p?.StandardOutput.ReadToEnd() ?? "";
            p?.WaitForExit(5000);
            return output;
        }
        catch { return ""; }
    }
}
