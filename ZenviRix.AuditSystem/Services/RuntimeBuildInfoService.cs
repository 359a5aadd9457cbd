/*
 * Builds file hashes, path hashes and a build identity, so the running executable and assembly can
 * be identified without writing full paths to logs. WriteStartupLog gathers hashes, write times
 * and assembly versions into one info log line and returns the build id. HashPath and HashFile are
 * also used by the verification code to fingerprint documents and profiles. Each helper returns
 * NOT_FOUND instead of throwing when the path is blank; the file-content and file-time helpers
 * also return it when the file is missing.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 启动时写出正在执行的主程序和审核引擎版本指纹。
/// </summary>
public static class RuntimeBuildInfoService
{
    public static string WriteStartupLog()
    {
        var entryAssembly = Assembly.GetExecutingAssembly();
        var entryAssemblyPath = entryAssembly.Location;
        // Looks for the executable in the base directory first and falls back to the process path,
        // which becomes an empty string when that path is unknown.
        var exePath = Path.Combine(AppContext.BaseDirectory, "ZenviRix.AuditSystem.exe");
        if (!File.Exists(exePath))
        {
            exePath = Environment.ProcessPath ?? string.Empty;
        }

        var exeHash = HashFile(exePath);
        var entryHash = HashFile(entryAssemblyPath);

        var version = entryAssembly.GetName().Version?.ToString() ?? "未知";
        var informationalVersion = entryAssembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? version;
        // The build id is the module version id in 32-digit form, a dash, then the first 12 hex
        // digits of the assembly hash. A NOT_FOUND hash has only 9 characters, so it is used
        // whole.
        var buildId = $"{entryAssembly.ManifestModule.ModuleVersionId:N}-{(entryHash.Length >= 12 ? entryHash[..12] : entryHash)}";
        AppLogService.WriteInfo(
            $"运行版本身份：ExeFile={Path.GetFileName(exePath)};" +
            $"ExePathHash={HashPath(exePath)};" +
            $"ExeLastWrite={FileTime(exePath)};" +
            $"ExeSha256={exeHash};" +
            $"DllFile={Path.GetFileName(entryAssemblyPath)};" +
            $"DllPathHash={HashPath(entryAssemblyPath)};" +
            $"DllLastWrite={FileTime(entryAssemblyPath)};" +
            $"DllSha256={entryHash};" +
            $"AssemblyVersion={version};" +
            $"InformationalVersion={informationalVersion};" +
            $"BuildId={buildId}");
        return buildId;
    }

    /// <summary>
    /// Hashes the normalised path text, not the file contents. The path is made absolute against
    /// the current folder, stripped of trailing separators and upper-cased, so C:\Docs\ and c:\docs
    /// give the same uppercase hex SHA-256.
    /// </summary>
    public static string HashPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "NOT_FOUND";
        }

        var normalized = Path.GetFullPath(path).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar).ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    /// <summary>
    /// Reads the whole file and returns its SHA-256 as 64 uppercase hex digits.
    /// </summary>
    public static string HashFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return "NOT_FOUND";
        }

        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Returns the local last-write time with milliseconds and the UTC offset.
    /// </summary>
    private static string FileTime(string path)
    {
        return string.IsNullOrWhiteSpace(path) || !File.Exists(path)
            ? "NOT_FOUND"
            : File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm:ss.fff zzz");
    }
}
