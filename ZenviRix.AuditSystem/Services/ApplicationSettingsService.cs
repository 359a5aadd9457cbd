/*
 * Loads ApplicationOptions from Data/appsettings.json under the application's base directory. It
 * falls back to default options when the file is missing, holds JSON null, or cannot be read or
 * parsed; only that last case is logged.
 */
using System.IO;
using System.Text.Json;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public static class ApplicationSettingsService
{
    private const string RelativeSettingsPath = "Data/appsettings.json";

    public static string SettingsFilePath => Path.Combine(AppContext.BaseDirectory, RelativeSettingsPath.Replace('/', Path.DirectorySeparatorChar));

    public static ApplicationOptions Load()
    {
        try
        {
            if (!File.Exists(SettingsFilePath))
            {
                return new ApplicationOptions();
            }

            var json = File.ReadAllText(SettingsFilePath);
            return JsonSerializer.Deserialize<ApplicationOptions>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new ApplicationOptions();
        }
        catch (Exception exception)
        {
            AppLogService.WriteError("软件配置读取失败，已使用安全默认值。", exception);
            return new ApplicationOptions();
        }
    }
}
