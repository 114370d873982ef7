/*
 * Asks for the MySQL IP and tries it with a DatabaseService before accepting it. ResultIp is set
 * and the dialog closes with OK only when TestConnection succeeds. Otherwise the status line says
 * why, and the dialog stays open.
 */
using DraveVio.Services;

namespace DraveVio.Forms;

/// <summary>
/// Asks for the MySQL server's IP when neither localhost nor the saved IP answers. It closes
/// with OK only for an IP that connects.
/// </summary>
public class SetupForm : Form
{
    private readonly TextBox _txtIp;
    private readonly Label _lblStatus;

    public string? ResultIp { get; private set; }

    public SetupForm()
    {
        var stack = DialogStyle.Preparar(this, "DraveVio — Configuración", "No se pudo conectar a la base de datos");
        stack.Controls.Add(DialogStyle.Etiqueta("IP del servidor MySQL:"));
        _txtIp = new TextBox { Width = 320, Font = new Font("Segoe UI", 12f), BorderStyle = BorderStyle.FixedSingle };
        stack.Controls.Add(DialogStyle.Fila(_txtIp));
        _lblStatus = DialogStyle.Estado();
        stack.Controls.Add(_lblStatus);

        var btnAceptar = DialogStyle.Boton("Aceptar", DialogStyle.VERDE);
        btnAceptar.Click += BtnAceptar_Click;
        AcceptButton = btnAceptar;
        stack.Controls.Add(DialogStyle.Fila(btnAceptar, DialogStyle.BotonCancelar(this)));
    }

    private void BtnAceptar_Click(object? sender, EventArgs e)
    {
        var ip = _txtIp.Text.Trim();
        if (ip.Length == 0)
        {
            _lblStatus.Text = "Ingresá la IP del servidor.";
            return;
        }

        // The colour is reset on each attempt because an earlier failure left it red.
        _lblStatus.ForeColor = DialogStyle.AZUL;
        _lblStatus.Text = "Probando conexión...";
        // Lets the label repaint before the connection test blocks the UI thread.
        Application.DoEvents();

        // The test service is disposed when the handler returns, on failure as well as on success.
        using var db = new DatabaseService(ip);
        if (!db.TestConnection())
        {
            _lblStatus.ForeColor = DialogStyle.ROJO;
            _lblStatus.Text = $"No se pudo conectar a MySQL en {ip}.";
            return;
        }

        ResultIp = ip;
        DialogResult = DialogResult.OK;
        Close();
    }
}
