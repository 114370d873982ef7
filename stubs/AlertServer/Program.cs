// Stand-in for the guards' alert server (ws_checkpoint.php behind AlertService). It keeps the
// alerts in memory and answers the actions the program sends: alerta, polling_resoluciones and
// resolver_alerta. A guard answering from the phone is played by posting resolver_alerta with a
// resuelto_por_nombre.
// Usage: dotnet AlertServer.dll <puerto> [vigiladores]   (listens on 127.0.0.1 only)
using System.Text.Json.Nodes;

var puerto = args.Length > 0 ? args[0] : "8081";
// How many guards' phones each alert reaches.
var vigiladores = args.Length > 1 ? int.Parse(args[1]) : 1;

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{puerto}");
var app = builder.Build();

var alertas = new List<Alerta>();

app.MapPost("/{**ruta}", (JsonObject req) =>
{
    var empresa = req["codigo_empresa"]?.ToString() ?? "";
    lock (alertas)
    {
        switch (req["action"]?.ToString())
        {
            case "alerta":
                var nueva = new Alerta(alertas.Count + 1, empresa, req["puerta_nombre"]?.ToString() ?? "", req["articulo"]?.ToString() ?? "");
                alertas.Add(nueva);
                Console.WriteLine($"[Alertas] #{nueva.Id} {nueva.Puerta}: {nueva.Articulo}");
                return Results.Ok(new { ok = true, alerta_id = nueva.Id, notificados = vigiladores });

            case "polling_resoluciones":
                var lastId = (int?)req["last_id"] ?? 0;
                var resueltas = alertas.Where(a => a.Empresa == empresa && a.Id > lastId && a.Estado != "pendiente")
                    .Select(a => new { id = a.Id, estado = a.Estado, nota = a.Nota, resuelto_por_nombre = a.ResueltoPor });
                return Results.Ok(new { ok = true, alertas = resueltas.ToList() });

            case "resolver_alerta":
                var id = (int?)req["alerta_id"] ?? 0;
                var alerta = alertas.FirstOrDefault(a => a.Id == id && a.Empresa == empresa);
                if (alerta == null) return Results.Ok(new { ok = false, error = $"Alerta #{id} inexistente" });
                alerta.Estado = req["estado"]?.ToString() ?? "resuelto";
                alerta.Nota = req["resolucion_nota"]?.ToString() ?? "";
                alerta.ResueltoPor = req["resuelto_por_nombre"]?.ToString() ?? "Monitor";
                Console.WriteLine($"[Alertas] #{id} {alerta.Estado} por {alerta.ResueltoPor}: {alerta.Nota}");
                return Results.Ok(new { ok = true, alerta_id = id });

            default:
                return Results.Ok(new { ok = false, error = "Acción desconocida" });
        }
    }
});

Console.WriteLine($"[Alertas] escuchando en http://127.0.0.1:{puerto}");
app.Run();

class Alerta(int id, string empresa, string puerta, string articulo)
{
    public int Id { get; } = id;
    public string Empresa { get; } = empresa;
    public string Puerta { get; } = puerta;
    public string Articulo { get; } = articulo;
    public string Estado { get; set; } = "pendiente";
    public string Nota { get; set; } = "";
    public string ResueltoPor { get; set; } = "";
}
