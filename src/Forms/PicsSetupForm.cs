/*
 * Asks for the product-photos folder, starting from ConfigService.Config.PicsPath. Examinar opens
 * a folder picker, and Aceptar checks the typed path. Only a folder that exists sets ResultPath
 * and closes with OK; Cancelar closes with Cancel and leaves ResultPath null.
 */
using DraveVio.Services;

namespace DraveVio.Forms;

/// <summary>
/// Asks for the product-photos folder when the configured one does not exist. It closes with OK
/// only for a folder that exists; Cancelar skips the step.
/// </summary>
public class PicsSetupForm : Form
{
    private readonly TextBox _txtPath;
    private readonly Label _lblStatus;

    /// <summary>
    /// Trimmed path that Aceptar accepted; null otherwise.
    /// </summary>
    public string? ResultPath { get; private set; }

    public PicsSetupForm()
    {
        var stack = DialogStyle.Preparar(this, "DraveVio — Carpeta de fotos", "No se encuentra la carpeta de fotos de los artículos");
        stack.Controls.Add(DialogStyle.Etiqueta("Carpeta de fotos:"));
        _txtPath = new TextBox
        {
            Width = 380, Font = new Font("Segoe UI", 11f), BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(0, 0, 12, 0), Text = ConfigService.Config.PicsPath
        };
        var btnExaminar = DialogStyle.Boton("Examinar...", DialogStyle.AZUL, 110);
        btnExaminar.Click += BtnExaminar_Click;
        stack.Controls.Add(DialogStyle.Fila(_txtPath, btnExaminar));
        _lblStatus = DialogStyle.Estado();
        stack.Controls.Add(_lblStatus);

        var btnAceptar = DialogStyle.Boton("Aceptar", DialogStyle.VERDE);
        btnAceptar.Click += BtnAceptar_Click;
        AcceptButton = btnAceptar;
        stack.Controls.Add(DialogStyle.Fila(btnAceptar, DialogStyle.BotonCancelar(this)));
    }

    private void BtnExaminar_Click(object? sender, EventArgs e)
    {
        using var dlg = new FolderBrowserDialog { Description = "Elegí la carpeta de fotos de los artículos" };
        // The picker opens at the typed folder only when that folder exists.
        if (Directory.Exists(_txtPath.Text)) dlg.SelectedPath = _txtPath.Text;
        // A cancelled picker leaves the text as it was.
        if (dlg.ShowDialog(this) == DialogResult.OK) _txtPath.Text = dlg.SelectedPath;
    }

    private void BtnAceptar_Click(object? sender, EventArgs e)
    {
        var path = _txtPath.Text.Trim();
        // The status line keeps Estado's red, and the form stays open so the user can try again.
        if (!Directory.Exists(path))
        {
            _lblStatus.Text = "La carpeta no existe.";
            return;
        }
        ResultPath = path;
        DialogResult = DialogResult.OK;
        Close();
    }
}
