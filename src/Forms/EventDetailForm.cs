using DraveVio.Models;
using DraveVio.Services;

namespace DraveVio.Forms;

/// <summary>
/// An event's details and article photo. A pending event can be marked Resuelta or Falsa alarma
/// with a note, which also closes the guards' alert on the alert server; an event already acted
/// on is shown read-only.
/// </summary>
public class EventDetailForm : Form
{
    private readonly EasEvento _evento;
    private readonly DatabaseService _db;
    private readonly TextBox _txtNota;
    private readonly Label _lblStatus;
    private readonly Button _btnResuelta, _btnFalsa;

    public EventDetailForm(EasEvento evento, DatabaseService db)
    {
        _evento = evento;
        _db = db;
        var stack = DialogStyle.Preparar(this, "DraveVio — Detalle del evento", $"Evento #{evento.Codigo}");

        var datos = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 0, 0, 10) };
        AgregarDato(datos, "Hora:", evento.TimestampEvento.ToString("dd/MM/yyyy HH:mm:ss"));
        AgregarDato(datos, "Puerta:", evento.PuertaNombre);
        AgregarDato(datos, "Artículo:", evento.ArticuloNombre);
        AgregarDato(datos, "SKU:", evento.Sku);
        AgregarDato(datos, "EPC:", evento.Epc);
        AgregarDato(datos, "Estado:", NombreAccion(evento.Accion));

        stack.Controls.Add(datos);

        // The photo is looked up in PicsPath as the toast does; a missing file shows none.
        var imgPath = string.IsNullOrEmpty(evento.ArticuloImagen) ? "" : Path.Combine(ConfigService.Config.PicsPath, evento.ArticuloImagen);
        if (File.Exists(imgPath))
        {
            // A copy, so the photo file is not kept locked while the dialog is open.
            using var original = Image.FromFile(imgPath);
            stack.Controls.Add(new PictureBox { Size = new Size(200, 200), SizeMode = PictureBoxSizeMode.Zoom, Image = new Bitmap(original) });
        }

        stack.Controls.Add(DialogStyle.Etiqueta("Nota:"));
        _txtNota = new TextBox
        {
            Width = 500, Height = 70, Multiline = true, Text = evento.Nota, BorderStyle = BorderStyle.FixedSingle,
            ReadOnly = evento.Accion != 0, Margin = new Padding(0, 0, 0, 10)
        };
        stack.Controls.Add(_txtNota);
        _lblStatus = DialogStyle.Estado();
        stack.Controls.Add(_lblStatus);

        _btnResuelta = DialogStyle.Boton("Resuelta", DialogStyle.VERDE);
        _btnResuelta.Click += async (s, e) => await Marcar(1);
        _btnFalsa = DialogStyle.Boton("Falsa alarma", DialogStyle.NARANJA);
        _btnFalsa.Click += async (s, e) => await Marcar(2);
        _btnResuelta.Visible = _btnFalsa.Visible = evento.Accion == 0;
        stack.Controls.Add(DialogStyle.Fila(_btnResuelta, _btnFalsa, DialogStyle.BotonCancelar(this, "Cerrar")));
    }

    private static void AgregarDato(TableLayoutPanel datos, string etiqueta, string valor)
    {
        datos.Controls.Add(new Label { Text = etiqueta, AutoSize = true, ForeColor = Color.FromArgb(100, 116, 139), Margin = new Padding(0, 0, 12, 6) });
        datos.Controls.Add(new Label { Text = valor, AutoSize = true, MaximumSize = new Size(320, 0), Margin = new Padding(0, 0, 0, 6) });
    }

    private static string NombreAccion(int accion) => accion switch { 0 => "Pendiente", 1 => "Resuelta", 2 => "Falsa alarma", _ => "" };

    /// <summary>
    /// Stores the action and note, then closes the guards' alert. A failed reply from the alert
    /// server is shown and the local mark stays.
    /// </summary>
    private async Task Marcar(int accion)
    {
        var nota = _txtNota.Text.Trim();
        _db.UpdateEventoAccion(_evento.Codigo, accion, nota);
        _evento.Accion = accion;
        _evento.Nota = nota;
        _btnResuelta.Enabled = _btnFalsa.Enabled = false;
        _txtNota.ReadOnly = true;

        var alertaId = _db.GetAlertaId(_evento.Codigo);
        var emp = _db.GetEmpresa();
        if (alertaId > 0 && !string.IsNullOrEmpty(emp.Servidor))
        {
            _lblStatus.ForeColor = DialogStyle.AZUL;
            _lblStatus.Text = "Cerrando la alerta de los vigiladores...";
            using var alertService = new AlertService(emp.Servidor, _db.GetCodigoSucursal(), emp.RutaFotos);
            var r = await alertService.ResolverAlerta(alertaId, accion == 1 ? "resuelto" : "falsa_alarma", nota, emp.Codigo.ToString());
            if (!r.ok)
            {
                _lblStatus.ForeColor = DialogStyle.ROJO;
                _lblStatus.Text = $"Marcado como {NombreAccion(accion)}, pero no se pudo cerrar la alerta #{alertaId}: {r.error}";
                return;
            }
        }
        DialogResult = DialogResult.OK;
        Close();
    }
}
