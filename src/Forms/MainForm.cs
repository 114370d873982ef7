/*
 * A tray-resident Windows Forms monitor for door equipment. The constructor builds four tabs,
 * creates the tray icon and subscribes to SyncService events, then starts hidden. Sync events are
 * moved onto the UI thread through SafeInvoke, where they append to the log, rebuild the status
 * grid or raise toasts. The doors tab checks the license limit read from DatabaseService before
 * adding or enabling a door. _ultimaAlarma is shared state: the alarm toast sets it, and any tray
 * or toast activation opens it once. Closing the window only hides it, and ExitApp is the one path
 * that stops sync and ends the application.
 */
using System.IO;
using DraveVio.Models;
using DraveVio.Services;
using Microsoft.Toolkit.Uwp.Notifications;

namespace DraveVio.Forms;

public class MainForm : Form
{
    private NotifyIcon _trayIcon = null!;
    private ContextMenuStrip _trayMenu = null!;
    private TabControl _tabs = null!;
    private DataGridView _gridEventos = null!;
    private ComboBox _cmbPuertaFiltro = null!;
    /// <summary>
    /// Only the Date part of each picker is used by RefreshEventos, so any time of day on them is
    /// ignored.
    /// </summary>
    private DateTimePicker _dtDesde = null!, _dtHasta = null!;
    private DataGridView _gridPuertas = null!;
    private Button _btnAgregarPuerta = null!, _btnEditarPuerta = null!, _btnTogglePuerta = null!;
    private Label _lblLimitePuertas = null!;
    private DataGridView _gridEstado = null!;
    private System.Windows.Forms.Timer _timerEstado = null!;
    /// <summary>
    /// Kept as a field because the page is taken out of _tabs at startup and put back or removed
    /// again by the Ctrl+Alt+L handler.
    /// </summary>
    private TabPage _tabLog = null!;
    private TextBox _txtLog = null!;
    private readonly DatabaseService _db;
    private readonly SyncService _sync;
    /// <summary>
    /// Set by MostrarToastAlarma and read then cleared by AbrirUltimaAlarmaSiPendiente, so a
    /// pending alarm opens at most once.
    /// </summary>
    private EasEvento? _ultimaAlarma;
    private static readonly Color AZUL = Color.FromArgb(59, 130, 246);
    private static readonly Color VERDE = Color.FromArgb(22, 163, 74);
    private static readonly Color ROJO = Color.FromArgb(220, 38, 38);
    private static readonly Color NARANJA = Color.FromArgb(234, 88, 12);
    private static readonly Color BG = Color.FromArgb(250, 250, 252);
    private static readonly Color BORDE = Color.FromArgb(226, 232, 240);
    private static readonly Color TEXTO2 = Color.FromArgb(100, 116, 139);

    /// <summary>
    /// The order matters: the controls must exist before SetupEvents attaches handlers that write
    /// to them. The form then starts minimized, hidden and out of the taskbar, which leaves the
    /// tray icon as the only way to reach it.
    /// </summary>
    public MainForm(DatabaseService db, SyncService sync)
    {
        _db = db; _sync = sync;
        InitializeComponent();
        SetupTrayIcon();
        SetupEvents();

        WindowState = FormWindowState.Minimized;
        ShowInTaskbar = false;
        Visible = false;
    }

    /// <summary>
    /// Pages are added in the order Eventos, Puertas, Estado, Log, so Eventos is index 0, which
    /// ShowMainWindow selects. The Log page is removed at once and only returns through Ctrl+Alt+L;
    /// KeyPreview lets the form see that key before the focused control does. The 5000 ms timer
    /// calls RefreshEstado on the UI thread and runs from startup even while the window is hidden.
    /// </summary>
    private void InitializeComponent()
    {
        Text = "DraveVio Monitor";
        Size = new Size(1100, 700);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1050, 600);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9.5f);
        AppIcon.Apply(this);

        _tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f), Padding = new Point(16, 6), Margin = new Padding(0) };

        BuildTabEventos();
        BuildTabPuertas();
        BuildTabEstado();
        BuildTabLog();
        _tabs.TabPages.Remove(_tabLog);
        Controls.Add(_tabs);

        KeyPreview = true;
        KeyDown += (s, e) =>
        {
            if (e.Control && e.Alt && e.KeyCode == Keys.L)
            {
                if (_tabs.TabPages.Contains(_tabLog)) _tabs.TabPages.Remove(_tabLog);
                else _tabs.TabPages.Add(_tabLog);
                e.Handled = true;
            }
        };

        _timerEstado = new System.Windows.Forms.Timer { Interval = 5000 };
        _timerEstado.Tick += (s, e) => RefreshEstado();
        _timerEstado.Start();
    }

    private void BuildTabEventos()
    {
        var tab = new TabPage("  Eventos  ") { BackColor = Color.White, Padding = new Padding(0) };

        // Filtros
        var filterPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 56, BackColor = BG,
            Padding = new Padding(15, 12, 15, 12), WrapContents = false, AutoSize = false
        };

        filterPanel.Controls.Add(MakeFilterLabel("Desde"));
        _dtDesde = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = DateTime.Today, Width = 150,
            Margin = new Padding(0, 2, 20, 0), Font = new Font("Segoe UI", 10f) };
        filterPanel.Controls.Add(_dtDesde);

        filterPanel.Controls.Add(MakeFilterLabel("Hasta"));
        // With the defaults, RefreshEventos queries from today at 00:00 up to the day after
        // tomorrow at 00:00, because it adds one more day to this date.
        _dtHasta = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(1), Width = 150,
            Margin = new Padding(0, 2, 20, 0), Font = new Font("Segoe UI", 10f) };
        filterPanel.Controls.Add(_dtHasta);

        filterPanel.Controls.Add(MakeFilterLabel("Puerta"));
        _cmbPuertaFiltro = new ComboBox { Width = 180, DropDownStyle = ComboBoxStyle.DropDownList,
            Margin = new Padding(0, 2, 20, 0), Font = new Font("Segoe UI", 10f) };
        // Index 0 means no door filter. RefreshEventos maps index i above 0 to
        // GetAllEquipos()[i-1], so the items after "Todas" must stay in the same order as that
        // list, which RefreshPuertas keeps.
        _cmbPuertaFiltro.Items.Add("Todas");
        _cmbPuertaFiltro.SelectedIndex = 0;
        filterPanel.Controls.Add(_cmbPuertaFiltro);

        var btnActualizar = MakeButton("Actualizar", AZUL, 120, 32);
        btnActualizar.Margin = new Padding(5, 0, 0, 0);
        btnActualizar.Click += (s, e) => RefreshEventos();
        filterPanel.Controls.Add(btnActualizar);

        _gridEventos = MakeGrid();
        _gridEventos.Columns.AddRange(
            new DataGridViewTextBoxColumn { Name = "Hora", HeaderText = "HORA", FillWeight = 13 },
            new DataGridViewTextBoxColumn { Name = "Puerta", HeaderText = "PUERTA", FillWeight = 13 },
            new DataGridViewTextBoxColumn { Name = "Articulo", HeaderText = "ARTÍCULO", FillWeight = 32 },
            new DataGridViewTextBoxColumn { Name = "EPC", HeaderText = "EPC", FillWeight = 26 },
            new DataGridViewTextBoxColumn { Name = "Accion", HeaderText = "ESTADO", FillWeight = 11 }
        );
        // Each row's Tag holds its EasEvento, which the double-click handler reads back.
        _gridEventos.CellDoubleClick += GridEventos_CellDoubleClick;

        // The Fill grid is added before the Top panel so the panel claims its strip first and the
        // grid fills the rest. In the other order the grid would extend underneath the panel.
        tab.Controls.Add(_gridEventos);
        tab.Controls.Add(filterPanel);
        _tabs.TabPages.Add(tab);
    }

    private void BuildTabPuertas()
    {
        var tab = new TabPage("  Puertas  ") { BackColor = Color.White, Padding = new Padding(0) };

        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 52, BackColor = BG,
            Padding = new Padding(12, 10, 12, 10), WrapContents = false
        };

        // Placeholder text only. RefreshPuertas replaces it with the count of enabled doors
        // against the limit.
        _lblLimitePuertas = new Label { Text = "Límite: -", AutoSize = true, Font = new Font("Segoe UI", 10f), ForeColor = TEXTO2,
            Margin = new Padding(0, 5, 30, 0) };
        toolbar.Controls.Add(_lblLimitePuertas);

        _btnAgregarPuerta = MakeButton("Agregar", VERDE, 110, 32);
        _btnAgregarPuerta.Margin = new Padding(0, 0, 8, 0);
        _btnAgregarPuerta.Click += BtnAgregarPuerta_Click;
        toolbar.Controls.Add(_btnAgregarPuerta);

        _btnEditarPuerta = MakeButton("Editar", AZUL, 110, 32);
        _btnEditarPuerta.Margin = new Padding(0, 0, 8, 0);
        _btnEditarPuerta.Click += BtnEditarPuerta_Click;
        toolbar.Controls.Add(_btnEditarPuerta);

        // Text and color are rewritten by GridPuertas_SelectionChanged to match the selected
        // door's state.
        _btnTogglePuerta = MakeButton("Deshabilitar", NARANJA, 120, 32);
        _btnTogglePuerta.Click += BtnTogglePuerta_Click;
        toolbar.Controls.Add(_btnTogglePuerta);

        _gridPuertas = MakeGrid();
        // Code reads two of these columns by name: "Codigo", which the edit and toggle buttons
        // cast to int, and "Estado", whose text "Activo" the selection handler compares against.
        _gridPuertas.Columns.AddRange(
            new DataGridViewTextBoxColumn { Name = "Codigo", HeaderText = "#", FillWeight = 4 },
            new DataGridViewTextBoxColumn { Name = "Nombre", HeaderText = "NOMBRE", FillWeight = 18 },
            new DataGridViewTextBoxColumn { Name = "IP", HeaderText = "IP:PUERTO", FillWeight = 14 },
            new DataGridViewTextBoxColumn { Name = "Estado", HeaderText = "ESTADO", FillWeight = 8 },
            new DataGridViewTextBoxColumn { Name = "Conexion", HeaderText = "CONEXIÓN", FillWeight = 10 },
            new DataGridViewTextBoxColumn { Name = "Sync", HeaderText = "ÚLTIMO SYNC", FillWeight = 14 },
            new DataGridViewTextBoxColumn { Name = "IntSync", HeaderText = "SYNC", FillWeight = 6 },
            new DataGridViewTextBoxColumn { Name = "IntEv", HeaderText = "EVENTOS", FillWeight = 6 }
        );
        _gridPuertas.SelectionChanged += GridPuertas_SelectionChanged;

        tab.Controls.Add(_gridPuertas);
        tab.Controls.Add(toolbar);
        _tabs.TabPages.Add(tab);
    }

    private void BuildTabEstado()
    {
        var tab = new TabPage("  Estado  ") { BackColor = Color.White };

        // Rows come from _sync.Equipos, not from the database, and are rebuilt in full on each
        // refresh.
        _gridEstado = MakeGrid();
        _gridEstado.Columns.AddRange(
            new DataGridViewTextBoxColumn { Name = "Puerta", HeaderText = "PUERTA", FillWeight = 18 },
            new DataGridViewTextBoxColumn { Name = "IP", HeaderText = "IP", FillWeight = 15 },
            new DataGridViewTextBoxColumn { Name = "Conectada", HeaderText = "ESTADO", FillWeight = 10 },
            new DataGridViewTextBoxColumn { Name = "EPCs", HeaderText = "EPCs", FillWeight = 8 },
            new DataGridViewTextBoxColumn { Name = "UltimoSync", HeaderText = "ÚLTIMO SYNC", FillWeight = 16 },
            new DataGridViewTextBoxColumn { Name = "Error", HeaderText = "ÚLTIMO ERROR", FillWeight = 28 }
        );
        tab.Controls.Add(_gridEstado);
        _tabs.TabPages.Add(tab);
    }

    private void BuildTabLog()
    {
        var tab = new TabPage("  Log  ") { BackColor = Color.White };
        _txtLog = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, Font = new Font("Cascadia Mono, Consolas", 9f),
            BackColor = Color.FromArgb(24, 24, 27), ForeColor = Color.FromArgb(212, 212, 216),
            BorderStyle = BorderStyle.None
        };
        tab.Controls.Add(_txtLog);
        // The page is added here and then removed by InitializeComponent. The field reference is
        // what keeps it available for the hotkey.
        _tabLog = tab; _tabs.TabPages.Add(tab);
    }

    /// <summary>
    /// Each call builds a new Label and a new Font, so every filter label is independent.
    /// </summary>
    private Label MakeFilterLabel(string text) => new()
    {
        Text = text, AutoSize = true, Font = new Font("Segoe UI", 9f), ForeColor = TEXTO2,
        Margin = new Padding(0, 6, 4, 0)
    };

    private Button MakeButton(string text, Color bg, int w, int h) => new()
    {
        Text = text, Size = new Size(w, h), FlatStyle = FlatStyle.Flat, BackColor = bg,
        ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 9f), Cursor = Cursors.Hand,
        FlatAppearance = { BorderSize = 0 }
    };

    /// <summary>
    /// FullRowSelect is needed by the door buttons, which read SelectedRows[0]. ReadOnly and the
    /// disabled add and delete options stop users from changing rows that are rebuilt from data
    /// anyway.
    /// </summary>
    private DataGridView MakeGrid()
    {
        return new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White, BorderStyle = BorderStyle.None, RowHeadersVisible = false,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal, GridColor = BORDE,
            EnableHeadersVisualStyles = false, ColumnHeadersHeight = 38,
            ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = BG, ForeColor = TEXTO2, Font = new Font("Segoe UI Semibold", 8.5f),
                Padding = new Padding(10, 0, 10, 0), Alignment = DataGridViewContentAlignment.MiddleLeft
            },
            RowTemplate = { Height = 34 },
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Font = new Font("Segoe UI", 9f), Padding = new Padding(10, 0, 10, 0),
                ForeColor = Color.Black, SelectionBackColor = Color.FromArgb(219, 234, 254), SelectionForeColor = Color.Black
            }
        };
    }

    /// <summary>
    /// The menu gives access without the window. If the embedded icon resource is missing or fails
    /// to load, the tray falls back to SystemIcons.Shield.
    /// </summary>
    private void SetupTrayIcon()
    {
        _trayMenu = new ContextMenuStrip { Font = new Font("Segoe UI", 9.5f) };
        _trayMenu.Items.Add("Abrir Monitor", null, (s, e) => ShowMainWindow());
        _trayMenu.Items.Add("Cambiar Licencia", null, (s, e) => CambiarLicencia());
        _trayMenu.Items.Add("-");
        _trayMenu.Items.Add("Salir", null, (s, e) => ExitApp());

        Icon icon;
        try
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("DraveVio.Resources.favicon.ico");
            icon = stream != null ? new Icon(stream) : SystemIcons.Shield;
        }
        catch
        {
            icon = SystemIcons.Shield;
        }
        // Visible is true so the icon shows even though the form itself starts hidden.
        _trayIcon = new NotifyIcon { Icon = icon, Text = "DraveVio Monitor", Visible = true, ContextMenuStrip = _trayMenu };
        // Double-clicking the icon and clicking a balloon tip both restore the window and then
        // open any pending alarm.
        _trayIcon.DoubleClick += (s, e) =>
        {
            ShowMainWindow();
            AbrirUltimaAlarmaSiPendiente();
        };
        _trayIcon.BalloonTipClicked += (s, e) =>
        {
            ShowMainWindow();
            AbrirUltimaAlarmaSiPendiente();
        };

        // Manejar click en toast de alarma
        try
        {
            // Toast activation may arrive off the UI thread, so the window work goes through
            // SafeInvoke. If registering the handler throws, the empty catch keeps the tray icon
            // working without toast clicks.
            ToastNotificationManagerCompat.OnActivated += toastArgs =>
            {
                SafeInvoke(() =>
                {
                    ShowMainWindow();
                    AbrirUltimaAlarmaSiPendiente();
                });
            };
        }
        catch { }
    }

    /// <summary>
    /// Takes the pending alarm and clears the field before any check, so a second activation finds
    /// nothing. It shows the detail dialog only if the stored event still has Accion 0. It also
    /// skips the dialog when a one-event query returns an event with the same EPC and a nonzero
    /// Accion. The match is on EPC only.
    /// </summary>
    private void AbrirUltimaAlarmaSiPendiente()
    {
        if (_ultimaAlarma == null) return;
        var alarma = _ultimaAlarma;
        _ultimaAlarma = null;
        // No mostrar si ya fue resuelta
        if (alarma.Accion != 0) return;
        // No mostrar si la última alarma registrada es la misma y ya fue atendida
        var ultimosEventos = _db.GetEventos(null, null, null, 1);
        if (ultimosEventos.Count > 0 && ultimosEventos[0].Epc == alarma.Epc && ultimosEventos[0].Accion != 0)
            return;
        MostrarDetalleEvento(alarma);
    }

    public void UpdateTrayStatus(TrayStatus status)
    {
        // Invoke runs this again on the UI thread, where the tray icon was created.
        if (InvokeRequired) { Invoke(() => UpdateTrayStatus(status)); return; }

        string tooltip = status switch
        {
            TrayStatus.OK      => "DraveVio — Sincronizando",
            TrayStatus.Warning => "DraveVio — Equipo desconectado",
            TrayStatus.Error   => "DraveVio — Error",
            TrayStatus.Disabled=> "DraveVio — Deshabilitado",
            _ => "DraveVio"
        };

        // The tooltip is cut to its first 63 characters. For example, a 70-character string keeps
        // characters 0 to 62.
        _trayIcon.Text = tooltip.Length > 63 ? tooltip[..63] : tooltip;
    }

    /// <summary>
    /// Each handler is wrapped in SafeInvoke, so these events can be raised from any thread. A
    /// failure inside a handler is swallowed and does not reach SyncService.
    /// </summary>
    private void SetupEvents()
    {
        _sync.OnLog += (msg) => SafeInvoke(() => AppendLog(msg));
        _sync.OnEstadoCambiado += () => SafeInvoke(() => RefreshEstado());
        _sync.OnAlarmaNueva += (evento) => SafeInvoke(() => MostrarToastAlarma(evento));
        _sync.OnPuertaOffline += (equipo) => SafeInvoke(() => MostrarToastOffline(equipo, false));
        _sync.OnPuertaOnline += (equipo) => SafeInvoke(() => MostrarToastOffline(equipo, true));
    }

    /// <summary>
    /// Ejecuta acción en el hilo de UI de forma segura.
    /// Ignora los errores, por ejemplo si la ventana ya está cerrada.
    /// </summary>
    private void SafeInvoke(System.Action action)
    {
        try
        {
            // Invoke is synchronous, so the raising thread waits until the action has run. An
            // exception thrown inside the action comes back through Invoke and is swallowed by the
            // same catch.
            if (InvokeRequired)
                Invoke(action);
            else
                action();
        }
        catch { }
    }

    /// <summary>
    /// The event is stored before the toast is built, so a later tray click can still open it even
    /// if building or showing the toast fails. Such failures are logged instead.
    /// </summary>
    private void MostrarToastAlarma(EasEvento evento)
    {
        try
        {
            _ultimaAlarma = evento;

            var titulo = $"ALARMA — {evento.PuertaNombre}";
            // Shows the article name when there is one. Otherwise the second line repeats the EPC.
            var nombre = !string.IsNullOrEmpty(evento.ArticuloNombre) ? evento.ArticuloNombre : $"EPC: {evento.Epc}";
            var detail = $"EPC: {evento.Epc}";

            var toast = new ToastContentBuilder()
                .AddText(titulo)
                .AddText(nombre)
                .AddText(detail);

            // Agregar imagen del artículo si existe
            if (!string.IsNullOrEmpty(evento.ArticuloImagen))
            {
                // The image is used only if the combined path exists as a file. A relative path
                // makes the Uri constructor throw, which ends in the catch below and no toast is
                // shown.
                var imgPath = Path.Combine(ConfigService.Config.PicsPath, evento.ArticuloImagen);
                if (File.Exists(imgPath))
                    toast.AddInlineImage(new Uri(imgPath));
            }

            toast.Show();
            // Reloads the grid so the new alarm appears under the current filters.
            RefreshEventos();
        }
        catch (Exception ex)
        {
            AppendLog($"Error toast: {ex.Message}");
        }
    }

    /// <summary>
    /// The dialog is modal and receives _db, so it can change the event. RefreshEventos runs after
    /// it closes so the grid shows the change.
    /// </summary>
    private void MostrarDetalleEvento(EasEvento evento)
    {
        using var dlg = new EventDetailForm(evento, _db);
        dlg.ShowDialog(this);
        RefreshEventos(); // Actualizar grilla después de acción
    }

    /// <summary>
    /// Raises a toast when a door goes offline or comes back. If building or showing the toast
    /// throws, it falls back to a five-second balloon tip on the tray icon.
    /// </summary>
    private void MostrarToastOffline(EasEquipo equipo, bool online)
    {
        try
        {
            var titulo = online ? $"✅ {equipo.Nombre} — Reconectada" : $"❌ {equipo.Nombre} — Offline";
            var detalle = online ? "La puerta volvió a estar en línea." : "La puerta no responde. Verifique la conexión.";

            var toast = new ToastContentBuilder()
                .AddText(titulo)
                .AddText(detalle);
            toast.Show();
        }
        catch
        {
            // Fallback al balloon tip clásico
            _trayIcon.BalloonTipTitle = online ? $"✅ {equipo.Nombre}" : $"❌ {equipo.Nombre}";
            _trayIcon.BalloonTipText = online ? "Reconectada" : "Offline - sin respuesta";
            _trayIcon.BalloonTipIcon = online ? ToolTipIcon.Info : ToolTipIcon.Error;
            _trayIcon.ShowBalloonTip(5000);
        }
    }

    /// <summary>
    /// Resolves the door filter, queries up to 100 events and rebuilds the grid. Example: with
    /// "Todas" at 0 and doors A and B, index 2 selects GetAllEquipos()[1], which is B. If the door
    /// list has since shrunk and the index is out of range, the filter stays null and all doors are
    /// shown. Any exception is logged, not thrown.
    /// </summary>
    public void RefreshEventos()
    {
        try
        {
            var idxPuerta = _cmbPuertaFiltro.SelectedIndex;
            int? codigoPuerta = null;
            if (idxPuerta > 0)
            {
                var puertas = _db.GetAllEquipos();
                if (idxPuerta - 1 < puertas.Count) codigoPuerta = puertas[idxPuerta - 1].Codigo;
            }

            // The lower bound is the Desde date at 00:00 and the upper is the day after the Hasta
            // date. Example: Desde 10 and Hasta 11 give bounds of the 10th 00:00 and the 12th
            // 00:00.
            var eventos = _db.GetEventos(_dtDesde.Value.Date, _dtHasta.Value.Date.AddDays(1), codigoPuerta, 100);
            _gridEventos.Rows.Clear();
            foreach (var e in eventos)
            {
                // Accion codes map to text here and to a background color below: 0 is pending
                // (light red), 1 is resolved (light green), 2 is false alarm (light yellow). Any
                // other value gets an empty label on white.
                var rowIdx = _gridEventos.Rows.Add(
                    e.TimestampEvento.ToString("dd/MM HH:mm:ss"),
                    e.PuertaNombre,
                    !string.IsNullOrEmpty(e.ArticuloNombre) ? e.ArticuloNombre : e.Sku,
                    e.Epc,
                    e.Accion switch { 0 => "Pendiente", 1 => "Resuelta", 2 => "Falsa alarma", _ => "" }
                );
                _gridEventos.Rows[rowIdx].Tag = e;

                // Color de fondo por estado
                var bgColor = e.Accion switch
                {
                    0 => Color.FromArgb(254, 226, 226), // rojo claro
                    1 => Color.FromArgb(220, 252, 231), // verde claro
                    2 => Color.FromArgb(254, 249, 195), // amarillo claro
                    _ => Color.White
                };
                _gridEventos.Rows[rowIdx].DefaultCellStyle.BackColor = bgColor;
            }
        }
        catch (Exception ex) { AppendLog($"Error eventos: {ex.Message}"); }
    }

    /// <summary>
    /// Rebuilds the limit label, the door filter and the doors grid from the database. The filter
    /// is reset to "Todas" each time, so a chosen door filter is lost on every call. Any exception
    /// is logged.
    /// </summary>
    public void RefreshPuertas()
    {
        try
        {
            var limit = _db.GetEasLimit();
            var equipos = _db.GetAllEquipos();
            var activas = equipos.Count(eq => eq.Estado == 1);
            _lblLimitePuertas.Text = $"Puertas: {activas} de {limit} habilitadas";

            _gridPuertas.Rows.Clear();
            _cmbPuertaFiltro.Items.Clear();
            _cmbPuertaFiltro.Items.Add("Todas");
            foreach (var eq in equipos) _cmbPuertaFiltro.Items.Add(eq.Nombre);
            _cmbPuertaFiltro.SelectedIndex = 0;

            foreach (var eq in equipos)
            {
                // Live connection state comes from _sync.Equipos matched by Codigo. An enabled
                // door that is missing there shows "—", and Estado 0 shows as inactive whatever
                // its connection.
                var estado = _sync.Equipos.FirstOrDefault(e => e.Codigo == eq.Codigo);
                string conexion = "—";
                if (eq.Estado == 1 && estado != null)
                    conexion = estado.Conectado ? "🟢 Online" : "🔴 Offline";
                else if (eq.Estado == 0)
                    conexion = "⚪ Inactivo";

                var rowIdx = _gridPuertas.Rows.Add(
                    eq.Codigo, eq.Nombre, $"{eq.Ip}:{eq.Puerto}",
                    eq.Estado == 1 ? "Activo" : "Inactivo",
                    conexion,
                    eq.UltimoSync?.ToString("dd/MM HH:mm:ss") ?? "Nunca",
                    eq.IntervaloSync, eq.IntervaloEventos
                );
                if (eq.Estado == 0)
                    _gridPuertas.Rows[rowIdx].DefaultCellStyle.ForeColor = Color.FromArgb(180, 180, 180);
            }
            _btnAgregarPuerta.Enabled = true;
            // Called directly because the rows were just rebuilt, so the edit and toggle buttons
            // match the current selection, or are disabled when there is none.
            GridPuertas_SelectionChanged(null, null);
        }
        catch (Exception ex) { AppendLog($"Error puertas: {ex.Message}"); }
    }

    /// <summary>
    /// Rebuilds the status grid and sets the tray status. With no doors the status is Disabled,
    /// with all connected it is OK, with some connected it is Warning, and with none connected it
    /// is Error. Example: three doors with two connected gives Warning. It runs on the timer and on
    /// OnEstadoCambiado.
    /// </summary>
    private void RefreshEstado()
    {
        try
        {
            _gridEstado.Rows.Clear();
            foreach (var e in _sync.Equipos)
            {
                var rowIdx = _gridEstado.Rows.Add(
                    e.Nombre, $"{e.Ip}:{e.Puerto}",
                    e.Conectado ? "Online" : "Offline",
                    e.EpcsEnBlacklist,
                    e.UltimoSync?.ToString("dd/MM HH:mm:ss") ?? "Nunca",
                    e.UltimoError
                );
                if (!e.Conectado)
                    _gridEstado.Rows[rowIdx].DefaultCellStyle.BackColor = Color.FromArgb(254, 226, 226);
                else
                    _gridEstado.Rows[rowIdx].DefaultCellStyle.BackColor = Color.FromArgb(220, 252, 231);
            }

            if (_sync.Equipos.Count == 0)
                UpdateTrayStatus(TrayStatus.Disabled);
            else if (_sync.Equipos.All(e => e.Conectado))
                UpdateTrayStatus(TrayStatus.OK);
            else if (_sync.Equipos.Any(e => e.Conectado))
                UpdateTrayStatus(TrayStatus.Warning);
            else
                UpdateTrayStatus(TrayStatus.Error);
        }
        catch { /* No crashear si dispose mientras corre el tick */ }
    }

    /// <summary>
    /// Decides the toggle's label from the grid text, not the database. Any value other than
    /// "Activo" shows "Activar".
    /// </summary>
    private void GridPuertas_SelectionChanged(object? sender, EventArgs? e)
    {
        if (_gridPuertas.SelectedRows.Count == 0)
        {
            _btnEditarPuerta.Enabled = false;
            _btnTogglePuerta.Enabled = false;
            return;
        }
        _btnEditarPuerta.Enabled = true;
        _btnTogglePuerta.Enabled = true;

        var estado = _gridPuertas.SelectedRows[0].Cells["Estado"].Value?.ToString();
        if (estado == "Activo")
        {
            _btnTogglePuerta.Text = "Deshabilitar";
            _btnTogglePuerta.BackColor = NARANJA;
        }
        else
        {
            _btnTogglePuerta.Text = "Activar";
            _btnTogglePuerta.BackColor = VERDE;
        }
    }

    /// <summary>
    /// Blocks adding when enabled doors already reach the limit. Example: with a limit of 2 and two
    /// doors at Estado 1, the message appears and no dialog opens. Cancelling the dialog saves
    /// nothing.
    /// </summary>
    private void BtnAgregarPuerta_Click(object? sender, EventArgs e)
    {
        var limit = _db.GetEasLimit();
        var activas = _db.GetAllEquipos().Count(eq => eq.Estado == 1);
        if (activas >= limit)
        {
            MessageBox.Show(
                $"No tiene más licencias disponibles.\n\nPuertas activas: {activas} de {limit}\n\n" +
                "Desactive o elimine una puerta existente para agregar otra, o adquiera más licencias.",
                "Sin licencias disponibles", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dlg = new PuertaForm(new EasEquipo());
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            _db.SaveEquipo(dlg.Equipo);
            RefreshPuertas();
            AppendLog($"Puerta '{dlg.Equipo.Nombre}' agregada");
        }
    }

    private void BtnEditarPuerta_Click(object? sender, EventArgs e)
    {
        if (_gridPuertas.SelectedRows.Count == 0) return;
        // The cast unboxes the value that RefreshPuertas stored, so that cell must hold an int.
        // The door is reloaded from the database so the dialog edits the stored record, not the
        // grid text.
        var codigo = (int)_gridPuertas.SelectedRows[0].Cells["Codigo"].Value;
        var equipo = _db.GetAllEquipos().FirstOrDefault(eq => eq.Codigo == codigo);
        if (equipo == null) return;

        using var dlg = new PuertaForm(equipo);
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            _db.SaveEquipo(dlg.Equipo);
            RefreshPuertas();
            AppendLog($"Puerta '{dlg.Equipo.Nombre}' actualizada");
        }
    }

    private void BtnTogglePuerta_Click(object? sender, EventArgs e)
    {
        if (_gridPuertas.SelectedRows.Count == 0) return;
        var codigo = (int)_gridPuertas.SelectedRows[0].Cells["Codigo"].Value;
        var equipo = _db.GetAllEquipos().FirstOrDefault(eq => eq.Codigo == codigo);
        if (equipo == null) return;

        // Si está deshabilitada y quiere activarla, verificar límite de licencias
        if (equipo.Estado == 0)
        {
            var limit = _db.GetEasLimit();
            var activas = _db.GetAllEquipos().Count(eq => eq.Estado == 1);
            if (activas >= limit)
            {
                MessageBox.Show(
                    $"No tiene más licencias disponibles.\n\nPuertas activas: {activas} de {limit}\n\n" +
                    "Desactive otra puerta primero, o adquiera más licencias.",
                    "Sin licencias disponibles", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }

        var accion = equipo.Estado == 1 ? "deshabilitar" : "activar";
        // Capitalizes the first letter of the verb, so "deshabilitar" becomes "Deshabilitar" in
        // the question.
        if (MessageBox.Show($"¿{char.ToUpper(accion[0]) + accion[1..]} la puerta '{equipo.Nombre}'?", "Confirmar",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // Estado 1 becomes 0, and any other value becomes 1. The new value is saved before the
        // grid is rebuilt.
        equipo.Estado = equipo.Estado == 1 ? 0 : 1;
        _db.SaveEquipo(equipo);
        RefreshPuertas();
        AppendLog($"Puerta '{equipo.Nombre}' {(equipo.Estado == 1 ? "activada" : "deshabilitada")}");
    }

    private void GridEventos_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        // A RowIndex of -1 means the header was double-clicked, and there is no event there.
        if (e.RowIndex < 0) return;
        if (_gridEventos.Rows[e.RowIndex].Tag is EasEvento evento)
            MostrarDetalleEvento(evento);
    }

    /// <summary>
    /// Only an OK result refreshes the doors, so the limit label picks up the new license count.
    /// </summary>
    private void CambiarLicencia()
    {
        using var dlg = new LicenseForm(_db, false);
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            AppendLog($"Licencia cambiada. Puertas habilitadas: {dlg.CantidadResultado}");
            RefreshPuertas();
        }
    }

    /// <summary>
    /// Runs itself again on the text box's thread when called from another thread. When the text
    /// passes 50000 characters, the first 20000 are dropped. For example, 50010 characters leaves
    /// the last 30010, and the cut can fall in the middle of a line.
    /// </summary>
    private void AppendLog(string message)
    {
        if (_txtLog.InvokeRequired) { _txtLog.Invoke(() => AppendLog(message)); return; }
        _txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
        if (_txtLog.TextLength > 50000) _txtLog.Text = _txtLog.Text[20000..];
    }

    /// <summary>
    /// Restores the window, puts it in the taskbar and selects the Eventos tab. RefreshPuertas must
    /// run before RefreshEventos, because it rebuilds the door filter that RefreshEventos reads.
    /// </summary>
    private void ShowMainWindow()
    {
        Show();
        WindowState = FormWindowState.Normal;
        ShowInTaskbar = true;
        Activate();
        _tabs.SelectedIndex = 0;
        RefreshPuertas();
        RefreshEventos();
    }

    /// <summary>
    /// A user close is cancelled and only hides the window, so monitoring goes on in the tray.
    /// Closes for other reasons, such as Application.Exit, go ahead.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            ShowInTaskbar = false;
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Sync is stopped first so no more events post to the form. The tray icon is hidden before it
    /// is disposed, and Application.Exit then closes the form with a reason that OnFormClosing does
    /// not cancel.
    /// </summary>
    private void ExitApp()
    {
        _sync.Stop();
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _timerEstado.Stop();
        Application.Exit();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The null-conditional calls allow for Dispose running when these were never created.
            _trayIcon?.Dispose();
            _timerEstado?.Dispose();
        }
        base.Dispose(disposing);
    }
}
