/*
 * Keeps the settings in a static AppConfig, read from and written to indented JSON at a fixed path
 * under C:\Checkpoint. Until Load runs, Config holds defaults. Each setter changes the in-memory
 * value and then rewrites the whole file.
 */
using System.IO;
using DraveVio.Models;
using Newtonsoft.Json;

namespace DraveVio.Services;

public static class ConfigService
{
    private static readonly string BasePath = @"C:\Checkpoint";
    private static readonly string ConfigPath = Path.Combine(BasePath, "config.json");

    public static AppConfig Config { get; private set; } = new();

    public static void Load()
    {
        try
        {
            if (!Directory.Exists(BasePath))
                Directory.CreateDirectory(BasePath);

            if (File.Exists(ConfigPath))
            {
                var json = File.ReadAllText(ConfigPath);
                // A file containing only null also yields fresh defaults.
                Config = JsonConvert.DeserializeObject<AppConfig>(json) ?? new AppConfig();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Config] Error cargando config: {ex.Message}");
            // Read or parse errors fall back to defaults; the bad file stays on disk until the
            // next Save overwrites it.
            Config = new AppConfig();
        }
    }

    public static void Save()
    {
        try
        {
            if (!Directory.Exists(BasePath))
                Directory.CreateDirectory(BasePath);

            var json = JsonConvert.SerializeObject(Config, Formatting.Indented);
            File.WriteAllText(ConfigPath, json);
        }
        catch (Exception ex)
        {
            // Write errors only reach the console, so the in-memory change stays even though the
            // file is not updated.
            Console.WriteLine($"[Config] Error guardando config: {ex.Message}");
        }
    }

    public static void SetMysqlIp(string ip)
    {
        Config.MysqlIp = ip;
        Save();
    }

    public static void SetPicsPath(string path)
    {
        Config.PicsPath = path;
        Save();
    }

    public static void SetPicsCredentials(string user, string pass)
    {
        Config.PicsUser = user;
        Config.PicsPass = pass;
        Save();
    }
}
