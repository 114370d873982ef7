/*
 * Edits an EasEquipo in place. The constructor fills a two-column grid of captions and inputs from
 * the door. Aceptar validates the inputs, copies them back into Equipo and closes with OK. Probar
 * conexión copies them into a throwaway EasEquipo and queries the device through EasApiService, so
 * Equipo is left as it was. Nothing is saved here, and Cancelar leaves Equipo unchanged.
 */
using DraveVio.Models;
using DraveVio.Services;

namespace DraveVio.Forms;

/// <summary>
/// Edits the door it is given. Aceptar copies the fields into Equipo and closes with OK; the
/// caller saves it.
/// </summary>
public class PuertaForm : Form
{
    private readonly TextBox _txtNombre, _txtIp, _txtUsuario, _txtPassword;
    private readonly NumericUpDown _numPuerto, _numIntervaloSync, _numIntervaloEventos, _numDedup;
    private readonly Label _lblStatus;

    /// <summary>
    /// This is the same object the caller passed in, so after OK the caller's door already holds
    /// the edits.
    /// </summary>
    public EasEquipo Equipo { get; }

    public PuertaForm(EasEquipo equipo)
    {
        Equipo = equipo;
        // Codigo 0 is titled as a new door; any other code is shown as an edit.
        var stack = DialogStyle.Preparar(this, "DraveVio — Puerta",
            equipo.Codigo == 0 ? "Agregar puerta" : $"Editar puerta #{equipo.Codigo}");

        // Each helper adds a caption and then an input, so every pair fills one row of the two
        // columns.
        var campos = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 0, 0, 10) };
        _txtNombre = AgregarTexto(campos, "Nombre:", equipo.Nombre);
        _txtIp = AgregarTexto(campos, "IP:", equipo.Ip);
        // Limited to 1–65535, the valid TCP port numbers.
        _numPuerto = AgregarNumero(campos, "Puerto:", equipo.Puerto, 1, 65535);
        _txtUsuario = AgregarTexto(campos, "Usuario:", equipo.Usuario);
        _txtPassword = AgregarTexto(campos, "Contraseña:", equipo.Password);
        _txtPassword.UseSystemPasswordChar = true;
        _numIntervaloSync = AgregarNumero(campos, "Sync cada (s):", equipo.IntervaloSync, 1, 3600);
        _numIntervaloEventos = AgregarNumero(campos, "Eventos cada (s):", equipo.IntervaloEventos, 1, 3600);
        // This field allows 0, while both intervals start at 1.
        _numDedup = AgregarNumero(campos, "Ignorar repetidas (s):", equipo.DedupSegundos, 0, 3600);
        stack.Controls.Add(campos);

        _lblStatus = DialogStyle.Estado();
        stack.Controls.Add(_lblStatus);

        var btnAceptar = DialogStyle.Boton("Aceptar", DialogStyle.VERDE);
        btnAceptar.Click += BtnAceptar_Click;
        AcceptButton = btnAceptar;
        var btnProbar = DialogStyle.Boton("Probar conexión", DialogStyle.AZUL, 150);
        btnProbar.Click += BtnProbar_Click;
        stack.Controls.Add(DialogStyle.Fila(btnAceptar, btnProbar, DialogStyle.BotonCancelar(this)));
    }

    private static TextBox AgregarTexto(TableLayoutPanel campos, string etiqueta, string valor)
    {
        var txt = new TextBox { Width = 260, Text = valor, BorderStyle = BorderStyle.FixedSingle };
        campos.Controls.Add(DialogStyle.Etiqueta(etiqueta));
        campos.Controls.Add(txt);
        return txt;
    }

    private static NumericUpDown AgregarNumero(TableLayoutPanel campos, string etiqueta, int valor, int min, int max)
    {
        // The value is clamped because NumericUpDown throws when Value is outside Minimum–Maximum.
        // For example, a stored interval of 0 shows as 1 and 5000 shows as 3600, and Aceptar then
        // writes the clamped value.
        var num = new NumericUpDown { Width = 100, Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, valor)) };
        campos.Controls.Add(DialogStyle.Etiqueta(etiqueta));
        campos.Controls.Add(num);
        return num;
    }

    /// <summary>
    /// Copies the fields into the given door, or returns false with a message when Nombre or IP
    /// is empty (an empty IP would make EasApiService build an invalid address).
    /// </summary>
    private bool CopiarCampos(EasEquipo destino)
    {
        // Text made only of whitespace counts as empty. Usuario and Contraseña may stay empty.
        if (string.IsNullOrWhiteSpace(_txtNombre.Text) || string.IsNullOrWhiteSpace(_txtIp.Text))
        {
            // The colour is reset because an earlier Probar may have left it blue or green.
            _lblStatus.ForeColor = DialogStyle.ROJO;
            _lblStatus.Text = "Nombre e IP son obligatorios.";
            return false;
        }
        destino.Nombre = _txtNombre.Text.Trim();
        destino.Ip = _txtIp.Text.Trim();
        // The ranges are whole integers with no decimal places, so the cast loses nothing.
        destino.Puerto = (int)_numPuerto.Value;
        destino.Usuario = _txtUsuario.Text.Trim();
        // The password is not trimmed, so leading or trailing spaces are kept.
        destino.Password = _txtPassword.Text;
        destino.IntervaloSync = (int)_numIntervaloSync.Value;
        destino.IntervaloEventos = (int)_numIntervaloEventos.Value;
        destino.DedupSegundos = (int)_numDedup.Value;
        return true;
    }

    private void BtnAceptar_Click(object? sender, EventArgs e)
    {
        // If validation fails, Equipo is untouched and the form stays open with the message.
        if (!CopiarCampos(Equipo)) return;
        DialogResult = DialogResult.OK;
        Close();
    }

    private async void BtnProbar_Click(object? sender, EventArgs e)
    {
        // The test uses a copy, so the door itself changes only on Aceptar.
        var prueba = new EasEquipo();
        // The copy starts from EasEquipo's defaults, and only the edited fields are overwritten.
        if (!CopiarCampos(prueba)) return;
        _lblStatus.ForeColor = DialogStyle.AZUL;
        _lblStatus.Text = "Consultando equipo...";
        string estado;
        try
        {
            var api = new EasApiService(prueba);
            estado = await api.GetEASStatus();
            api.Dispose();
        }
        catch (UriFormatException) { estado = "OFFLINE"; }
        // Any other status text is shown unchanged, in green.
        _lblStatus.ForeColor = estado == "OFFLINE" ? DialogStyle.ROJO : DialogStyle.VERDE;
        _lblStatus.Text = estado;
    }
}
