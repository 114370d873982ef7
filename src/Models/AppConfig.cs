namespace DraveVio.Models;

/// <summary>
/// Persistent settings saved by ConfigService in config.json.
/// </summary>
public class AppConfig
{
    public string MysqlIp { get; set; } = "";
    public string PicsPath { get; set; } = "";
    public string PicsUser { get; set; } = "";
    public string PicsPass { get; set; } = "";
    public string Licencia { get; set; } = "";
    /// <summary>
    /// URL of the guards' alert server. Empty uses AlertService's built-in address.
    /// </summary>
    public string AlertUrl { get; set; } = "";
}
