/*
 * Stores output preferences as indented JSON in the settings folder. Load falls back to defaults
 * when the file is missing, holds null or cannot be read, and Save logs failures instead of
 * throwing.
 */
using System.IO;
using System.Text.Json;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 输出偏好只影响新的导出流程。
/// 本类绝不读取、覆盖或删除用户已有输出文件。
/// </summary>
public static class OutputPreferencesService
{
    private static string PreferencesFilePath =>
        Path.Combine(LocalDataPathService.SettingsDirectoryPath, "output-preferences.json");

    public static OutputPreferences Load()
    {
        try
        {
            return File.Exists(PreferencesFilePath)
                ? JsonSerializer.Deserialize<OutputPreferences>(File.ReadAllText(PreferencesFilePath)) ?? new OutputPreferences()
                : new OutputPreferences();
        }
        catch (Exception exception)
        {
            AppLogService.WriteWarning("输出偏好读取失败，已使用默认设置：" + exception.Message);
            return new OutputPreferences();
        }
    }

    public static void Save(OutputPreferences preferences)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PreferencesFilePath)!);
            // Writing to a side file and then moving it over the target means the existing
            // preferences file is replaced only after the full text has been written.
            string temporaryPath = PreferencesFilePath + ".tmp";
            File.WriteAllText(
                temporaryPath,
                JsonSerializer.Serialize(preferences, new JsonSerializerOptions { WriteIndented = true }),
                new System.Text.UTF8Encoding(false));
            File.Move(temporaryPath, PreferencesFilePath, true);
        }
        catch (Exception exception)
        {
            AppLogService.WriteWarning("输出偏好保存失败：" + exception.Message);
        }
    }
}

public sealed class OutputPreferences
{
    public bool UseDetailedComments { get; set; }

    public string LastCustomDirectory { get; set; } = string.Empty;

    public string CommentAuthor { get; set; } = "示例审核";
}
