/*
 * Writes timestamped, level-tagged lines to one UTF-8 log file per local calendar day. The user
 * name, machine name and Windows-style paths are masked in every message and exception text before
 * it is written. All writes share one lock, and the first write in the process also prunes old log
 * files. SanitizeForDisplay gives other code the same masking.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenviRix.AuditSystem.Services;

public static class AppLogService
{
    private static readonly object SyncRoot = new();
    private static readonly Regex WindowsPathRegex = new(@"(?i)(?:[A-Z]:\\|\\\\|file:///)[^\r\n;，。]+", RegexOptions.Compiled);
    /// <summary>
    /// This is set only after a cleanup pass finishes without throwing, so a failed pass runs again
    /// on the next write; it is only read and written under SyncRoot.
    /// </summary>
    private static bool _retentionApplied;

    public static string LogDirectoryPath { get; } = LocalDataPathService.LogDirectoryPath;
    /// <summary>
    /// The path is worked out from the local date on each access, so writes after midnight go to a
    /// new file.
    /// </summary>
    public static string CurrentLogFilePath => Path.Combine(LogDirectoryPath, $"app_{DateTime.Now:yyyyMMdd}.log");

    public static void WriteInfo(string message) => Write("INFO", message, null);
    public static void WriteDebug(string message, Exception? exception = null) => Write("DEBUG", message, exception);
    public static void WriteWarning(string message, Exception? exception = null) => Write("WARN", message, exception);
    public static void WriteError(string message, Exception? exception = null) => Write("ERROR", message, exception);

    public static string SanitizeForDisplay(string? value) => Sanitize(value);

    private static void Write(string level, string message, Exception? exception)
    {
        try
        {
            lock (SyncRoot)
            {
                Directory.CreateDirectory(LogDirectoryPath);
                if (!_retentionApplied)
                {
                    CleanupOldLogs();
                    _retentionApplied = true;
                }

                var builder = new StringBuilder();
                builder.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                builder.Append(" [");
                builder.Append(level);
                builder.Append("] ");
                builder.AppendLine(Sanitize(message));
                if (exception is not null)
                {
                    builder.AppendLine(Sanitize(exception.ToString()));
                }

                File.AppendAllText(CurrentLogFilePath, builder.ToString(), new UTF8Encoding(false));
            }
        }
        catch
        {
            // 日志写入失败不能中断用户审核流程。
        }
    }

    private static void CleanupOldLogs()
    {
        var files = Directory.GetFiles(LogDirectoryPath, "app_*.log")
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .ToArray();
        // Only the 30 newest files by last write time are kept, and any file last written more
        // than 30 days ago is deleted too.
        var retentionBoundary = DateTime.UtcNow.AddDays(-30);
        foreach (var file in files.Skip(30)) TryDeleteLog(file);
        foreach (var file in files.Where(file => File.GetLastWriteTimeUtc(file) < retentionBoundary)) TryDeleteLog(file);
    }

    private static void TryDeleteLog(string filePath)
    {
        try { File.Delete(filePath); }
        catch { }
    }

    private static string Sanitize(string? value)
    {
        var sanitized = value ?? string.Empty;
        var userName = Environment.UserName;
        if (!string.IsNullOrWhiteSpace(userName))
        {
            // User and machine names are replaced before the path pattern runs, so they are masked
            // outside paths as well. Blank names are skipped so that they never match.
            sanitized = sanitized.Replace(userName, "[USER]", StringComparison.OrdinalIgnoreCase);
        }

        var computerName = Environment.MachineName;
        if (!string.IsNullOrWhiteSpace(computerName))
        {
            sanitized = sanitized.Replace(computerName, "[COMPUTER]", StringComparison.OrdinalIgnoreCase);
        }

        return WindowsPathRegex.Replace(sanitized, "[PATH]");
    }
}
