namespace DraveVio.Models;

// Replies parsed with Newtonsoft.Json. Lower-case members are the JSON field names.

public class LicenciaResponse
{
    public bool ok { get; set; }
    public string error { get; set; } = "";
    public int cantidad { get; set; }
    public string nombre { get; set; } = "";
}

// ===== API del equipo EAS =====
public class EasAuthResponse
{
    public string accessToken { get; set; } = "";
}

public class EasInventoryResponse
{
    /// <summary>
    /// Items as "EPC,SKU".
    /// </summary>
    public List<string> content { get; set; } = new();
    /// <summary>
    /// Null when the reply leaves it out, which GetInventory reads as the last page.
    /// </summary>
    public bool? last { get; set; }
}

public class EasSimpleMessage
{
    public string message { get; set; } = "";
}

public class EasEventsResponse
{
    public List<EasEventItem> content { get; set; } = new();
}

public class EasEventItem
{
    public string epc { get; set; } = "";
    public string sku { get; set; } = "";
    public string response { get; set; } = "";
    public string ts { get; set; } = "";
}

// ===== Servidor de alertas =====
public class AlertaResponse
{
    public bool ok { get; set; }
    public string error { get; set; } = "";
    public int alerta_id { get; set; }
    public int notificados { get; set; }
}

public class PollingResolucionesResponse
{
    public bool ok { get; set; }
    public List<AlertaResuelta> alertas { get; set; } = new();
}

public class AlertaResuelta
{
    public int id { get; set; }
    public string estado { get; set; } = "";
    public string nota { get; set; } = "";
    public string resuelto_por_nombre { get; set; } = "";
}
