/*
 * Sends license lookups and activation confirmations to a central web service as form-encoded
 * POSTs, and turns each JSON reply into a LicenciaResponse. Consultar and Confirmar build the same
 * three fields: a shared token, an action name, and the license trimmed and upper-cased. They
 * differ only in the action. Neither method throws: connection, timeout or parse failures all come
 * back as ok = false with an error text.
 */
using DraveVio.Models;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace DraveVio.Services
{
    /// <summary>
    /// Verifica licencia contra ws_checkpoint.php en el servidor central.
    /// Hace un POST a PHP con la licencia indicada.
    /// </summary>
    public static class LicenseService
    {
        /// <summary>
        /// Both calls post to this one endpoint, and the accion field chooses the operation.
        /// </summary>
        private const string WS_URL   = "https://licencias.example/ws_checkpoint.php";
        /// <summary>
        /// Sent as the token form field with every request.
        /// </summary>
        private const string WS_TOKEN = "YOUR_WS_TOKEN";

        /// <summary>
        /// Consulta el estado de una licencia en SUJETOS.
        /// </summary>
        public static async Task<LicenciaResponse> Consultar(string licencia)
        {
            try
            {
                // A new client is made for each call and disposed when the method returns. Hitting
                // the 15 second timeout throws, and the catch below turns that into a failed
                // response.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                // The license is normalized before sending, so " ab12 " goes out as AB12. A null
                // license throws here and ends in the catch as a connection error.
                var content = new FormUrlEncodedContent(new[]
                {
                    new System.Collections.Generic.KeyValuePair<string,string>("token",    WS_TOKEN),
                    new System.Collections.Generic.KeyValuePair<string,string>("accion",   "consultar"),
                    new System.Collections.Generic.KeyValuePair<string,string>("licencia",  licencia.Trim().ToUpper()),
                });

                var response = await http.PostAsync(WS_URL, content);
                var json     = await response.Content.ReadAsStringAsync();
                // The HTTP status is not checked. A body that is not JSON makes DeserializeObject
                // throw into the catch, while an empty body deserializes to null and yields the
                // Respuesta vacía result.
                return JsonConvert.DeserializeObject<LicenciaResponse>(json)
                       ?? new LicenciaResponse { ok = false, error = "Respuesta vacía" };
            }
            catch (Exception ex)
            {
                return new LicenciaResponse { ok = false, error = "Error de conexión: " + ex.Message };
            }
        }

        /// <summary>
        /// Confirma un código de activación.
        /// Bloquea la licencia de forma permanente en SUJETOS.
        /// </summary>
        public static async Task<LicenciaResponse> Confirmar(string licencia)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                // The same form as Consultar, with accion set to confirmar.
                var content = new FormUrlEncodedContent(new[]
                {
                    new System.Collections.Generic.KeyValuePair<string,string>("token",    WS_TOKEN),
                    new System.Collections.Generic.KeyValuePair<string,string>("accion",   "confirmar"),
                    new System.Collections.Generic.KeyValuePair<string,string>("licencia",  licencia.Trim().ToUpper()),
                });

                var response = await http.PostAsync(WS_URL, content);
                var json     = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<LicenciaResponse>(json)
                       ?? new LicenciaResponse { ok = false, error = "Respuesta vacía" };
            }
            catch (Exception ex)
            {
                return new LicenciaResponse { ok = false, error = "Error de conexión: " + ex.Message };
            }
        }
    }
}
