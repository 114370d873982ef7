/*
 * Keeps each active EAS gate's blacklist in step with the database, and turns the gate's read
 * events into stored alarms, Telegram alerts and UI events. Start launches MainLoop, which reloads
 * the active gates every 30 seconds. For each new gate it runs a SyncWorker and an EventWorker,
 * and both share one EasApiService and that gate's EasEquipo object. Gates that drop out of the
 * list are cancelled. SyncWorker diffs database EPCs against the gate inventory, and EventWorker
 * handles new events past a persisted timestamp. ResolutionWorker polls for alert resolutions and
 * writes them back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraveVio.Models;

namespace DraveVio.Services
{
    public class SyncService : IDisposable
    {
        private readonly DatabaseService _db;
        /// <summary>
        /// Parent of every worker token, cancelled by Stop. Each gate's source is linked to it, so
        /// cancelling it also ends every gate worker.
        /// </summary>
        private CancellationTokenSource? _mainCts;
        /// <summary>
        /// Both dictionaries are keyed by gate Codigo. A key in _cancellations means that gate's
        /// workers are running. Stop uses them from the UI thread while MainLoop changes them.
        /// </summary>
        private readonly ConcurrentDictionary<int, EasApiService> _apis = new();
        private readonly ConcurrentDictionary<int, CancellationTokenSource> _cancellations = new();
        /// <summary>
        /// MainLoop replaces this list wholesale each cycle, and StopAllWorkers clears it. Equipos
        /// hands out this same list.
        /// </summary>
        private List<EasEquipo> _equipos = new();
        private AlertService? _alertService;
        /// <summary>
        /// Set from the database in the constructor and passed to every alert and resolution call.
        /// It stays empty if loading the company data fails.
        /// </summary>
        private string _codigoEmpresa = "";
        /// <summary>
        /// Sent with each resolution poll and raised as resolutions are applied. It lives only in
        /// memory, so a new SyncService starts again from 0.
        /// </summary>
        private int _lastResolucionId = 0;

        // Deduplicación: últimas alarmas enviadas (EPC -> timestamp)
        private readonly ConcurrentDictionary<string, DateTime> _ultimasAlarmas = new();

        /// <summary>
        /// Every event is raised from background worker threads, not from the caller of Start.
        /// Handlers that touch UI must marshal to their own thread.
        /// </summary>
        public event Action<EasEvento>? OnAlarmaNueva;
        public event Action<string>? OnLog;
        public event Action? OnEstadoCambiado;
        public event Action<EasEvento>? OnResolucionRecibida;
        /// <summary>
        /// Raised once per outage, when failures reach 3 in a row. OnPuertaOnline is raised on the
        /// first success after that.
        /// </summary>
        public event Action<EasEquipo>? OnPuertaOffline;
        public event Action<EasEquipo>? OnPuertaOnline;  // al reconectar

        public List<EasEquipo> Equipos => _equipos;
        public bool Running { get; private set; }

        public SyncService(DatabaseService db)
        {
            _db = db;

            // Any failure reading company data is only logged. It leaves _alertService null, which
            // disables Telegram alerts and keeps the resolution worker from starting.
            try
            {
                var emp = db.GetEmpresa();
                var suc = db.GetCodigoSucursal();
                _codigoEmpresa = emp.Codigo.ToString();
                Log($"Empresa: #{_codigoEmpresa} ({emp.Nombre}) - Sucursal: {suc}");
                Log($"URL ERP: {emp.Servidor}");
                Log($"Ruta fotos: {emp.RutaFotos}");
                // An empty server address also leaves _alertService null.
                if (!string.IsNullOrEmpty(emp.Servidor))
                {
                    _alertService = new AlertService(emp.Servidor, suc, emp.RutaFotos);
                    Log("AlertService (Telegram) configurado");
                }
                else
                {
                    Log("AlertService NO configurado (falta empresa.servidor)");
                }
            }
            catch (Exception ex)
            {
                Log($"Error cargando datos de empresa: {ex.Message}");
            }
        }

        public void Start()
        {
            // Calling Start while the service is already running does nothing.
            if (Running) return;
            Running = true;
            _mainCts = new CancellationTokenSource();
            // Fire-and-forget. The loop ends when _mainCts is cancelled.
            _ = Task.Run(() => MainLoop(_mainCts.Token));
            // The resolution worker starts only if the constructor built an alert service.
            if (_alertService != null)
                _ = Task.Run(() => ResolutionWorker(_mainCts.Token));
        }

        public void Stop()
        {
            // Stop does not wait for any loop to finish. It cancels the loops, then disposes every
            // gate's source and client right away.
            Running = false;
            _mainCts?.Cancel();
            foreach (var cts in _cancellations.Values) { cts.Cancel(); cts.Dispose(); }
            _cancellations.Clear();
            foreach (var api in _apis.Values) api.Dispose();
            _apis.Clear();
        }

        private async Task MainLoop(CancellationToken ct)
        {
            Log("Servicio iniciado");
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The limit is read again each cycle. Setting it to 0 at runtime stops every
                    // gate's workers on the next cycle, and the value is then checked every 60
                    // seconds.
                    var maxEas = _db.GetEasLimit();
                    if (maxEas <= 0)
                    {
                        Log("EAS deshabilitado (parametros.eas = 0). Esperando...");
                        StopAllWorkers();
                        await Task.Delay(60000, ct);
                        continue;
                    }
                    // maxEas is passed as the limit on how many active gates come back.
                    var equipos = _db.GetEquiposActivos(maxEas);
                    // A gate already running keeps its live object, the one its workers update,
                    // so Equipos shows their connection state.
                    equipos = equipos.Select(e => _cancellations.ContainsKey(e.Codigo)
                        ? _equipos.FirstOrDefault(v => v.Codigo == e.Codigo) ?? e : e).ToList();
                    // Published only after the merge, so Equipos keeps the object that a running
                    // gate's workers are updating.
                    _equipos = equipos;

                    var activeCodes = equipos.Select(e => e.Codigo).ToHashSet();
                    // The keys are copied first because entries are removed inside the loop. A
                    // running gate that is no longer in the active set has its workers cancelled
                    // and its client disposed.
                    foreach (var code in _cancellations.Keys.ToList())
                    {
                        if (!activeCodes.Contains(code))
                        {
                            _cancellations[code].Cancel();
                            _cancellations[code].Dispose();
                            _cancellations.TryRemove(code, out _);
                            if (_apis.ContainsKey(code)) { _apis[code].Dispose(); _apis.TryRemove(code, out _); }
                            Log($"Worker detenido para equipo #{code}");
                        }
                    }

                    foreach (var equipo in equipos)
                    {
                        // A gate is started only when it has no entry, so each gate gets one pair
                        // of workers. Because the live object is kept, new settings for a running
                        // gate, such as its IP or intervals, take effect only after it leaves the
                        // list and comes back.
                        if (!_cancellations.ContainsKey(equipo.Codigo))
                        {
                            var api = new EasApiService(equipo);
                            _apis[equipo.Codigo] = api;
                            // Linked to the main token, so Stop also cancels this gate's workers.
                            var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                            _cancellations[equipo.Codigo] = cts;
                            // Both workers share api and equipo. Each one writes Conectado,
                            // UltimoError and FallosConsecutivos, so the failure count mixes
                            // failures from either worker.
                            _ = Task.Run(() => SyncWorker(equipo, api, cts.Token));
                            _ = Task.Run(() => EventWorker(equipo, api, cts.Token));
                            Log($"Workers iniciados para '{equipo.Nombre}' ({equipo.Ip})");
                        }
                    }

                    OnEstadoCambiado?.Invoke();
                    // When the service is stopped, this delay throws TaskCanceledException, which
                    // ends the loop through the catch below.
                    await Task.Delay(30000, ct);
                }
                catch (TaskCanceledException) { break; }
                catch (Exception ex)
                {
                    Log($"Error en MainLoop: {ex.Message}");
                    // Any other error is logged, and the cycle is retried after 10 seconds.
                    await Task.Delay(10000, ct);
                }
            }
            Log("Servicio detenido");
        }

        private async Task SyncWorker(EasEquipo equipo, EasApiService api, CancellationToken ct)
        {
            Log($"[{equipo.Nombre}] Sync worker iniciado (cada {equipo.IntervaloSync}s)");
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Example: database {A,B} and gate {B,C} give toLoad [A] and toUnload [C]. The
                    // gate set ignores case when matching.
                    var epcsMySQL = _db.GetEpcsEstado5();
                    var epcsEAS = await api.GetInventory();
                    var toLoad = epcsMySQL.Where(e => !epcsEAS.Contains(e)).ToList();
                    var toUnload = epcsEAS.Where(e => !epcsMySQL.Contains(e)).ToList();

                    if (toLoad.Count > 0)
                    {
                        for (int i = 0; i < toLoad.Count; i += 50)
                        {
                            // Batches of 50 with a 200 ms pause between calls, so 120 EPCs go out
                            // as 50, 50 and 20.
                            var batch = toLoad.Skip(i).Take(50).ToList();
                            // A success is only logged and an error status throws. The next cycle's
                            // diff sends again whatever did not land.
                            var r = await api.LoadEpcs(batch);
                            Log($"[{equipo.Nombre}] Load: {batch.Count} EPCs → {r.message}");
                            await Task.Delay(200, ct);
                        }
                    }

                    if (toUnload.Count > 0)
                    {
                        for (int i = 0; i < toUnload.Count; i += 50)
                        {
                            // Unloads use the same batching as loads.
                            var batch = toUnload.Skip(i).Take(50).ToList();
                            var r = await api.UnloadEpcs(batch);
                            Log($"[{equipo.Nombre}] Unload: {batch.Count} EPCs → {r.message}");
                            await Task.Delay(200, ct);
                        }
                    }

                    // The OK line is logged only when nothing had to change.
                    if (toLoad.Count == 0 && toUnload.Count == 0)
                        Log($"[{equipo.Nombre}] Sync OK - {epcsMySQL.Count} EPCs sincronizados");

                    // Reached only when the inventory and every batch succeeded. Any throw skips
                    // to the catch and leaves UltimoSync unchanged.
                    equipo.Conectado = true;
                    equipo.UltimoError = "";
                    equipo.FallosConsecutivos = 0;

                    // Si estaba offline, avisar reconexión
                    if (equipo.NotificadoOffline)
                    {
                        equipo.NotificadoOffline = false;
                        Log($"[{equipo.Nombre}] ✅ Reconectada");
                        OnPuertaOnline?.Invoke(equipo);
                    }

                    _db.UpdateUltimoSync(equipo.Codigo);
                    equipo.UltimoSync = DateTime.Now;
                    OnEstadoCambiado?.Invoke();
                }
                catch (Exception ex)
                {
                    equipo.Conectado = false;
                    equipo.UltimoError = ex.Message;
                    equipo.FallosConsecutivos++;
                    Log($"[{equipo.Nombre}] Error sync: {ex.Message}");

                    // Notificar offline después de 3 fallos consecutivos
                    if (equipo.FallosConsecutivos >= 3 && !equipo.NotificadoOffline)
                    {
                        // Set only on the third consecutive failure. Later failures just log until
                        // a success clears the flag. Here the client is reset only at that moment.
                        equipo.NotificadoOffline = true;
                        Log($"[{equipo.Nombre}] ❌ OFFLINE - 3 fallos consecutivos");
                        OnPuertaOffline?.Invoke(equipo);
                        
                        // Resetear HTTP client para evitar conexión colgada
                        try { api.ResetHttpClient(); } catch { }
                        Log($"[{equipo.Nombre}] Reseteando conexión HTTP...");
                    }

                    OnEstadoCambiado?.Invoke();
                }
                // The interval is the gate's own setting, in seconds.
                await Task.Delay(equipo.IntervaloSync * 1000, ct);
            }
        }

        private async Task EventWorker(EasEquipo equipo, EasApiService api, CancellationToken ct)
        {
            Log($"[{equipo.Nombre}] Event worker iniciado (cada {equipo.IntervaloEventos}s)");

            // Evita la 1ra corrida duplique eventos históricos del equipo.
            // El equipo NO tiene última eventosEAS guardada; cada pull trae
            // los mismos eventos (graba con su propia fecha de generación),
            // provocando N duplicados por EPC al reiniciar el servicio.
            var primeraVez = equipo.UltimoEvento == null;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // No date filter is sent; the watermark below filters the events instead.
                    var eventos = await api.GetEventsEAS(null);

                    // Primera corrida: ignorar todo el bootstrap, marcar max ts como baseline
                    if (primeraVez && eventos.Count > 0)
                    {
                        // The newest ts that parses becomes the baseline. If none parse, nothing
                        // is stored, and the next pass treats every event as new.
                        DateTime maxTs = DateTime.MinValue;
                        foreach (var ev in eventos)
                        {
                            if (DateTime.TryParse(ev.ts, out var et) && et > maxTs) maxTs = et;
                        }
                        if (maxTs > DateTime.MinValue)
                        {
                            equipo.UltimoEvento = maxTs;
                            _db.UpdateUltimoEvento(equipo.Codigo, maxTs);
                            Log($"[{equipo.Nombre}] Primera corrida: {eventos.Count} eventos históricos ignorados, marcando desde {maxTs:dd/MM HH:mm:ss}");
                        }
                        primeraVez = false;
                        await Task.Delay(equipo.IntervaloEventos * 1000, ct);
                        continue;
                    }
                    // An empty first pull ends the bootstrap with no baseline, so the events of
                    // the next pull are all handled as new.
                    primeraVez = false;

                    // This pass's watermark. It starts at the stored value and moves forward only
                    // to the newest event that was inserted or skipped by deduplication.
                    DateTime? maxTimestamp = equipo.UltimoEvento;

                    foreach (var ev in eventos)
                    {
                        // An event whose ts does not parse is skipped and never moves the
                        // watermark.
                        if (DateTime.TryParse(ev.ts, out var eventTs))
                        {
                            // CRÍTICO: procesar SOLO eventos posteriores al último persistido.
                            // Sin esto, cada reinicio del servicio re-procesaba todos los eventos
                            // que devolvía el equipo (devuelve un buffer ~últimos 60s), generando
                            // alarmas repetidas a Telegram y duplicados en la BD.
                            if (equipo.UltimoEvento != null && eventTs <= equipo.UltimoEvento.Value)
                                continue;

                            // An event already stored for this gate, EPC and timestamp is skipped
                            // and does not move the watermark.
                            if (!_db.ExisteEvento(equipo.Codigo, ev.epc, eventTs))
                            {
                                // Deduplicar: skip if same EPC alarmed within DedupSegundos
                                if (_ultimasAlarmas.TryGetValue(ev.epc, out var ultimaAlarma))
                                {
                                    // Example: with DedupSegundos at 30, an EPC alarmed 12 seconds
                                    // ago is skipped, while one alarmed 40 seconds ago is stored
                                    // again. The map is shared by every gate and keyed only by
                                    // EPC.
                                    var segundosDesde = (DateTime.Now - ultimaAlarma).TotalSeconds;
                                    if (segundosDesde < equipo.DedupSegundos)
                                    {
                                        // Skip - but still track timestamp
                                        if (maxTimestamp == null || eventTs > maxTimestamp.Value) 
                                            maxTimestamp = eventTs;
                                        continue;
                                    }
                                }
                                
                                // Actualizar timestamp de última alarma para este EPC
                                _ultimasAlarmas[ev.epc] = DateTime.Now;
                                
                                // TimestampEvento is the gate's ts, which ExisteEvento matches.
                                var evento = new EasEvento
                                {
                                    EquipoCodigo = equipo.Codigo,
                                    Epc = ev.epc ?? "",
                                    Sku = ev.sku ?? "",
                                    Response = int.TryParse(ev.response, out var r) ? r : 0,
                                    TimestampEvento = eventTs
                                };

                                // Every new event is stored whatever its response value. Only
                                // response 0 goes on to an alarm and an alert.
                                _db.InsertEvento(evento);
                                if (evento.Response == 0)
                                {
                                    // Article name, image and code come from this event's own
                                    // row among the gate's latest.
                                    var datos = _db.GetEventos(null, null, equipo.Codigo).Where(d => d.Codigo == evento.Codigo).ToList();
                                    if (datos.Count > 0)
                                    {
                                        evento.PuertaNombre = equipo.Nombre;
                                        evento.ArticuloNombre = datos[0].ArticuloNombre;
                                        evento.ArticuloImagen = datos[0].ArticuloImagen;
                                        evento.ArticuloCodigo = datos[0].ArticuloCodigo;
                                    }

                                    if (_alertService != null)
                                    {
                                        try
                                        {
                                            // A Telegram failure is only logged. The watermark
                                            // update and the OnAlarmaNueva call still happen.
                                            var alertRes = await _alertService.EnviarAlerta(evento, _codigoEmpresa);
                                            if (alertRes.ok)
                                            {
                                                evento.AlertaId = alertRes.alerta_id;
                                                // Stores the returned alert id on the event row, and
                                                // resolutions later arrive keyed by that alert id.
                                                _db.UpdateEventoAlertaId(evento.Codigo, alertRes.alerta_id);
                                                Log($"[{equipo.Nombre}] Telegram: alerta #{alertRes.alerta_id} → {alertRes.notificados} vigiladores");
                                            }
                                            else
                                            {
                                                Log($"[{equipo.Nombre}] Telegram error: {alertRes.error}");
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Log($"[{equipo.Nombre}] Telegram error: {ex.Message}");
                                        }
                                    }

                                    OnAlarmaNueva?.Invoke(evento);
                                    Log($"[{equipo.Nombre}] 🚨 ALARMA: {evento.ArticuloNombre} (EPC: {ev.epc})");
                                }

                                if (maxTimestamp == null || eventTs > maxTimestamp.Value)
                                    maxTimestamp = eventTs;
                            }
                        }
                    }

                    // Saved only when it has moved, so the next pass and the next service start
                    // skip every event up to it.
                    if (maxTimestamp != null && maxTimestamp != equipo.UltimoEvento)
                    {
                        equipo.UltimoEvento = maxTimestamp;
                        _db.UpdateUltimoEvento(equipo.Codigo, maxTimestamp.Value);
                    }

                    // A success here resets the failure count that SyncWorker shares.
                    equipo.Conectado = true;
                    equipo.UltimoError = "";
                    equipo.FallosConsecutivos = 0;

                    // Si estaba offline, avisar reconexión
                    if (equipo.NotificadoOffline)
                    {
                        equipo.NotificadoOffline = false;
                        Log($"[{equipo.Nombre}] ✅ Reconectada (eventos)");
                        OnPuertaOnline?.Invoke(equipo);
                    }
                }
                catch (Exception ex)
                {
                    equipo.Conectado = false;
                    equipo.UltimoError = ex.Message;
                    equipo.FallosConsecutivos++;
                    Log($"[{equipo.Nombre}] Error eventos: {ex.Message}");

                    // Notificar y resetear después de 3 fallos
                    if (equipo.FallosConsecutivos >= 3)
                    {
                        if (!equipo.NotificadoOffline)
                        {
                            equipo.NotificadoOffline = true;
                            Log($"[{equipo.Nombre}] ❌ OFFLINE - 3 fallos consecutivos");
                            OnPuertaOffline?.Invoke(equipo);
                        }
                        
                        // Resetear HTTP client
                        try { api.ResetHttpClient(); } catch { }
                        Log($"[{equipo.Nombre}] Reseteando conexión HTTP...");
                    }

                    OnEstadoCambiado?.Invoke();
                }
                await Task.Delay(equipo.IntervaloEventos * 1000, ct);
            }
        }

        private async Task ResolutionWorker(CancellationToken ct)
        {
            Log("Resolution worker iniciado (cada 5s)");
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    if (_alertService != null)
                    {
                        // Passes the last id that was applied; a result that is not ok is ignored
                        // silently.
                        var res = await _alertService.PollResoluciones(_codigoEmpresa, _lastResolucionId);
                        if (res.ok && res.alertas?.Count > 0)
                        {
                            foreach (var r in res.alertas)
                            {
                                // Ids at or below the last applied one are skipped, so an item
                                // that repeats is applied only once.
                                if (r.id <= _lastResolucionId) continue;

                                // Any estado other than resuelto is stored as 2.
                                var estado = r.estado == "resuelto" ? 1 : 2;
                                // Example: a name N and a note ok give the observation "N: ok".
                                var obs = r.resuelto_por_nombre + ": " + r.nota;
                                _db.UpdateEventoDesdeResolucion(r.id, estado, obs, r.resuelto_por_nombre);
                                Log($"Resolución recibida: alerta #{r.id} → {r.estado} por {r.resuelto_por_nombre}");
                                if (r.id > _lastResolucionId) _lastResolucionId = r.id;
                                OnEstadoCambiado?.Invoke();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log($"Error polling resoluciones: {ex.Message}");
                }
                // Polls every 5 seconds. An error is logged and polling goes on.
                await Task.Delay(5000, ct);
            }
        }

        /// <summary>
        /// Called when EAS is disabled. It also empties _equipos, so Equipos shows no gates.
        /// </summary>
        private void StopAllWorkers()
        {
            foreach (var cts in _cancellations.Values) { cts.Cancel(); cts.Dispose(); }
            _cancellations.Clear();
            foreach (var api in _apis.Values) api.Dispose();
            _apis.Clear();
            _equipos.Clear();
        }

        private void Log(string message)
        {
            // Every line is timestamped, written to the console and raised through OnLog on
            // whichever thread logs it.
            var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
            Console.WriteLine(line);
            OnLog?.Invoke(line);
        }

        /// <summary>
        /// Disposing does the same as Stop.
        /// </summary>
        public void Dispose() => Stop();
    }
}
