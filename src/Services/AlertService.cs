/*
 * Sends checkpoint alerts to an ERP web service and reads back how they were resolved. Each call
 * posts JSON to the same URL with the fixed token, the company code and an action name (alerta,
 * polling_resoluciones or resolver_alerta), and parses the JSON reply into a response model.
 * Errors, including the 15-second timeout and replies that parse to null, come back as responses
 * with ok false rather than exceptions. LastAlertaId records the highest alert id accepted so far.
 */
using System.Net.Http;
using System.Text;
using DraveVio.Models;
using Newtonsoft.Json;

namespace DraveVio.Services;

public class AlertService : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _erpUrl;

    // The address given to the constructor (empresa.servidor), when set, replaces the built-in one.
    private string BM_URL => string.IsNullOrEmpty(_erpUrl)
        ? "https://erp.checkpoint-alerts.example/ws_checkpoint.php" : _erpUrl;
    /// <summary>
    /// Sent as the token field in every payload.
    /// </summary>
    private const string BM_TOKEN = "YOUR_API_TOKEN";

    private readonly string _codigoSucursal;
    private readonly string _rutaFotos;

    /// <summary>
    /// EnviarAlerta only ever raises this value, but callers can also set it directly.
    /// </summary>
    public int LastAlertaId { get; set; } = 0;

    public AlertService(string erpUrl, string codigoSucursal, string rutaFotos)
    {
        _erpUrl = erpUrl.TrimEnd('/');
        _codigoSucursal = codigoSucursal;
        // The trailing slash is stripped so the join in EnviarAlerta gives exactly one slash:
        // "/fotos/" with "a.jpg" gives "/fotos/a.jpg".
        _rutaFotos = rutaFotos.TrimEnd('/');
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    public async Task<AlertaResponse> EnviarAlerta(EasEvento evento, string codigoEmpresa)
    {
        try
        {
            var rutaFoto = "";
            // With no article image, foto_url is sent as an empty string.
            if (!string.IsNullOrEmpty(evento.ArticuloImagen))
                rutaFoto = _rutaFotos + "/" + evento.ArticuloImagen;

            var bmPayload = JsonConvert.SerializeObject(new
            {
                token = BM_TOKEN,
                codigo_empresa = codigoEmpresa,
                action = "alerta",
                codigo_sucursal = _codigoSucursal,
                puerta_nombre = evento.PuertaNombre,
                articulo = string.IsNullOrEmpty(evento.ArticuloNombre) ? "EPC: " + evento.Epc : evento.ArticuloNombre,
                foto_url = rutaFoto
            });

            var response = await _http.PostAsync(BM_URL,
                new StringContent(bmPayload, Encoding.UTF8, "application/json"));
            var responseJson = await response.Content.ReadAsStringAsync();

            // The HTTP status is not checked. A body of literal null becomes an ok-false response,
            // and a body that is not JSON throws into the catch.
            var resp = JsonConvert.DeserializeObject<AlertaResponse>(responseJson)
                ?? new AlertaResponse { ok = false, error = "Respuesta vacía" };

            // Only successful replies with a higher id move it; replies with 40 and then 37 leave
            // it at 40.
            if (resp.ok && resp.alerta_id > LastAlertaId)
                LastAlertaId = resp.alerta_id;

            return resp;
        }
        catch (Exception ex)
        {
            return new AlertaResponse { ok = false, error = "Error: " + ex.Message };
        }
    }

    /// <summary>
    /// lastId is sent as last_id, so the server can return only resolutions after it; it defaults
    /// to 0.
    /// </summary>
    public async Task<PollingResolucionesResponse> PollResoluciones(string codigoEmpresa, int lastId = 0)
    {
        try
        {
            var bmPayload = JsonConvert.SerializeObject(new
            {
                token = BM_TOKEN,
                codigo_empresa = codigoEmpresa,
                action = "polling_resoluciones",
                last_id = lastId
            });

            var response = await _http.PostAsync(BM_URL,
                new StringContent(bmPayload, Encoding.UTF8, "application/json"));
            var responseJson = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<PollingResolucionesResponse>(responseJson)
                ?? new PollingResolucionesResponse { ok = false };
        }
        catch
        {
            // Any error gives ok false with no error detail.
            return new PollingResolucionesResponse { ok = false };
        }
    }

    public async Task<AlertaResponse> ResolverAlerta(int alertaId, string estado, string nota, string codigoEmpresa)
    {
        try
        {
            var bmPayload = JsonConvert.SerializeObject(new
            {
                token = BM_TOKEN,
                codigo_empresa = codigoEmpresa,
                action = "resolver_alerta",
                alerta_id = alertaId,
                estado = estado,
                resolucion_nota = nota
            });

            var response = await _http.PostAsync(BM_URL,
                new StringContent(bmPayload, Encoding.UTF8, "application/json"));
            var responseJson = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<AlertaResponse>(responseJson)
                ?? new AlertaResponse { ok = false, error = "Respuesta vacía" };
        }
        catch (Exception ex)
        {
            // Unlike EnviarAlerta, the error text here is the bare exception message, with no
            // "Error: " prefix.
            return new AlertaResponse { ok = false, error = ex.Message };
        }
    }

    public void Dispose() => _http?.Dispose();
}
