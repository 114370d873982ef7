/*
 * Checks a license code with the server, then activates it after the user confirms. A successful
 * Verificar stores the door count and name and enables Activar. Activar asks for confirmation,
 * calls LicenseService.Confirmar and, on success, writes the returned door count to the database,
 * saves the code to the config and closes with OK. Salir or Cancelar closes with Cancel.
 */
using DraveVio.Models;
using DraveVio.Services;

namespace DraveVio.Forms;

public class LicenseForm : Form
{
    private TextBox _txtLicencia;
    private Label _lblStatus;
    private Label _lblInfo;
    private Button _btnConsultar;
    private Button _btnActivar;
    private Button _btnCerrar;
    /// <summary>
    /// Door count from the last successful check. It stays 0 until a check succeeds and is shown in
    /// the confirmation prompt.
    /// </summary>
    private int _cantidadLicencia = 0;
    /// <summary>
    /// Set to true only by a successful check, and Activar does nothing until then.
    /// </summary>
    private bool _consultaOk = false;
    private readonly DatabaseService _db;

    public int CantidadResultado => _cantidadLicencia;
    /// <summary>
    /// Reads the text box live, so it returns whatever is typed now.
    /// </summary>
    public string LicenciaUsada => _txtLicencia.Text.Trim().ToUpper();

    private string _nombreLicencia = "";

    public LicenseForm(DatabaseService db, bool esPrimeraVez = false)
    {
        _db = db;
        InitializeComponent(esPrimeraVez);
    }

    private void InitializeComponent(bool esPrimeraVez)
    {
        Text = esPrimeraVez ? "DraveVio — Activar Licencia" : "DraveVio — Cambiar Licencia";
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10f);
        Padding = new Padding(30, 25, 30, 25);
        AppIcon.Apply(this);

        // ─── Container (vertical layout) ───
        var stack = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Dock = DockStyle.Fill,
            Padding = new Padding(0)
        };
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        // ─── Título ───
        var titulo = new Label
        {
            Text = esPrimeraVez
                ? "Ingresá el código de licencia para activar el sistema"
                : "Ingresá un nuevo código de licencia",
            Font = new Font("Segoe UI Semibold", 14f),
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 5),
            MaximumSize = new Size(500, 0)
        };
        stack.Controls.Add(titulo);

        // ─── subtítulo ───
        var licenciaActual = string.IsNullOrEmpty(ConfigService.Config.Licencia)
            ? "Ninguna" : ConfigService.Config.Licencia;
        var subtitulo = new Label
        {
            Text = $"Licencia actual: {licenciaActual}",
            Font = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(140, 140, 140),
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 15)
        };
        stack.Controls.Add(subtitulo);

        // ─── separador ───
        var sep = new Panel
        {
            Height = 1,
            BackColor = Color.FromArgb(220, 220, 220),
            Margin = new Padding(0, 0, 0, 20),
            Width = 500
        };
        stack.Controls.Add(sep);

        // ─── Label para el input ───
        var lblInput = new Label
        {
            Text = "Código de licencia:",
            Font = new Font("Segoe UI", 10f),
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 8)
        };
        stack.Controls.Add(lblInput);

        // ─── Fila input + botón consultar ───
        var inputRow = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 20)
        };

        _txtLicencia = new TextBox
        {
            Width = 320,
            Height = 38,
            MaxLength = 16,
            CharacterCasing = CharacterCasing.Upper,
            Font = new Font("Cascadia Mono, Consolas", 16f),
            BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(0, 0, 12, 0)
        };
        inputRow.Controls.Add(_txtLicencia);

        _btnConsultar = new Button
        {
            Text = "Verificar",
            Width = 130, Height = 38,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(59, 130, 246),
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 11f),
            Cursor = Cursors.Hand
        };
        _btnConsultar.FlatAppearance.BorderSize = 0;
        _btnConsultar.Click += BtnConsultar_Click;
        inputRow.Controls.Add(_btnConsultar);

        stack.Controls.Add(inputRow);

        // ─── Info de la consulta ───
        _lblInfo = new Label
        {
            Text = "",
            AutoSize = true,
            Font = new Font("Segoe UI", 11f),
            MaximumSize = new Size(500, 0),
            Margin = new Padding(0, 0, 0, 5)
        };
        stack.Controls.Add(_lblInfo);

        _lblStatus = new Label
        {
            Text = "",
            AutoSize = true,
            ForeColor = Color.FromArgb(220, 38, 38),
            Font = new Font("Segoe UI", 9.5f),
            MaximumSize = new Size(500, 0),
            Margin = new Padding(0, 0, 0, 20)
        };
        stack.Controls.Add(_lblStatus);

        // ─── Botones acción ───
        var actionsPanel = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = new Padding(0)
        };

        _btnActivar = new Button
        {
            Text = "Activar Licencia",
            Width = 180, Height = 42,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(22, 163, 74),
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 11f),
            Cursor = Cursors.Hand,
            Enabled = false
        };
        _btnActivar.FlatAppearance.BorderSize = 0;
        _btnActivar.Click += BtnActivar_Click;
        actionsPanel.Controls.Add(_btnActivar);
        actionsPanel.Controls.Add(new Panel { Width = 180, Height = 1 });

        _btnCerrar = new Button
        {
            Text = esPrimeraVez ? "Salir" : "Cancelar",
            Width = 110, Height = 42,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(243, 244, 246),
            ForeColor = Color.FromArgb(55, 65, 81),
            Font = new Font("Segoe UI", 11f),
            Cursor = Cursors.Hand
        };
        _btnCerrar.FlatAppearance.BorderColor = Color.FromArgb(209, 213, 219);
        _btnCerrar.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        actionsPanel.Controls.Add(_btnCerrar);

        stack.Controls.Add(actionsPanel);
        Controls.Add(stack);
    }

    private async void BtnConsultar_Click(object sender, EventArgs e)
    {
        var licencia = _txtLicencia.Text.Trim();
        // The text box caps input at 16 characters, so this rejects shorter codes before any
        // server call.
        if (licencia.Length != 16)
        {
            _lblStatus.ForeColor = Color.FromArgb(220, 38, 38);
            _lblStatus.Text = "La licencia debe tener 16 caracteres.";
            return;
        }

        _btnConsultar.Enabled = false;
        _btnConsultar.Text = "Verificando...";
        _lblStatus.ForeColor = Color.FromArgb(59, 130, 246);
        _lblStatus.Text = "Consultando servidor...";
        _lblInfo.Text = "";
        // Lets the disabled button and status text repaint before the await.
        Application.DoEvents();

        var r = await LicenseService.Consultar(licencia);

        if (r.ok)
        {
            _cantidadLicencia = r.cantidad;
            _nombreLicencia = r.nombre;
            _consultaOk = true;
            _lblInfo.ForeColor = Color.FromArgb(22, 163, 74);
            // For example, 1 gives "1 puerta habilitada" and 3 gives "3 puertas habilitadas".
            _lblInfo.Text = $"✓  {r.nombre}  —  {r.cantidad} puerta{(r.cantidad != 1 ? "s" : "")} habilitada{(r.cantidad != 1 ? "s" : "")}";
            _lblStatus.Text = "";
            _btnActivar.Enabled = true;
        }
        else
        {
            _consultaOk = false;
            _lblInfo.Text = "";
            _lblStatus.ForeColor = Color.FromArgb(220, 38, 38);
            _lblStatus.Text = r.error;
            _btnActivar.Enabled = false;
        }

        _btnConsultar.Enabled = true;
        _btnConsultar.Text = "Verificar";
    }

    private async void BtnActivar_Click(object sender, EventArgs e)
    {
        if (!_consultaOk) return;

        var licencia = _txtLicencia.Text.Trim();
        var confirm = MessageBox.Show(
            $"¿Activar la licencia?\n\n{_nombreLicencia}\nPuertas: {_cantidadLicencia}\n\nEsta acción es irreversible.",
            "Confirmar activación", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes) return;

        _btnActivar.Enabled = false;
        _btnActivar.Text = "Activando...";
        Application.DoEvents();

        var r = await LicenseService.Confirmar(licencia);

        if (r.ok)
        {
            // The database limit comes from the confirm response, not from the earlier check.
            _db.SetEasLimit(r.cantidad);
            ConfigService.Config.Licencia = licencia.ToUpper();
            ConfigService.Save();
            MessageBox.Show(
                $"Licencia activada correctamente.\n\n{r.nombre}\nPuertas habilitadas: {r.cantidad}",
                "Activación exitosa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
        else
        {
            _lblStatus.ForeColor = Color.FromArgb(220, 38, 38);
            _lblStatus.Text = r.error;
            // Turns the button back on so the user can retry after an error.
            _btnActivar.Enabled = true;
            _btnActivar.Text = "Activar Licencia";
        }
    }
}
