using System.Text.RegularExpressions;
using DraveVio.Models;
using DraveVio.Services;
using static DraveVio.Tests.Entorno;

namespace DraveVio.Tests;

/// <summary>
/// Jobs 11–15: SyncService as Program starts it, against the gate and alert server stand-ins,
/// with a door polling every second.
/// </summary>
public sealed class SincronizacionTests : IDisposable
{
    private readonly StandIn _puerta = new("EasGate", "admin", "clave");
    private readonly StandIn _alertas = new("AlertServer");
    private readonly DatabaseService _db = BaseLimpia(1);
    private readonly List<string> _log = new();
    private SyncService? _sync;

    public SincronizacionTests()
    {
        ServidorDeAlertas(_alertas.Url + "/ws_checkpoint.php");
        // This article is what saved events and alarms report as ArticuloNombre.
        Sql("INSERT INTO articulos VALUES (1, 'Campera de jean', '')");
    }

    /// <summary>
    /// DedupSegundos of 60 outlasts every test, so a repeated read of one EPC is not saved twice.
    /// </summary>
    private EasEquipo Puerta(string nombre = "Entrada") => new()
    {
        Nombre = nombre, Ip = "127.0.0.1", Puerto = _puerta.Puerto, Usuario = "admin", Password = "clave",
        IntervaloSync = 1, IntervaloEventos = 1, DedupSegundos = 60
    };

    private SyncService Iniciar()
    {
        _sync = new SyncService(_db);
        // The handler is attached before Start so early lines such as "Workers iniciados" are
        // kept.
        _sync.OnLog += l => { lock (_log) _log.Add(l); };
        _sync.Start();
        return _sync;
    }

    private bool EnLog(string texto) { lock (_log) return _log.Any(l => l.Contains(texto)); }

    private string[] Tandas(string accion)
    {
        // Pulls batch sizes in log order from lines like "] Load: 50 EPCs", which yields "50".
        lock (_log)
            return _log.Select(l => Regex.Match(l, $@"\] {accion}: (\d+) EPCs")).Where(m => m.Success).Select(m => m.Groups[1].Value).ToArray();
    }

    private HashSet<string> Inventario() => Task.Run(() => new EasApiService(Puerta()).GetInventory()).Result;

    private void Leer(string epc) => Post(_puerta.Url + "/sim/read", $"{{\"epc\":\"{epc}\",\"sku\":\"SKU-1\"}}");

    private static void Etiqueta(string epc, int estado) =>
        Sql("INSERT INTO etiquetas VALUES (@e, @s, 1)", ("@e", epc), ("@s", estado));

    [Fact]
    public void Sync_CargaYDescargaEnTandasDe50HastaIgualarLasEtiquetasEstado5()
    {
        var enBase = Enumerable.Range(0, 120).Select(i => $"EPC-{i:D4}").ToList();
        enBase.ForEach(e => Etiqueta(e, 5));
        Etiqueta("EPC-VENDIDA", 1);
        var viejos = Enumerable.Range(0, 150).Select(i => $"VIEJO-{i:D4}").ToList();
        // The gate starts with 161 EPCs: 150 absent from the database, 10 of the 120 wanted and
        // the state-1 one, so only state 5 must remain.
        Task.Run(() => new EasApiService(Puerta()).LoadEpcs(viejos.Concat(enBase.Take(10)).Concat(new[] { "EPC-VENDIDA" }).ToList())).Wait();
        _db.SaveEquipo(Puerta());

        Iniciar();
        Assert.True(Esperar(() => EnLog("Sync OK - 120 EPCs"), 30));
        Assert.True(Inventario().SetEquals(enBase));
        // 161 EPCs on the gate took two inventory pages; 110 loads and 151 unloads go in 50s.
        Assert.Equal(new[] { "50", "50", "10" }, Tandas("Load"));
        Assert.Equal(new[] { "50", "50", "50", "1" }, Tandas("Unload"));
        Assert.Equal(120, _sync!.Equipos.Single().EpcsEnBlacklist);

        // A gate that refuses the load, here with a second 401, is an error, not a blank reply.
        var ajena = Puerta();
        ajena.Password = "otra";
        // Wait wraps the task's exception in an AggregateException, so the message is read from
        // the inner one.
        var error = Assert.Throws<AggregateException>(() => Task.Run(() => new EasApiService(ajena).LoadEpcs(enBase)).Wait());
        Assert.Equal("LoadEpcs failed: Unauthorized", error.InnerException!.Message);
    }

    [Fact]
    public void Eventos_LaPrimeraLecturaFijaLaBaseYUnaAlarmaSeGuardaUnaVezYLlegaAlServidor()
    {
        Etiqueta("EPC-ROBADO", 5);
        var puerta = Puerta();
        _db.SaveEquipo(puerta);
        // This read happens before the service starts, so the first event poll takes it as the
        // baseline rather than an alarm.
        Leer("EPC-HISTORICO");
        var alarmas = new List<EasEvento>();
        Iniciar().OnAlarmaNueva += e => { lock (alarmas) alarmas.Add(e); };

        // A set ultimo_evento and a loaded EPC-ROBADO show the first poll and the sync are done
        // before the real read.
        Assert.True(Esperar(() => Sql("SELECT ultimo_evento FROM eas_equipos") is DateTime && Inventario().Contains("EPC-ROBADO")));
        Thread.Sleep(1100);
        Leer("EPC-ROBADO");
        Assert.True(Esperar(() => alarmas.Count == 1));
        Thread.Sleep(1100);
        // This repeat falls within DedupSegundos; three more seconds give several polls a chance
        // to save it anyway.
        Leer("EPC-ROBADO");
        Thread.Sleep(3000);

        var eventos = _db.GetEventos();
        var guardado = Assert.Single(eventos);
        Assert.Equal(("EPC-ROBADO", 0, "Campera de jean"), (guardado.Epc, guardado.Response, guardado.ArticuloNombre));
        var alarma = Assert.Single(alarmas);
        Assert.Equal(("Entrada", "Campera de jean"), (alarma.PuertaNombre, alarma.ArticuloNombre));
        Assert.True(guardado.AlertaId > 0);
        // Equal positive ids show the alert server accepted the alarm and its id was written to
        // both the row and the raised event.
        Assert.Equal(alarma.AlertaId, guardado.AlertaId);
    }

    [Fact]
    public void Resoluciones_ElVigiladorResuelveYElEventoPendienteQuedaMarcado()
    {
        var puerta = Puerta();
        _db.SaveEquipo(puerta);
        var evento = new EasEvento { EquipoCodigo = puerta.Codigo, Epc = "EPC-1", TimestampEvento = DateTime.Now };
        _db.InsertEvento(evento);
        var alerta = Task.Run(() => new AlertService(_alertas.Url, "1", "").EnviarAlerta(evento, "1")).Result;
        _db.UpdateEventoAlertaId(evento.Codigo, alerta.alerta_id);
        // The alert is resolved as falsa_alarma on the server before the service starts, so its
        // resolution polling must find it.
        Post(_alertas.Url, $"{{\"codigo_empresa\":\"1\",\"action\":\"resolver_alerta\",\"alerta_id\":{alerta.alerta_id},\"estado\":\"falsa_alarma\",\"resolucion_nota\":\"Era del local\",\"resuelto_por_nombre\":\"Juan\"}}");

        Iniciar();
        Assert.True(Esperar(() => _db.GetEventos()[0].Accion != 0));
        // A falsa_alarma resolution stores Accion 2, and the note joins the resolver's name and
        // the resolution note with ": ".
        Assert.Equal((2, "Juan: Era del local"), (_db.GetEventos()[0].Accion, _db.GetEventos()[0].Nota));
    }

    [Fact]
    public void Conexion_TresFallosAvisanOfflineUnaVezYAlVolverAvisaOnline()
    {
        _db.SaveEquipo(Puerta());
        int offline = 0, online = 0;
        var sync = Iniciar();
        sync.OnPuertaOffline += e => Interlocked.Increment(ref offline);
        sync.OnPuertaOnline += e => Interlocked.Increment(ref online);
        Assert.True(Esperar(() => sync.Equipos.Count == 1 && sync.Equipos[0].Conectado));

        _puerta.Detener();
        // With one-second polling the door goes offline; the 3 s wait then checks the event is not
        // raised again.
        Assert.True(Esperar(() => offline == 1));
        Thread.Sleep(3000);
        Assert.Equal(1, offline);
        Assert.False(sync.Equipos[0].Conectado);

        // Restarts on the same port, so the unchanged door reconnects.
        _puerta.Iniciar();
        Assert.True(Esperar(() => online == 1 && sync.Equipos[0].Conectado));
    }

    [Fact]
    public void Licencia_LimitaLasPuertasActivasYConCeroNoArrancaNinguna()
    {
        Etiqueta("EPC-ROBADO", 5);
        _db.SaveEquipo(Puerta("Entrada"));
        _db.SaveEquipo(Puerta("Salida"));
        var sync = Iniciar();
        Assert.True(Esperar(() => EnLog("Workers iniciados")));
        // Of two saved doors, a licence of 1 starts only the first.
        Assert.Equal("Entrada", sync.Equipos.Single().Nombre);
        sync.Stop();

        _db.SetEasLimit(0);
        // The gate is emptied first, so after the 2 s wait an empty inventory shows no door loaded
        // the state-5 tag.
        Task.Run(() => new EasApiService(Puerta()).UnloadEpcs(new List<string> { "EPC-ROBADO" })).Wait();
        sync = Iniciar();
        Assert.True(Esperar(() => EnLog("EAS deshabilitado")));
        Thread.Sleep(2000);
        Assert.Empty(sync.Equipos);
        Assert.Empty(Inventario());
    }

    public void Dispose()
    {
        _sync?.Dispose();
        _db.Dispose();
        _puerta.Dispose();
        _alertas.Dispose();
    }
}
