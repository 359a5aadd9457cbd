/*
 * Runs a command-line check that audits one Word document against every rule profile in a folder
 * several times and writes a plain-text summary. The action name and the --name value pairs are
 * parsed first. Profiles are then taken in case-insensitive name order. Each one is passed to
 * RuntimeDocumentAuditVerificationService.Run with the same document, repeat count and diagnostics
 * folder, and its per-run counts, hashes and stability flag are appended to one list of lines.
 * Exit codes are 2 for an unknown action, 1 for any exception and 0 after the summary is written.
 */
using ZenviRix.AuditSystem.Services;

// Only the first argument selects the action, and it must match exactly, because this constant
// pattern compares case-sensitively.
if (args.Length == 0 || args[0] is not ("verify-document" or "verify-all"))
{
    Console.Error.WriteLine("""
未知验证动作。支持：
verify-document --document "Word全路径" --profile-directory "规则目录" --diagnostics-directory "诊断目录" [--repeat 3] [--output "结果文件"]
verify-all --document "Word全路径" --profile-directory "规则目录" --diagnostics-directory "诊断目录" [--repeat 2] [--output "结果文件"]
""");
    return 2;
}

try
{
    var values = ParseArguments(args.Skip(1));
    var documentPath = Required(values, "document");
    var profileDirectory = Required(values, "profile-directory");
    var diagnosticsDirectory = Required(values, "diagnostics-directory");
    // verify-all defaults to 2 runs and verify-document to 3; an explicit --repeat overrides
    // either default.
    var repeat = Repeat(values, args[0] == "verify-all" ? 2 : 3);

    // Only files directly in the folder whose names end in .auditprofile.json count. The ordinal
    // ignore-case sort keeps the profile order, and so the summary order, the same from one call
    // to the next.
    var profiles = Directory.EnumerateFiles(
            profileDirectory,
            "*.auditprofile.json",
            SearchOption.TopDirectoryOnly)
        .Order(StringComparer.OrdinalIgnoreCase)
        .ToArray();
    if (profiles.Length == 0)
    {
        throw new InvalidOperationException("规则目录中未发现内置规则文件。");
    }

    var output = values.TryGetValue("output", out var customOutput)
        ? customOutput
        : Path.Combine(
            AppContext.BaseDirectory,
            "Diagnostics",
            $"SuperscriptRuntimeVerification_{DateTime.Now:yyyyMMdd_HHmmssfff}.txt");
    // The full path always has a folder, so a bare file name such as "result.txt" is written to
    // the working folder.
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);

    // The header names the document by file name and path hash only, so the full path is not
    // written into the summary.
    var lines = new List<string>
    {
        "v13 上标字体独立验证动作结果",
        $"Action={args[0]}",
        $"SourceFile={Path.GetFileName(documentPath)}",
        $"SourcePathHash={RuntimeBuildInfoService.HashPath(documentPath)}",
        string.Empty
    };
    foreach (var profile in profiles)
    {
        Console.WriteLine($"验证规则：{Path.GetFileName(profile)}");
        var result = RuntimeDocumentAuditVerificationService.Run(
            documentPath,
            profile,
            repeat,
            diagnosticsDirectory);
        lines.AddRange(new[]
        {
            $"Profile={Path.GetFileName(profile)}",
            $"ProfilePathHash={RuntimeBuildInfoService.HashPath(profile)}",
            $"RepeatCount={repeat}",
            "SuperscriptCalibriCounts=" + string.Join(",", result.SuperscriptCalibriCounts),
            "TotalIssueCounts=" + string.Join(",", result.TotalIssueCounts),
            "IssueSetHashes=" + string.Join(",", result.IssueSetHashes),
            $"Stable={result.IsStable}",
            $"DiagnosticsFile={Path.GetFileName(result.ReportFilePath)}",
            string.Empty
        });
    }

    // The summary is written as UTF-8 without a byte order mark. It is written once, after every
    // profile has run, so an exception in any profile leaves no summary file.
    File.WriteAllLines(output, lines, new System.Text.UTF8Encoding(false));
    Console.WriteLine($"验证完成：{output}");
    return 0;
}
catch (Exception exception)
{
    Console.Error.WriteLine(exception);
    return 1;
}
finally
{
    // Runs after both the success return and the failure return, but not for the unknown-action
    // return above, which sits outside the try.
    HostLogService.Close();
}

// Turns each --name token into a key and the token after it into that key's value, with keys
// matched case-insensitively. A key with no following value keeps "true", and a repeated key keeps
// its last value. For example, --document a.docx --dry gives document=a.docx and dry=true. A value
// with no key before it, such as a second value after one key, throws.
static Dictionary<string, string> ParseArguments(IEnumerable<string> arguments)
{
    var parsed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    string? key = null;
    foreach (var argument in arguments)
    {
        if (argument.StartsWith("--", StringComparison.Ordinal))
        {
            key = argument[2..];
            parsed[key] = "true";
            continue;
        }

        if (key is null)
        {
            throw new ArgumentException($"参数 {argument} 缺少选项名。");
        }

        parsed[key] = argument;
        key = null;
    }

    return parsed;
}

// A value that is missing or only whitespace throws an exception that names the option with its
// leading dashes.
static string Required(IReadOnlyDictionary<string, string> values, string key)
{
    if (!values.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
    {
        throw new ArgumentException($"缺少参数 --{key}。");
    }

    return value;
}

// Parses --repeat with invariant culture and clamps it to 1..5, so 9 becomes 5 and 0 or -3 become
// 1. Text that is not an integer throws, and that includes the "true" left by a bare --repeat.
static int Repeat(IReadOnlyDictionary<string, string> values, int defaultValue)
{
    if (!values.TryGetValue("repeat", out var value))
    {
        return defaultValue;
    }

    return int.TryParse(
        value,
        System.Globalization.NumberStyles.Integer,
        System.Globalization.CultureInfo.InvariantCulture,
        out var repeat)
        ? Math.Clamp(repeat, 1, 5)
        : throw new ArgumentException("--repeat 必须是整数。");
}
