using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using DraveVio.Services;
using MySql.Data.MySqlClient;

// The tests share one database and one display, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraveVio.Tests;

/// <summary>
/// What the tests share: the stubs' MariaDB (started by stubs/db.sh), the stand-ins started as
/// processes, waits and access to the forms' controls.
/// </summary>
public static class Entorno
{
    public static readonly string Raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));

    /// <summary>
    /// When the test run ends, whichever test ran last, the licence's door count is back to 0, so
    /// that only a user who sets parametros.eas runs the program licensed, and empresa.servidor is
    /// back to the alert server it named before the tests pointed it at theirs.
    /// </summary>
    static Entorno()
    {
        var servidor = (string)Sql("SELECT servidor FROM empresa")!;
        EventHandler alTerminar = (s, e) => { Sql("UPDATE parametros SET eas = 0"); ServidorDeAlertas(servidor); };
        AppDomain.CurrentDomain.DomainUnload += alTerminar;
        AppDomain.CurrentDomain.ProcessExit += alTerminar;
    }

    public static void ServidorDeAlertas(string url) => Sql("UPDATE empresa SET servidor = @s", ("@s", url));

    /// <summary>
    /// A DatabaseService as Program makes it, on tables emptied for the test, with the given
    /// licence door count.
    /// </summary>
    public static DatabaseService BaseLimpia(int limite)
    {
        var db = new DatabaseService("localhost");
        db.InitializeTables();
        Sql("DELETE FROM eas_eventos; DELETE FROM eas_equipos; DELETE FROM etiquetas; DELETE FROM articulos");
        db.SetEasLimit(limite);
        return db;
    }

    public static object? Sql(string sql, params (string, object)[] parametros)
    {
        using var conn = new MySqlConnection("Server=localhost;Port=4000;Database=pos;User=root;Password=YOUR_DB_PASSWORD;SslMode=None;");
        conn.Open();
        using var cmd = new MySqlCommand(sql, conn);
        foreach (var (nombre, valor) in parametros) cmd.Parameters.AddWithValue(nombre, valor);
        return cmd.ExecuteScalar();
    }

    public static bool Esperar(Func<bool> condicion, int segundos = 15)
    {
        var limite = DateTime.Now.AddSeconds(segundos);
        while (DateTime.Now < limite)
        {
            if (condicion()) return true;
            Application.DoEvents();
            Thread.Sleep(100);
        }
        return condicion();
    }

    public static T Campo<T>(object objeto, string nombre) =>
        (T)objeto.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(objeto)!;

    public static Button Boton(Control raiz, string texto) =>
        Todos(raiz).OfType<Button>().First(b => b.Text == texto);

    private static IEnumerable<Control> Todos(Control raiz) =>
        raiz.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Todos(c)));

    /// <summary>
    /// Runs an action that opens modal dialogs, handing each new one to responder from a timer of
    /// the dialog's own message loop. A dialog still open 10 s later is closed, so no test can
    /// hang on one. Returns the titles of the dialogs seen.
    /// </summary>
    public static List<string> ConDialogos(Action accion, Action<Form> responder)
    {
        var vistos = new Dictionary<Form, DateTime>();
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                if (!vistos.ContainsKey(f)) { vistos[f] = DateTime.Now; responder(f); }
                else if (DateTime.Now - vistos[f] > TimeSpan.FromSeconds(10)) f.Close();
            }
        };
        timer.Start();
        accion();
        timer.Stop();
        return vistos.Keys.Select(f => f.Text).ToList();
    }

    public static int PuertoLibre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return puerto;
    }

    public static string Post(string url, string json)
    {
        using var http = new HttpClient();
        var r = http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).Result;
        return r.Content.ReadAsStringAsync().Result;
    }
}

/// <summary>
/// One of the stand-ins in stubs/ (EasGate or AlertServer), run with dotnet on a free port.
/// </summary>
public sealed class StandIn : IDisposable
{
    private readonly string _dll;
    private readonly string[] _args;
    private Process? _proceso;
    public int Puerto { get; }
    public string Url => $"http://127.0.0.1:{Puerto}";

    public StandIn(string nombre, params string[] args)
    {
        var conf = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent!.Name;
        _dll = Path.Combine(Entorno.Raiz, "stubs", nombre, "bin", conf, "net10.0", nombre + ".dll");
        Puerto = Entorno.PuertoLibre();
        _args = args;
        Iniciar();
    }

    public void Iniciar()
    {
        var psi = new ProcessStartInfo("dotnet", $"\"{_dll}\" {Puerto} {string.Join(" ", _args)}")
        {
            UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true
        };
        _proceso = Process.Start(psi)!;
        _proceso.OutputDataReceived += (s, e) => { };
        _proceso.BeginOutputReadLine();
        Assert.True(Entorno.Esperar(() =>
        {
            try { using var c = new TcpClient("127.0.0.1", Puerto); return true; } catch { return false; }
        }), $"{_dll} no arrancó");
    }

    public void Detener()
    {
        if (_proceso is not { HasExited: false }) return;
        _proceso.Kill();
        _proceso.WaitForExit(5000);
    }

    public void Dispose() => Detener();
}
