/*
 * Drives the main monitor window, its door and event tabs, the event detail dialog, the tray icon
 * and the hidden log tab through the private controls a user would touch, read by reflection with
 * Campo and Boton. Each test starts from BaseLimpia, which empties the door, event, tag and
 * article tables and sets the licence door count, so results depend only on rows the test inserts.
 * Modal dialogs are answered inside ConDialogos, and Esperar pumps messages while it polls, so
 * SyncService updates reach the grids. Tests that need a gate or an alert server start a StandIn
 * on a free port and stop it on dispose.
 */
using DraveVio.Forms;
using DraveVio.Models;
using DraveVio.Services;
using static DraveVio.Tests.Entorno;

namespace DraveVio.Tests;

/// <summary>
/// Jobs 5–9: the main window opened from the tray, its Puertas and Eventos tabs and the event
/// detail dialog.
/// </summary>
public class MonitorTests
{
    /// <summary>
    /// The main window as Program builds it, opened with the tray menu's "Abrir Monitor".
    /// </summary>
    private static MainForm AbrirMonitor(DatabaseService db, SyncService? sync = null)
    {
        // The form is built but not shown; clicking the first tray menu item is what opens it.
        var form = new MainForm(db, sync ?? new SyncService(db));
        Campo<ContextMenuStrip>(form, "_trayMenu").Items[0].PerformClick();
        return form;
    }

    private static void SeleccionarPuerta(MainForm form, string nombre)
    {
        // Both the current cell and the selected flag are set, so the edit and toggle handlers see
        // the named row whichever of the two they read; First throws if no row has that name.
        var grid = Campo<DataGridView>(form, "_gridPuertas");
        var fila = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Nombre"].Value == nombre);
        grid.CurrentCell = fila.Cells[0];
        fila.Selected = true;
    }

    [Fact]
    public void Puertas_SeAgreganEditanYActivanDentroDelLimiteDeLicencia()
    {
        // A licence of 1 lets exactly one door be active at a time, which the later steps depend
        // on.
        using var db = BaseLimpia(1);
        using var form = AbrirMonitor(db);
        Campo<TabControl>(form, "_tabs").SelectedIndex = 1;

        // Agregar: PuertaForm refuses an empty IP, then saves the door.
        var vistos = ConDialogos(() => Campo<Button>(form, "_btnAgregarPuerta").PerformClick(), d =>
        {
            // The first Aceptar, with only a name filled, leaves the dialog open and shows the
            // status message, so the same responder call can fill the IP and port and click again.
            Campo<TextBox>(d, "_txtNombre").Text = "Entrada";
            Boton(d, "Aceptar").PerformClick();
            Assert.Equal("Nombre e IP son obligatorios.", Campo<Label>(d, "_lblStatus").Text);
            Campo<TextBox>(d, "_txtIp").Text = "127.0.0.1";
            Campo<NumericUpDown>(d, "_numPuerto").Value = 9000;
            Boton(d, "Aceptar").PerformClick();
        });
        // Exactly one dialog was seen, so the refused Aceptar did not close PuertaForm and reopen
        // it.
        Assert.Single(vistos);
        var puerta = Assert.Single(db.GetAllEquipos());
        // Estado 1 shows that a door added through the form starts active and takes the one
        // licence.
        Assert.Equal(("Entrada", "127.0.0.1", 9000, 1), (puerta.Nombre, puerta.Ip, puerta.Puerto, puerta.Estado));

        // Editar
        SeleccionarPuerta(form, "Entrada");
        ConDialogos(() => Campo<Button>(form, "_btnEditarPuerta").PerformClick(), d =>
        {
            Campo<TextBox>(d, "_txtNombre").Text = "Entrada principal";
            Boton(d, "Aceptar").PerformClick();
        });
        // Editing rewrites the same row rather than adding one, so index 0 is still the only door.
        Assert.Equal("Entrada principal", db.GetAllEquipos()[0].Nombre);

        // With 1 of 1 doors active, adding is refused with a message and no PuertaForm.
        vistos = ConDialogos(() => Campo<Button>(form, "_btnAgregarPuerta").PerformClick(), d => d.Close());
        // The responder just closes whatever appears; the title list proves the only modal was the
        // licence message.
        Assert.Equal(new[] { "Sin licencias disponibles" }, vistos);
        Assert.Single(db.GetAllEquipos());

        // Deshabilitar after confirming frees the licence; a second door then cannot be activated
        // while the first one is active again.
        SeleccionarPuerta(form, "Entrada principal");
        // Setting DialogResult on a modal form closes it with that result, answering the
        // confirmation with Yes.
        ConDialogos(() => Campo<Button>(form, "_btnTogglePuerta").PerformClick(), d => d.DialogResult = DialogResult.Yes);
        Assert.Equal(0, db.GetAllEquipos()[0].Estado);
        // Salida is saved straight to the database and the grid reloaded; because enabling Entrada
        // principal afterwards is refused, the saved door counts against the single licence.
        db.SaveEquipo(new EasEquipo { Nombre = "Salida", Ip = "127.0.0.1" });
        form.RefreshPuertas();
        SeleccionarPuerta(form, "Entrada principal");
        vistos = ConDialogos(() => Campo<Button>(form, "_btnTogglePuerta").PerformClick(), d => d.DialogResult = DialogResult.Yes);
        Assert.Equal(new[] { "Sin licencias disponibles" }, vistos);
        Assert.Equal(0, db.GetAllEquipos().First(e => e.Nombre == "Entrada principal").Estado);
    }

    [Fact]
    public void Eventos_SeFiltranPorFechaYPuerta()
    {
        using var db = BaseLimpia(2);
        var entrada = new EasEquipo { Nombre = "Entrada", Ip = "127.0.0.1" };
        var salida = new EasEquipo { Nombre = "Salida", Ip = "127.0.0.1" };
        db.SaveEquipo(entrada);
        db.SaveEquipo(salida);
        // Events sit at 10:00 today and yesterday, so the default date filter keeps only today's
        // two whatever time the test runs.
        var hoy = DateTime.Today.AddHours(10);
        db.InsertEvento(new EasEvento { EquipoCodigo = entrada.Codigo, Epc = "EPC-HOY-1", TimestampEvento = hoy });
        db.InsertEvento(new EasEvento { EquipoCodigo = salida.Codigo, Epc = "EPC-HOY-2", TimestampEvento = hoy });
        db.InsertEvento(new EasEvento { EquipoCodigo = entrada.Codigo, Epc = "EPC-AYER", TimestampEvento = hoy.AddDays(-1) });

        using var form = AbrirMonitor(db);
        var grid = Campo<DataGridView>(form, "_gridEventos");
        // EPCs are sorted before comparing, so the grid's row order does not matter.
        string[] Epcs() => grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["EPC"].Value).OrderBy(e => e).ToArray();
        Assert.Equal(new[] { "EPC-HOY-1", "EPC-HOY-2" }, Epcs());
        Assert.Equal("Pendiente", grid.Rows[0].Cells["Accion"].Value);

        Campo<DateTimePicker>(form, "_dtDesde").Value = DateTime.Today.AddDays(-1);
        // With the start date moved back a day and combo index 1 chosen, the expected rows are
        // both of Entrada's events, today's and yesterday's; the filter is applied by Actualizar.
        Campo<ComboBox>(form, "_cmbPuertaFiltro").SelectedIndex = 1;
        Boton(form, "Actualizar").PerformClick();
        Assert.Equal(new[] { "EPC-AYER", "EPC-HOY-1" }, Epcs());
    }

    [Fact]
    public void DetalleEvento_MarcaResueltaConNotaYCierraLaAlertaDeLosVigiladores()
    {
        using var alertas = new StandIn("AlertServer");
        ServidorDeAlertas(alertas.Url);
        using var db = BaseLimpia(1);
        var puerta = new EasEquipo { Nombre = "Entrada", Ip = "127.0.0.1" };
        db.SaveEquipo(puerta);
        var evento = new EasEvento { EquipoCodigo = puerta.Codigo, Epc = "EPC-1", TimestampEvento = DateTime.Now };
        db.InsertEvento(evento);
        // The alert is created up front and its id stored on the event, so resolving has a remote
        // alert to close.
        var alerta = new AlertService(db.GetEmpresa().Servidor, db.GetCodigoSucursal(), "").EnviarAlerta(evento, "1").Result;
        db.UpdateEventoAlertaId(evento.Codigo, alerta.alerta_id);

        // Shown non-modally so the test can type and click, then Esperar pumps messages until the
        // form sets OK; the status label becomes the failure message.
        using var form = new EventDetailForm(db.GetEventos()[0], db);
        form.Show();
        Campo<TextBox>(form, "_txtNota").Text = "Cliente devolvió la prenda";
        Boton(form, "Resuelta").PerformClick();
        Assert.True(Esperar(() => form.DialogResult == DialogResult.OK), Campo<Label>(form, "_lblStatus").Text);

        var guardado = db.GetEventos()[0];
        Assert.Equal((1, "Cliente devolvió la prenda"), (guardado.Accion, guardado.Nota));
        // Polling resolutions from id 0 returns every resolved alert; the fragment shows the
        // server received the resolved state and the note.
        var resueltas = Post(alertas.Url, "{\"codigo_empresa\":\"1\",\"action\":\"polling_resoluciones\",\"last_id\":0}");
        Assert.Contains($"\"id\":{alerta.alerta_id},\"estado\":\"resuelto\",\"nota\":\"Cliente devolvió la prenda\"", resueltas);

        // An event already acted on is read-only.
        using var otra = new EventDetailForm(guardado, db);
        Assert.True(Campo<TextBox>(otra, "_txtNota").ReadOnly);
        Assert.False(Boton(otra, "Resuelta").Visible);
    }

    [Fact]
    public void Bandeja_LaAlarmaMuestraUnToastYElDobleClicAbreSuDetalleUnaVez()
    {
        using var db = BaseLimpia(1);
        var puerta = new EasEquipo { Nombre = "Entrada", Ip = "127.0.0.1" };
        db.SaveEquipo(puerta);
        var evento = new EasEvento { EquipoCodigo = puerta.Codigo, Epc = "EPC-1", TimestampEvento = DateTime.Now, PuertaNombre = "Entrada" };
        db.InsertEvento(evento);
        var sync = new SyncService(db);
        using var form = new MainForm(db, sync);
        // No SyncService is started; the alarm is raised by invoking its OnAlarmaNueva delegate
        // through reflection.
        form.Show();

        var salida = new StringWriter();
        var consola = Console.Out;
        // The toast text goes to the console, which is captured and restored in finally so a
        // failing call cannot leave later tests writing into the buffer.
        Console.SetOut(salida);
        try { Campo<Action<EasEvento>>(sync, "OnAlarmaNueva")(evento); }
        finally { Console.SetOut(consola); }
        Assert.Contains("[Toast] ALARMA — Entrada | EPC: EPC-1 | EPC: EPC-1", salida.ToString());

        var icono = Campo<NotifyIcon>(form, "_trayIcon");
        // NotifyIcon offers no public way to raise DoubleClick, so its protected OnDoubleClick is
        // invoked by reflection.
        void DobleClic() => typeof(NotifyIcon).GetMethod("OnDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(icono, new object[] { EventArgs.Empty });
        Assert.Equal(new[] { "DraveVio — Detalle del evento" }, ConDialogos(DobleClic, d => d.Close()));
        Assert.True(form.Visible);
        // A second double-click opens no dialog, so the alarm's detail opens only once.
        Assert.Empty(ConDialogos(DobleClic, d => d.Close()));
    }

    [Fact]
    public void Estado_MuestraLaConexionYLosEpcsDeCadaPuertaYElTooltip()
    {
        // The gate requires admin/clave, matching the door saved below, which syncs every second.
        using var gate = new StandIn("EasGate", "admin", "clave");
        using var db = BaseLimpia(1);
        // Two tags in state 5 are inserted; the EPCs column reaching 2 shows both were counted for
        // the door.
        Sql("INSERT INTO etiquetas VALUES ('EPC-1', 5, NULL), ('EPC-2', 5, NULL)");
        db.SaveEquipo(new EasEquipo { Nombre = "Entrada", Ip = "127.0.0.1", Puerto = gate.Puerto, Usuario = "admin", Password = "clave", IntervaloSync = 1 });
        using var sync = new SyncService(db);
        using var monitor = AbrirMonitor(db, sync);
        // The service starts after the monitor is open, so the grid shows updates as they arrive.
        sync.Start();

        var grid = Campo<DataGridView>(monitor, "_gridEstado");
        Assert.True(Esperar(() => grid.Rows.Count == 1 && (int)grid.Rows[0].Cells["EPCs"].Value == 2));
        Assert.Equal("Online", grid.Rows[0].Cells["Conectada"].Value);
        Assert.Equal("DraveVio — Sincronizando", Campo<NotifyIcon>(monitor, "_trayIcon").Text);

        // SyncService re-reads the doors every 30 s; the running gate keeps its live state.
        Esperar(() => false, 31);
        Assert.Equal(("Online", 2), ((string)grid.Rows[0].Cells["Conectada"].Value, (int)grid.Rows[0].Cells["EPCs"].Value));
        Assert.NotEqual("Nunca", grid.Rows[0].Cells["UltimoSync"].Value);

        // Stopping the gate must turn the row Offline and the tray text to the error state.
        gate.Detener();
        Assert.True(Esperar(() => grid.Rows.Count == 1 && (string)grid.Rows[0].Cells["Conectada"].Value == "Offline"));
        Assert.Equal("DraveVio — Error", Campo<NotifyIcon>(monitor, "_trayIcon").Text);
    }

    [Fact]
    public void Log_CtrlAltLMuestraYOcultaLaPestanaConLasLineasDelServicio()
    {
        // A licence of 0 makes the service start no door and log "EAS deshabilitado", the line
        // expected in the log tab.
        using var db = BaseLimpia(0);
        using var sync = new SyncService(db);
        using var form = AbrirMonitor(db, sync);
        sync.Start();
        var tabs = Campo<TabControl>(form, "_tabs");
        var tabLog = Campo<TabPage>(form, "_tabLog");
        // Key handling is triggered by invoking Control.OnKeyDown directly with Control+Alt+L.
        void CtrlAltL() => typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(form, new object[] { new KeyEventArgs(Keys.Control | Keys.Alt | Keys.L) });

        // The log tab is hidden by removing it from TabPages, not by making it invisible.
        Assert.DoesNotContain(tabLog, tabs.TabPages.Cast<TabPage>());
        CtrlAltL();
        Assert.Contains(tabLog, tabs.TabPages.Cast<TabPage>());
        // Esperar is needed because the service's line can arrive after the tab is shown.
        Assert.True(Esperar(() => Campo<TextBox>(form, "_txtLog").Text.Contains("EAS deshabilitado")));
        CtrlAltL();
        Assert.DoesNotContain(tabLog, tabs.TabPages.Cast<TabPage>());
    }

    [Fact]
    public void Salir_DetieneElServicioYTerminaElPrograma()
    {
        using var db = BaseLimpia(0);
        var sync = new SyncService(db);
        sync.Start();
        using var form = new MainForm(db, sync);
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        // The timer fires inside Application.Run's message loop and clicks the fourth tray item;
        // Run returns only when the loop ends, after which the service and tray icon are checked.
        timer.Tick += (s, e) => { timer.Stop(); Campo<ContextMenuStrip>(form, "_trayMenu").Items[3].PerformClick(); };
        timer.Start();
        Application.Run(form);
        Assert.False(sync.Running);
        Assert.False(Campo<NotifyIcon>(form, "_trayIcon").Visible);
    }
}
