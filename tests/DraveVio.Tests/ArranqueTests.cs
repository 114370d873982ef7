/*
 * Exercises start-up against a MySQL server reached through the Entorno helpers: table creation
 * and the licence limit, config persistence, and the SetupForm, PicsSetupForm and LicenseForm
 * dialogs. The dialogs are driven by clicking their buttons and reading their private controls.
 * Each form is shown first, because PerformClick does nothing on a control that is not visible.
 * Refused input is checked before accepted input.
 */
using DraveVio.Forms;
using DraveVio.Services;
using static DraveVio.Tests.Entorno;

namespace DraveVio.Tests;

/// <summary>
/// Jobs 1–4: start-up, SetupForm, PicsSetupForm and the licence gate.
/// </summary>
public class ArranqueTests
{
    [Fact]
    public void Inicio_CreaLasTablasDosVecesYLeeElLimiteDeLicencia()
    {
        using var db = BaseLimpia(0);
        Assert.Equal(0, db.GetEasLimit());
        // InitializeTables must not break the prepared base, so the limit can still be written and
        // read back.
        db.InitializeTables();
        db.SetEasLimit(3);
        Assert.Equal(3, db.GetEasLimit());
    }

    [Fact]
    public void Config_SeGuardaYSeVuelveACargar()
    {
        ConfigService.SetMysqlIp("servidor-pos");
        ConfigService.SetPicsPath("/srv/fotos");
        // This change is never saved, so Load must replace it with the value from the file.
        ConfigService.Config.MysqlIp = "cambiado sin guardar";
        ConfigService.Load();
        Assert.Equal("servidor-pos", ConfigService.Config.MysqlIp);
        Assert.Equal("/srv/fotos", ConfigService.Config.PicsPath);
    }

    [Fact]
    public void SetupForm_RechazaIpVaciaOInalcanzableYAceptaLaQueConecta()
    {
        using var form = new SetupForm();
        form.Show();
        var txtIp = Campo<TextBox>(form, "_txtIp");
        var estado = Campo<Label>(form, "_lblStatus");
        var aceptar = Boton(form, "Aceptar");

        aceptar.PerformClick();
        Assert.Equal("Ingresá la IP del servidor.", estado.Text);

        // A loopback address where no MySQL is expected to listen.
        txtIp.Text = "127.0.0.2";
        aceptar.PerformClick();
        Assert.Contains("No se pudo conectar", estado.Text);
        Assert.Null(form.ResultIp);

        // The stubs' server offers TLS, as MySQL does, so the connection that is accepted, a new
        // one once the pools are empty, is encrypted.
        int Cifradas() => Convert.ToInt32(Sql("SELECT VARIABLE_VALUE FROM information_schema.GLOBAL_STATUS WHERE VARIABLE_NAME = 'SSL_ACCEPTS'"));
        // Clearing the pools forces a new physical connection, the only kind that can raise
        // SSL_ACCEPTS.
        MySql.Data.MySqlClient.MySqlConnection.ClearAllPools();
        var cifradas = Cifradas();
        txtIp.Text = "localhost";
        aceptar.PerformClick();
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal("localhost", form.ResultIp);
        Assert.True(Cifradas() > cifradas);
    }

    [Fact]
    public void PicsSetupForm_RechazaCarpetaInexistenteYDevuelveLaQueExiste()
    {
        // Set before the form is built, because the text box is filled in the constructor.
        ConfigService.Config.PicsPath = "/no/existe/fotos";
        using var form = new PicsSetupForm();
        form.Show();
        var txtPath = Campo<TextBox>(form, "_txtPath");
        Assert.Equal("/no/existe/fotos", txtPath.Text);

        Boton(form, "Aceptar").PerformClick();
        Assert.Equal("La carpeta no existe.", Campo<Label>(form, "_lblStatus").Text);
        Assert.Null(form.ResultPath);

        // The temp folder exists and has no surrounding spaces, so the trimmed ResultPath equals
        // it.
        txtPath.Text = Path.GetTempPath();
        Boton(form, "Aceptar").PerformClick();
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal(Path.GetTempPath(), form.ResultPath);
    }

    [Fact]
    public void Licencia_ExigeDieciseisCaracteresYElServidorRechazaLaConsulta()
    {
        using var db = BaseLimpia(0);
        using var form = new LicenseForm(db, esPrimeraVez: true);
        form.Show();
        var txt = Campo<TextBox>(form, "_txtLicencia");
        var estado = Campo<Label>(form, "_lblStatus");
        var verificar = Campo<Button>(form, "_btnConsultar");

        // Six characters are refused before any request is sent.
        txt.Text = "ABC123";
        verificar.PerformClick();
        Assert.Equal("La licencia debe tener 16 caracteres.", estado.Text);

        txt.Text = "ABCD1234EFGH5678";
        verificar.PerformClick();
        // The check runs asynchronously, so the test waits for the failure text and prints the
        // last status if it never appears.
        Assert.True(Esperar(() => estado.Text.StartsWith("Error de conexión"), 30), estado.Text);
        // A refused query must leave Activar disabled and the stored limit at 0.
        Assert.False(Campo<Button>(form, "_btnActivar").Enabled);
        Assert.Equal(0, db.GetEasLimit());
    }
}
