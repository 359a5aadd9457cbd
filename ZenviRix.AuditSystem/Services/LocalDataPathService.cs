/*
 * Builds all per-user storage paths from one root folder under local application data.
 * EnsureDirectories creates the main folders, then copies history files, the current rule file and
 * output preferences forward from the legacy root. A copy never overwrites a file that is already
 * there and leaves the source in place, so calling EnsureDirectories again does no harm. A failure
 * while copying one file is logged as a warning and not thrown.
 */
namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// Resolves the per-user local folders and copies data from the older layout under
/// ZenviRix\AuditSystem once.
/// </summary>
public static class LocalDataPathService
{
    /// <summary>
    /// Evaluated once when the type is initialized; the folder properties below are recomputed from
    /// it on each access.
    /// </summary>
    public static string RootDirectoryPath { get; } = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "Contoso技术方案审核系统");

    private static string LegacyRootDirectoryPath => System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "ZenviRix",
        "AuditSystem");

    public static string LogDirectoryPath => System.IO.Path.Combine(RootDirectoryPath, "Logs");

    public static string RuleProfileDirectoryPath => System.IO.Path.Combine(RootDirectoryPath, "RuleProfiles");

    public static string HistoryDirectoryPath => System.IO.Path.Combine(RootDirectoryPath, "History");

    public static string SettingsDirectoryPath => System.IO.Path.Combine(RootDirectoryPath, "Settings");

    public static string DiagnosticsDirectoryPath => System.IO.Path.Combine(RootDirectoryPath, "Diagnostics");

    public static void EnsureDirectories()
    {
        System.IO.Directory.CreateDirectory(RootDirectoryPath);
        System.IO.Directory.CreateDirectory(LogDirectoryPath);
        System.IO.Directory.CreateDirectory(RuleProfileDirectoryPath);
        System.IO.Directory.CreateDirectory(HistoryDirectoryPath);
        System.IO.Directory.CreateDirectory(SettingsDirectoryPath);
        // Runs after the target folders exist, though each file copy also creates its own target
        // folder and so does not rely on this order.
        MigrateLegacyData();
    }

    private static void MigrateLegacyData()
    {
        TryMigrateDirectory(System.IO.Path.Combine(LegacyRootDirectoryPath, "History"), HistoryDirectoryPath, "*.json");
        TryMigrateFile(System.IO.Path.Combine(LegacyRootDirectoryPath, "Rules", "CurrentRule.json"), System.IO.Path.Combine(RuleProfileDirectoryPath, "CurrentRule.json"));
        TryMigrateFile(System.IO.Path.Combine(LegacyRootDirectoryPath, "output-preferences.json"), System.IO.Path.Combine(SettingsDirectoryPath, "output-preferences.json"));
    }

    private static void TryMigrateDirectory(string sourceDirectory, string targetDirectory, string searchPattern)
    {
        if (!System.IO.Directory.Exists(sourceDirectory))
        {
            return;
        }

        // Only top-level files that match the pattern are copied; subfolders of the legacy history
        // folder are ignored.
        foreach (string sourceFile in System.IO.Directory.EnumerateFiles(sourceDirectory, searchPattern, System.IO.SearchOption.TopDirectoryOnly))
        {
            TryMigrateFile(sourceFile, System.IO.Path.Combine(targetDirectory, System.IO.Path.GetFileName(sourceFile)));
        }
    }

    private static void TryMigrateFile(string sourceFile, string targetFile)
    {
        try
        {
            // An existing target always wins, so data already written in the new layout is never
            // replaced by legacy content.
            if (!System.IO.File.Exists(sourceFile) || System.IO.File.Exists(targetFile))
            {
                return;
            }

            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(targetFile)!);
            // With overwrite set to false, a target created between the check above and this copy
            // raises IOException, which the handler below logs instead of replacing the file.
            System.IO.File.Copy(sourceFile, targetFile, overwrite: false);
        }
        catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException)
        {
            AppLogService.WriteWarning("旧版本本地数据迁移未完成，原数据仍保留，可继续使用默认设置。", exception);
        }
    }
}
