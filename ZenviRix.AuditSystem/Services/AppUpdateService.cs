/*
 * Checks a JSON update manifest, read over HTTP(S) or from a local file, against the running
 * assembly's version. The outcome comes back as an UpdateCheckResult instead of an exception.
 * OpenDownloadLocation passes a download location to the operating system shell. The check is
 * skipped when it is disabled or has no location, and read, network and parse failures are logged
 * and returned as failed results.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace ZenviRix.AuditSystem.Services;

public static class AppUpdateService
{
    /// <summary>
    /// One client serves all checks; a request that takes longer than 12 seconds fails and is
    /// returned as a failed result.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(12) };

    public static async Task<UpdateCheckResult> CheckAsync(Models.ApplicationOptions options, CancellationToken cancellationToken = default)
    {
        if (!options.EnableUpdateCheck || string.IsNullOrWhiteSpace(options.UpdateManifestLocation))
        {
            return UpdateCheckResult.NoUpdate("更新检查未启用。");
        }

        try
        {
            var json = await ReadManifestAsync(options.UpdateManifestLocation.Trim(), cancellationToken);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Version.TryParse needs at least major.minor, so "1.2" parses but "1" gives a failed
            // result.
            if (manifest is null || !Version.TryParse(manifest.Version, out var latestVersion))
            {
                return UpdateCheckResult.Failed("更新清单版本号无效。");
            }

            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
            return latestVersion > currentVersion
                ? UpdateCheckResult.Available(latestVersion, manifest.DownloadLocation, manifest.ReleaseNotes)
                : UpdateCheckResult.NoUpdate($"当前已是最新版本{currentVersion}。");
        }
        catch (Exception exception)
        {
            // Cancellation also lands here and comes back as a failed result with its message.
            AppLogService.WriteError("检查软件更新失败。", exception);
            return UpdateCheckResult.Failed(exception.Message);
        }
    }

    public static void OpenDownloadLocation(string location)
    {
        if (string.IsNullOrWhiteSpace(location))
        {
            return;
        }

        var target = location.Trim();
        // Absolute URIs must be http, https or file, and any other scheme is logged and ignored.
        // Text that is not a URI but names an existing file is made absolute. Other text goes to
        // the shell unchanged, and exceptions from starting the process reach the caller.
        if (Uri.TryCreate(target, UriKind.Absolute, out var uri))
        {
            if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                !uri.IsFile)
            {
                AppLogService.WriteWarning("更新下载地址格式不受支持。");
                return;
            }
        }
        else if (File.Exists(target))
        {
            target = Path.GetFullPath(target);
        }

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
    }

    private static async Task<string> ReadManifestAsync(string location, CancellationToken cancellationToken)
    {
        if (Uri.TryCreate(location, UriKind.Absolute, out var uri) &&
            (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
        {
            return await HttpClient.GetStringAsync(uri, cancellationToken);
        }

        // A relative manifest path is resolved against the application's base directory, not the
        // working directory.
        var path = Path.IsPathRooted(location) ? location : Path.Combine(AppContext.BaseDirectory, location);
        return await File.ReadAllTextAsync(path, cancellationToken);
    }
}

public sealed class UpdateManifest
{
    public string Version { get; set; } = string.Empty;
    public string DownloadLocation { get; set; } = string.Empty;
    public string ReleaseNotes { get; set; } = string.Empty;
}

public sealed class UpdateCheckResult
{
    public bool IsSuccess { get; private init; }
    public bool HasUpdate { get; private init; }
    public Version? Version { get; private init; }
    public string DownloadLocation { get; private init; } = string.Empty;
    public string Message { get; private init; } = string.Empty;

    /// <summary>
    /// Release notes travel in Message, the same field that holds the explanation for the other two
    /// outcomes.
    /// </summary>
    public static UpdateCheckResult Available(Version version, string location, string notes) => new()
    {
        IsSuccess = true,
        HasUpdate = true,
        Version = version,
        DownloadLocation = location ?? string.Empty,
        Message = notes ?? string.Empty
    };

    public static UpdateCheckResult NoUpdate(string message) => new() { IsSuccess = true, Message = message };
    public static UpdateCheckResult Failed(string message) => new() { IsSuccess = false, Message = message };
}
