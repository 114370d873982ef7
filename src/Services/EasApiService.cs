using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using DraveVio.Models;
using Newtonsoft.Json;

namespace DraveVio.Services
{
    /// <summary>
    /// Cliente HTTP para la API EAS de checkpoints.
    /// Maneja autenticación JWT automática.
    /// </summary>
    public class EasApiService
    {
        /// <summary>
        /// EasApiService keeps the equipo it is given and writes its token, expiry and connection
        /// state back into it.
        /// </summary>
        private HttpClient _http;  // no readonly para poder resetear
        private readonly EasEquipo _equipo;

        public EasApiService(EasEquipo equipo)
        {
            _equipo = equipo;
            // Builds the first client and clears any token the equipo carried in, so the first
            // request signs in again.
            ResetHttpClient();
        }

        /// <summary>
        /// Resetea el HttpClient y obliga re-autenticación. Útil cuando la conexión queda colgada.
        /// </summary>
        public void ResetHttpClient()
        {
            // Requests still pending on the old client are cancelled when it is disposed.
            _http?.Dispose();
            // Base address and the 10 s timeout are fixed here; a change to Ip or Puerto only
            // takes effect after the next reset.
            _http = new HttpClient()
            {
                BaseAddress = new Uri($"http://{_equipo.Ip}:{_equipo.Puerto}"),
                Timeout = TimeSpan.FromSeconds(10)
            };

            // Forzar re-autenticación
            _equipo.Token = "";
            _equipo.TokenExpiry = DateTime.MinValue;
        }

        /// <summary>
        /// Autentica contra /api/auth/signin y guarda el JWT.
        /// </summary>
        public async Task<bool> Authenticate()
        {
            // Never throws: network errors, timeouts and bad JSON all come back as false, with the
            // reason in UltimoError.
            try
            {
                var body = JsonConvert.SerializeObject(new
                {
                    username = _equipo.Usuario,
                    password = _equipo.Password
                });

                var response = await _http.PostAsync("/api/auth/signin",
                    new StringContent(body, System.Text.Encoding.UTF8, "application/json"));

                // A rejected sign-in leaves the previous Token and expiry as they were.
                if (!response.IsSuccessStatusCode)
                {
                    _equipo.Conectado = false;
                    _equipo.UltimoError = $"Auth failed: {response.StatusCode}";
                    return false;
                }

                var json = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<EasAuthResponse>(json);
                // A success reply without accessToken stores an empty token. EnsureAuth then signs
                // in again on the next call, whatever the expiry below says.
                _equipo.Token = result?.accessToken ?? "";
                // Uses the local clock. A sign-in at 09:00 is renewed by the first call at or
                // after 08:00 the next day.
                _equipo.TokenExpiry = DateTime.Now.AddHours(23); // Renovar antes de las 24h
                _equipo.Conectado = true;
                _equipo.UltimoError = "";
                return true;
            }
            catch (Exception ex)
            {
                _equipo.Conectado = false;
                _equipo.UltimoError = "Auth error: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Verifica que hay token válido, re-autentica si es necesario.
        /// </summary>
        private async Task EnsureAuth()
        {
            // Authenticate's result is ignored. After a failed sign-in the request still goes out
            // with an empty or stale bearer, and it depends on the 401 retry.
            if (string.IsNullOrEmpty(_equipo.Token) || DateTime.Now >= _equipo.TokenExpiry)
            {
                await Authenticate();
            }
        }

        private HttpRequestMessage MakeRequest(HttpMethod method, string url, HttpContent content = null)
        {
            // A new message per send, because HttpClient refuses to send the same
            // HttpRequestMessage twice. Reading Token here lets the 401 retry pick up the fresh
            // JWT.
            var req = new HttpRequestMessage(method, url);
            req.Headers.Add("Authorization", "Bearer " + _equipo.Token);
            if (content != null) req.Content = content;
            return req;
        }

        /// <summary>
        /// Obtiene todos los EPCs cargados en el equipo (blacklist actual).
        /// </summary>
        public async Task<HashSet<string>> GetInventory()
        {
            await EnsureAuth();
            // Case-insensitive, so EPCs that differ only in letter case count as one.
            var epcs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int page = 0;
            bool hasMore = false;

            // One page of 100 per request. For example, 250 EPCs take pages 0, 1 and 2, holding
            // 100, 100 and 50.
            do
            {
                var response = await _http.SendAsync(MakeRequest(HttpMethod.Get, $"/api/v1/inventory?page={page}&size=100"));

                // Only one retry after signing in again; a second 401 falls through to the throw
                // below.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await Authenticate();
                    response = await _http.SendAsync(MakeRequest(HttpMethod.Get, $"/api/v1/inventory?page={page}&size=100"));
                }

                if (!response.IsSuccessStatusCode)
                    throw new Exception($"GetInventory failed: {response.StatusCode}");

                var json = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<EasInventoryResponse>(json);

                if (result?.content != null)
                {
                    foreach (var item in result.content)
                    {
                        // Formato: "EPC,SKU" - tomar solo el EPC
                        var epc = item.Contains(",") ? item.Split(',')[0] : item;
                        // Whitespace-only parts are dropped and the rest are trimmed, so " E1
                        // ,SKU" gives "E1".
                        if (!string.IsNullOrWhiteSpace(epc))
                            epcs.Add(epc.Trim());
                    }
                }

                // A missing body or a missing last flag counts as the final page, so the loop
                // cannot spin on a bad reply.
                hasMore = !(result?.last ?? true);
                page++;

            } while (hasMore);

            // Updated only when every page was read; a throw above leaves the previous count.
            _equipo.EpcsEnBlacklist = epcs.Count;
            return epcs;
        }

        /// <summary>
        /// Carga EPCs a la blacklist del equipo.
        /// </summary>
        public async Task<EasSimpleMessage> LoadEpcs(List<string> epcs)
        {
            await EnsureAuth();
            var body = JsonConvert.SerializeObject(epcs);
            var response = await _http.SendAsync(MakeRequest(HttpMethod.Post, "/api/v1/load",
                new StringContent(body, System.Text.Encoding.UTF8, "application/json")));

            // One retry after a 401 with fresh content; the serialized body is reused.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                await Authenticate();
                response = await _http.SendAsync(MakeRequest(HttpMethod.Post, "/api/v1/load",
                    new StringContent(body, System.Text.Encoding.UTF8, "application/json")));
            }

            // An error status, a second 401 included, throws to the caller, as does a non-JSON body.
            if (!response.IsSuccessStatusCode)
                throw new Exception($"LoadEpcs failed: {response.StatusCode}");
            var json = await response.Content.ReadAsStringAsync();
            // A null or empty body yields a blank message rather than null.
            return JsonConvert.DeserializeObject<EasSimpleMessage>(json) ?? new EasSimpleMessage();
        }

        /// <summary>
        /// Desactiva EPCs de la blacklist del equipo (clientes cobrados).
        /// </summary>
        public async Task<EasSimpleMessage> UnloadEpcs(List<string> epcs)
        {
            // Same shape as LoadEpcs, including the single 401 retry and the status check.
            await EnsureAuth();
            var body = JsonConvert.SerializeObject(epcs);
            var response = await _http.SendAsync(MakeRequest(HttpMethod.Post, "/api/v1/unload",
                new StringContent(body, System.Text.Encoding.UTF8, "application/json")));

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                await Authenticate();
                response = await _http.SendAsync(MakeRequest(HttpMethod.Post, "/api/v1/unload",
                    new StringContent(body, System.Text.Encoding.UTF8, "application/json")));
            }

            if (!response.IsSuccessStatusCode)
                throw new Exception($"UnloadEpcs failed: {response.StatusCode}");
            var json = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<EasSimpleMessage>(json) ?? new EasSimpleMessage();
        }

        /// <summary>
        /// Obtiene eventos EAS del equipo (lectura ROBADO o 2I).
        /// El equipo mantiene lectura inteligente: solo entrega los últimos 60s
        /// y requiere 2 lecturas de una etiqueta en 20s antes de reportarla.
        /// NO enviamos filtro de fecha (confirmado por proveedor - causa respuestas vacías).
        /// </summary>
        public async Task<List<EasEventItem>> GetEventsEAS(DateTime? fromDate = null)
        {
            await EnsureAuth();
            var url = "/api/v1/eventsEAS";

            var response = await _http.SendAsync(MakeRequest(HttpMethod.Get, url));

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                await Authenticate();
                response = await _http.SendAsync(MakeRequest(HttpMethod.Get, url));
            }

            // Throws after at most one retry; the workers count this as a connection failure.
            if (!response.IsSuccessStatusCode)
                throw new Exception($"GetEventsEAS failed: {response.StatusCode}");

            var json = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<EasEventsResponse>(json);
            // Never null: a missing content list becomes an empty list.
            return result?.content ?? new List<EasEventItem>();
        }

        /// <summary>
        /// Obtiene estado del sistema EAS.
        /// </summary>
        public async Task<string> GetEASStatus()
        {
            // Any exception becomes the text OFFLINE, while a non-success reply is returned as its
            // raw body.
            try
            {
                await EnsureAuth();
                var response = await _http.SendAsync(MakeRequest(HttpMethod.Get, "/api/v1/getEASStatus"));
                return await response.Content.ReadAsStringAsync();
            }
            catch
            {
                return "OFFLINE";
            }
        }

        public void Dispose()
        {
            _http?.Dispose();
        }
    }
}
