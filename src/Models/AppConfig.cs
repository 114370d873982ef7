namespace DraveVio.Models;

/// <summary>
/// Persistent settings saved by ConfigService in config.json.
/// </summary>
public class AppConfig
{
    public string MysqlIp { get; set; } = "";
    public string MysqlUser { get; set; } = "root";
    public string MysqlPass { get; set; } = "YOUR_DB_PASSWORD";
    public string PicsPath { get; set; } = "";
    public string PicsUser { get; set; } = "";
    public string PicsPass { get; set; } = "";
    public string Licencia { get; set; } = "";
}
