// Stand-in for the EAS anti-theft gate (a device). It serves the HTTP API that EasApiService
// calls, with real sign-in, blacklist and event buffer, plus POST /sim/read, which plays a tag
// passing through the gate.
// Usage: dotnet EasGate.dll <puerto> <usuario> <password>   (listens on 127.0.0.1 only)

var puerto = args.Length > 0 ? args[0] : "8080";
var usuario = args.Length > 1 ? args[1] : "admin";
var password = args.Length > 2 ? args[2] : "admin";

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{puerto}");
var app = builder.Build();

var candado = new object();
var tokens = new HashSet<string>();
// EPC -> SKU, kept in the order the EPCs were loaded so inventory pages are stable.
var blacklist = new List<KeyValuePair<string, string>>();
var eventos = new List<(string Epc, string Sku, string Response, DateTime Ts)>();

int Posicion(string epc) => blacklist.FindIndex(p => string.Equals(p.Key, epc, StringComparison.OrdinalIgnoreCase));

app.MapPost("/api/auth/signin", (Credenciales c) =>
{
    if (c.username != usuario || c.password != password) return Results.Unauthorized();
    var token = Guid.NewGuid().ToString("N");
    lock (candado) tokens.Add(token);
    return Results.Ok(new { accessToken = token });
});

// Every /api/v1 call needs a token given by signin.
app.Use(async (ctx, next) =>
{
    var auth = ctx.Request.Headers.Authorization.ToString();
    bool valido;
    lock (candado) valido = auth.StartsWith("Bearer ") && tokens.Contains(auth[7..]);
    if (ctx.Request.Path.StartsWithSegments("/api/v1") && !valido)
    {
        ctx.Response.StatusCode = 401;
        return;
    }
    await next();
});

app.MapGet("/api/v1/inventory", (int page, int size) =>
{
    lock (candado)
    {
        var items = blacklist.Skip(page * size).Take(size).Select(p => $"{p.Key},{p.Value}").ToList();
        return Results.Ok(new { content = items, last = (page + 1) * size >= blacklist.Count });
    }
});

app.MapPost("/api/v1/load", (List<string> epcs) =>
{
    int n = 0;
    lock (candado)
        foreach (var epc in epcs)
            if (Posicion(epc) < 0) { blacklist.Add(new(epc, "")); n++; }
    Console.WriteLine($"[Puerta] load: {n} EPCs nuevos, {blacklist.Count} en blacklist");
    return Results.Ok(new { message = $"{n} EPCs cargados" });
});

app.MapPost("/api/v1/unload", (List<string> epcs) =>
{
    int n = 0;
    lock (candado)
        foreach (var epc in epcs)
        {
            var i = Posicion(epc);
            if (i >= 0) { blacklist.RemoveAt(i); n++; }
        }
    Console.WriteLine($"[Puerta] unload: {n} EPCs quitados, {blacklist.Count} en blacklist");
    return Results.Ok(new { message = $"{n} EPCs desactivados" });
});

// The device keeps only the last 60 seconds of reads.
app.MapGet("/api/v1/eventsEAS", () =>
{
    lock (candado)
    {
        eventos.RemoveAll(e => e.Ts < DateTime.Now.AddSeconds(-60));
        var content = eventos.Select(e => new { epc = e.Epc, sku = e.Sku, response = e.Response, ts = e.Ts.ToString("yyyy-MM-ddTHH:mm:ss") });
        return Results.Ok(new { content = content.ToList() });
    }
});

app.MapGet("/api/v1/getEASStatus", () =>
{
    lock (candado) return Results.Ok(new { status = "OK", blacklist = blacklist.Count });
});

// A tag passes the gate: a blacklisted EPC alarms (response "0"), any other is let through ("1").
app.MapPost("/sim/read", (Lectura l) =>
{
    lock (candado)
    {
        var response = Posicion(l.epc) >= 0 ? "0" : "1";
        eventos.Add((l.epc, l.sku ?? "", response, DateTime.Now));
        Console.WriteLine($"[Puerta] lectura {l.epc} -> response {response}");
        return Results.Ok(new { epc = l.epc, response });
    }
});

Console.WriteLine($"[Puerta] escuchando en http://127.0.0.1:{puerto}");
app.Run();

record Credenciales(string username, string password);
record Lectura(string epc, string? sku);
