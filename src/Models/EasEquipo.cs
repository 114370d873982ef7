namespace DraveVio.Models;

/// <summary>
/// A row of eas_equipos plus the live connection state kept by SyncService and EasApiService.
/// </summary>
public class EasEquipo
{
    public int Codigo { get; set; }
    public string Nombre { get; set; } = "";
    public string Ip { get; set; } = "";
    public int Puerto { get; set; } = 8080;
    public string Usuario { get; set; } = "";
    public string Password { get; set; } = "";
    public int Estado { get; set; } = 1;
    public int IntervaloSync { get; set; } = 10;
    public int IntervaloEventos { get; set; } = 5;
    public int DedupSegundos { get; set; } = 5;
    public DateTime? UltimoSync { get; set; }
    public DateTime? UltimoEvento { get; set; }
    public DateTime CreatedAt { get; set; }

    // Estado en vivo (no se guarda en la base)
    public string Token { get; set; } = "";
    public DateTime TokenExpiry { get; set; } = DateTime.MinValue;
    public bool Conectado { get; set; }
    public string UltimoError { get; set; } = "";
    public int FallosConsecutivos { get; set; }
    public bool NotificadoOffline { get; set; }
    public int EpcsEnBlacklist { get; set; }
}
