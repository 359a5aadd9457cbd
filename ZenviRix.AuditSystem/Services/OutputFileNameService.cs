/*
 * Turns an export request into concrete output locations. It resolves the target folder and builds
 * one file name per export kind, taken from a user-entered name or from a default of the source
 * base name plus a fixed purpose suffix. It then picks a free or temporary path in that folder.
 * NormalizeFileName is the shared rule behind every Build method, so the four outputs differ only
 * in suffix and extension. EnsureWritableDirectory probes the folder with a short-lived sentinel
 * file and rewraps I/O failures with user-facing messages, and the class keeps no instance state,
 * so calls need no particular order.
 */
using System.IO;
using System.Text;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public sealed class OutputFileNameService : IOutputPathService
{
    /// <summary>
    /// Characters replaced with an underscore in file names, together with every control character;
    /// both path separators are included so a typed name cannot turn into a path.
    /// </summary>
    private static readonly char[] WindowsInvalidCharacters = "\\/:*?\"<>|".ToCharArray();
    /// <summary>
    /// Upper bound in UTF-16 code units for base name plus extension, enforced by truncation in
    /// NormalizeFileName.
    /// </summary>
    private const int MaximumFileNameLength = 180;

    public string ResolveOutputDirectory(ExportRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The source folder is computed first even when a custom folder is configured, so an
        // unresolvable SourceFilePath fails here in both modes.
        string sourceDirectory = Path.GetDirectoryName(Path.GetFullPath(request.SourceFilePath)) ?? throw new InvalidOperationException("无法确定原技术方案所在文件夹。");
        string configured = request.UseSourceDirectory ? sourceDirectory : request.OutputDirectory.Trim();
        if (string.IsNullOrWhiteSpace(configured))
        {
            throw new InvalidOperationException("请选择有效的输出文件夹。");
        }

        // A relative custom folder is resolved against the current directory, so callers always
        // receive an absolute path.
        return Path.GetFullPath(configured);
    }

    public string GetDisplayDirectoryName(string directoryPath, bool isSourceDirectory)
    {
        string fullPath = Path.GetFullPath(directoryPath);
        string name = new DirectoryInfo(fullPath).Name;
        // A blank folder name gets a fixed fallback label instead of an empty pair of brackets.
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "所选磁盘";
        }

        return isSourceDirectory
            ? $"原文件所在文件夹（{name}）"
            : $"已选择文件夹（{name}）";
    }

    // 文件名由系统固定后缀生成，并仅净化本次文件名中的非法字符。
    // 它不会改动原稿、设置、项目文件名或其他任何历史结果文件。
    public string BuildCommentFileName(ExportRequest request)
    {
        // A .docm source keeps its macro-enabled format for the commented copy; any other source
        // extension yields .docx.
        string extension = Path.GetExtension(request.SourceFilePath).Equals(".docm", StringComparison.OrdinalIgnoreCase)
            ? ".docm"
            : ".docx";
        return NormalizeFileName(request.CommentFileName, Path.GetFileNameWithoutExtension(request.SourceFilePath), "_审核批注版", extension);
    }

    public string BuildWordSummaryFileName(ExportRequest request)
    {
        return NormalizeFileName(request.WordSummaryFileName, Path.GetFileNameWithoutExtension(request.SourceFilePath), "_问题汇总", ".docx");
    }

    public string BuildExcelSummaryFileName(ExportRequest request)
    {
        return NormalizeFileName(request.ExcelSummaryFileName, Path.GetFileNameWithoutExtension(request.SourceFilePath), "_问题汇总", ".xlsx");
    }

    public string BuildHtmlSummaryFileName(ExportRequest request)
    {
        return NormalizeFileName(request.HtmlSummaryFileName, Path.GetFileNameWithoutExtension(request.SourceFilePath), "_问题汇总浏览版", ".html");
    }

    public string GetAvailablePath(string directoryPath, string fileName, bool overwrite)
    {
        string candidate = Path.Combine(directoryPath, fileName);
        // With overwrite set, the first candidate is returned even when that file already exists.
        if (overwrite || !File.Exists(candidate))
        {
            return candidate;
        }

        string extension = Path.GetExtension(fileName);
        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
        // Numbering starts at 2, so an existing report.docx leads to report_2.docx, then
        // report_3.docx, and so on; the throw below runs only if every index up to int.MaxValue is
        // taken.
        for (int index = 2; index < int.MaxValue; index++)
        {
            candidate = Path.Combine(directoryPath, $"{fileNameWithoutExtension}_{index}{extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new IOException("无法为输出文件生成不重复的文件名。");
    }

    public string GetTemporaryPath(string finalPath)
    {
        string fullPath = Path.GetFullPath(finalPath);
        string directory = Path.GetDirectoryName(fullPath) ?? Environment.CurrentDirectory;
        string name = Path.GetFileNameWithoutExtension(fullPath);
        string extension = Path.GetExtension(fullPath);
        if (string.IsNullOrWhiteSpace(extension))
        {
            throw new InvalidOperationException("临时输出文件必须保留有效扩展名。");
        }

        // The temp file sits in the final folder with the final extension and a random 32-digit
        // hex segment, e.g. C:\out\a.docx becomes C:\out\a.__tmp_<hex>.docx, which keeps parallel
        // exports apart.
        return Path.Combine(directory, $"{name}.__tmp_{Guid.NewGuid():N}{extension}");
    }

    public void EnsureWritableDirectory(string directoryPath)
    {
        try
        {
            // Missing folders are created first, so a brand-new output path can pass the probe.
            Directory.CreateDirectory(directoryPath);
            // The random name combined with FileMode.CreateNew makes the probe fail rather than
            // open a file that already has that name.
            string sentinel = Path.Combine(directoryPath, $".zenvirix-write-test-{Guid.NewGuid():N}.tmp");
            try
            {
                // FileOptions.DeleteOnClose 保证连写入异常之后也会由操作系统清理哨兵文件。
                using (var stream = new FileStream(sentinel, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                    // 只验证创建/写入/自动删除能力；不触碰用户任何可识别文件。
                    stream.WriteByte(0);
                }
            }
            finally
            {
                // Second removal for the case where DeleteOnClose left the file behind; TryDelete
                // swallows its own errors, so it never hides the exception from the write.
                TryDelete(sentinel);
            }
        }
        catch (UnauthorizedAccessException exception)
        {
            // Only these two exception types are rewrapped, keeping the original as the inner
            // exception; any other type propagates unchanged.
            throw new UnauthorizedAccessException("输出文件夹没有写入权限，请选择其他文件夹。", exception);
        }
        catch (IOException exception)
        {
            throw new IOException("无法写入输出文件夹，请检查磁盘空间、目录权限或文件占用状态。", exception);
        }
    }

    public static string NormalizeFileName(
        string? requestedFileName,
        string sourceBaseName,
        string purposeSuffix,
        string requiredExtension)
    {
        string fallback = sourceBaseName + purposeSuffix + requiredExtension;
        // The default name already carries the required extension, which the steps below strip and
        // then append again.
        string raw = string.IsNullOrWhiteSpace(requestedFileName) ? fallback : requestedFileName.Trim();
        var sanitized = new StringBuilder(raw.Length);
        foreach (char character in raw)
        {
            // 控制字符和 Windows 路径分隔符都不能被用户输入为路径片段进而逃出输出文件夹。
            sanitized.Append(WindowsInvalidCharacters.Contains(character) || char.IsControl(character) ? '_' : character);
        }

        // Trailing dots and spaces are removed because Windows does not keep them; GetFileName
        // then keeps only the last segment if any separator is left.
        string withoutPath = Path.GetFileName(sanitized.ToString().Trim().TrimEnd('.', ' '));
        // Whatever extension the user typed is dropped in favour of the required one, so
        // report.txt and report.v2 both become report.docx for a Word summary.
        string baseName = Path.GetFileNameWithoutExtension(withoutPath).Trim().TrimEnd('.', ' ');
        if (string.IsNullOrWhiteSpace(baseName))
        {
            // A name that reduces to nothing, such as "..." or spaces only, falls back to the
            // source base name plus the purpose suffix.
            baseName = sourceBaseName + purposeSuffix;
        }

        // UTF-16 长度上限使局域网 SMB、NAS 和 Windows 路径都拥有余量。
        if (baseName.Length + requiredExtension.Length > MaximumFileNameLength)
        {
            string suffix = baseName.EndsWith(purposeSuffix, StringComparison.Ordinal)
                ? purposeSuffix
                : purposeSuffix;
            // Example: a 200-character base ending in a 5-character suffix with .xlsx gives 180 −
            // 5 − 5 = 170, so the base without its suffix is cut to 170 characters and the suffix
            // goes back on, exactly 180 with the extension; Max(1, …) keeps one character when
            // suffix and extension alone exceed the limit.
            int maximumBaseLength = Math.Max(1, MaximumFileNameLength - suffix.Length - requiredExtension.Length);
            string keptBase = baseName.EndsWith(purposeSuffix, StringComparison.Ordinal)
                ? baseName[..^purposeSuffix.Length]
                : baseName;
            // The purpose suffix is appended after truncation whether or not the base ended with
            // it.
            baseName = keptBase[..Math.Min(keptBase.Length, maximumBaseLength)].TrimEnd('.', ' ') + suffix;
        }

        return baseName + requiredExtension;
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // 清理是尽力而为；哨兵文件位于用户自己所选的输出目录中。
        }
    }

}
