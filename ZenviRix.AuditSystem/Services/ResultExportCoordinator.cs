/*
 * Turns a completed audit result into up to four output files, one for each selected kind, always
 * in the order Word comment version, Word summary, Excel summary, HTML summary. ExportAsync
 * validates the request, prepares the output directory and builds one work item per selected kind,
 * then runs the items one after another while reporting progress. ExportOneAsync has each exporter
 * write to a temporary path, checks the result and moves it to the final name. A failure inside
 * that step becomes a failed file result and later files still run. Cancellation stops the loop
 * but keeps files already committed, and the export is always recorded in the audit history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// Exports selected result files in stable order by selected output only.
/// Every file is produced through a temporary path and atomically committed.
/// No direct export path mutates the original document or the current result.
/// </summary>
public sealed class ResultExportCoordinator : IResultExportService
{
    /// <summary>
    /// Exporters and the path service supplied by the constructors. ExportWorkItem delegates are
    /// bound to these instances when the work items are built.
    /// </summary>
    private readonly ICommentExportService _commentExportService;
    private readonly IWordSummaryExportService _wordSummaryExportService;
    private readonly IExcelSummaryExportService _excelSummaryExportService;
    private readonly IHtmlSummaryExportService _htmlSummaryExportService;
    private readonly IOutputPathService _outputPathService;

    /// <summary>
    /// Wires the built-in implementations of every collaborator.
    /// </summary>
    public ResultExportCoordinator()
        : this(new CommentExportServiceAdapter(), new WordSummaryExportService(),
            new ExcelSummaryExportService(), new HtmlSummaryExportService(), new OutputFileNameService())
    {
    }

    /// <summary>
    /// Fills in the default HTML exporter so that callers supplying only the other three exporters
    /// still get a complete set.
    /// </summary>
    public ResultExportCoordinator(
        ICommentExportService commentExportService,
        IWordSummaryExportService wordSummaryExportService,
        IExcelSummaryExportService excelSummaryExportService,
        IOutputPathService outputPathService)
        : this(commentExportService, wordSummaryExportService, excelSummaryExportService,
            new HtmlSummaryExportService(), outputPathService)
    {
    }

    public ResultExportCoordinator(
        ICommentExportService commentExportService,
        IWordSummaryExportService wordSummaryExportService,
        IExcelSummaryExportService excelSummaryExportService,
        IHtmlSummaryExportService htmlSummaryExportService,
        IOutputPathService outputPathService)
    {
        _commentExportService = commentExportService;
        _wordSummaryExportService = wordSummaryExportService;
        _excelSummaryExportService = excelSummaryExportService;
        _htmlSummaryExportService = htmlSummaryExportService;
        _outputPathService = outputPathService;
    }

    public async Task<ExportResult> ExportAsync(
        ExportRequest request,
        IProgress<ExportProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before any directory is touched, so a rejected request creates nothing
        // on disk.
        System.ArgumentNullException.ThrowIfNull(request);
        ValidateRequest(request);

        // The directory is resolved once and shared by every file in this export.
        string outputDirectory = _outputPathService.ResolveOutputDirectory(request);
        _outputPathService.EnsureWritableDirectory(outputDirectory);

        ExportResult result = new();
        // The list can be empty only if no Create flag is set. The loop then never runs, so none
        // of the divisions by workItems.Count can see zero.
        List<ExportWorkItem> workItems = BuildWorkItems(request);
        // A small fixed percentage signals that work has started before the first file begins.
        progress?.Report(new ExportProgressInfo
        {
            TotalFiles = workItems.Count,
            CompletedFiles = 0,
            Percentage = 3,
            CurrentOperation = "正在验证输出设置",
        });

        try
        {
            for (int index = 0; index < workItems.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ExportWorkItem workItem = workItems[index];
                // Reported before each file starts. With 4 items, index 0 gives 0, which is raised
                // to 5; index 2 gives 200 / 4 = 50.
                progress?.Report(new ExportProgressInfo
                {
                    TotalFiles = workItems.Count,
                    CompletedFiles = index,
                    Percentage = System.Math.Max(5, index * 100 / workItems.Count),
                    CurrentFileKind = workItem.Kind,
                    CurrentOperation = "正在生成" + workItem.DisplayName,
                });

                // Each file is awaited before the next one starts. Failures inside
                // ExportOneAsync's try come back as a result with Succeeded false, so only
                // cancellation or an exception thrown before that try ends the loop.
                ExportFileResult fileResult = await ExportOneAsync(
                    request, outputDirectory, workItem, cancellationToken).ConfigureAwait(false);
                result.Files.Add(fileResult);
                // Reported after each file, successful or not. With 4 items, the values after each
                // file are 25, 50, 75 and 100.
                progress?.Report(new ExportProgressInfo
                {
                    TotalFiles = workItems.Count,
                    CompletedFiles = index + 1,
                    Percentage = (index + 1) * 100 / workItems.Count,
                    CurrentFileKind = workItem.Kind,
                    CurrentOperation = fileResult.Succeeded ? workItem.DisplayName + "已生成" : workItem.DisplayName + "生成失败",
                });
            }
        }
        catch (OperationCanceledException)
        {
            // Results for files committed earlier stay in result.Files. The file that was
            // cancelled is not added, because ExportOneAsync rethrows instead of returning.
            result.WasCancelled = true;
            AppLogService.WriteInfo("结果导出已由用户取消；已完成文件保留，临时文件已清理。");
        }
        finally
        {
            // Runs on success, cancellation or an escaping exception, so every attempt is
            // timestamped and recorded in the history.
            result.CompletedAt = System.DateTimeOffset.Now;
            AuditHistoryService.RecordExport(request.AuditResult, result, request.UseSourceDirectory);
        }

        return result;
    }

    /// <summary>
    /// Produces one file. It picks a final path, rejects any path that resolves to the source
    /// document, and has the exporter write to a temporary path. It then validates the output and
    /// moves it into place, and removes the temporary file in every case.
    /// </summary>
    private async Task<ExportFileResult> ExportOneAsync(
        ExportRequest request,
        string outputDirectory,
        ExportWorkItem workItem,
        CancellationToken cancellationToken)
    {
        string fileName = workItem.BuildFileName(request);
        // When overwriting is not allowed, the path service may return a name other than fileName.
        // The recorded FileName is therefore taken from the final path.
        string finalPath = _outputPathService.GetAvailablePath(
            outputDirectory, fileName, request.OverwriteExistingFiles);
        // Compares fully resolved paths without regard to case, so a relative or differently cased
        // form of the source path is still caught. This check is outside the try, so the exception
        // ends the whole export rather than just this file.
        if (string.Equals(Path.GetFullPath(request.SourceFilePath), Path.GetFullPath(finalPath),
            System.StringComparison.OrdinalIgnoreCase))
        {
            throw new System.InvalidOperationException("输出文件不能覆盖原始Word文件。");
        }

        string temporaryPath = _outputPathService.GetTemporaryPath(finalPath);
        // Removes a temporary file left over from an earlier run, so a stale file cannot pass the
        // existence and length check below.
        TryDelete(temporaryPath);
        // Issue counts start from the whole audit result. The comment-version branch replaces them
        // with the exporter's own statistics.
        ExportFileResult fileResult = new()
        {
            Kind = workItem.Kind,
            DisplayName = workItem.DisplayName,
            FileName = Path.GetFileName(finalPath),
            FullPath = finalPath,
            ExportedIssueCount = request.AuditResult.Issues.Count,
            UnlocatedIssueCount = ExportPresentation.UnlocatedCount(request.AuditResult),
        };

        try
        {
            // Exporters write only to the temporary path. The final name is touched only by the
            // moves below.
            await workItem.ExportAsync(request, temporaryPath, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            // The comment exporter reports its statistics through the audit result rather than
            // returning them, so they are read after the call.
            if (workItem.Kind == ExportFileKind.CommentWord)
            {
                CommentExportStatistics? commentStatistics =
                    request.AuditResult.LastCommentExportStatistics;
                if (commentStatistics is not null)
                {
                    fileResult.CommentBubbleCount = commentStatistics.CommentBubbleCount;
                    fileResult.MergedIssueCount = commentStatistics.MergedIssueCount;
                    fileResult.UnlocatedAppendixCount = commentStatistics.UnlocatedAppendixCount;
                    fileResult.FailedIssueCount = commentStatistics.FailedIssueCount;
                    fileResult.SanitizedCharacterCount = commentStatistics.SanitizedCharacterCount;
                    fileResult.IsComplete = commentStatistics.IsComplete;
                    // Counts issues that received their own comment plus those merged into one.
                    // Unlocated issues placed in the appendix are reported on their own.
                    fileResult.ExportedIssueCount = commentStatistics.CommentedIssueCount +
                        commentStatistics.MergedIssueCount;
                    fileResult.UnlocatedIssueCount = commentStatistics.UnlocatedAppendixCount;
                    // Counts are copied into the result first, so a failed incomplete export still
                    // shows how far it got.
                    if (!commentStatistics.IsComplete)
                    {
                        throw new InvalidDataException(
                            $"Word批注版输出不完整：问题{commentStatistics.TotalIssueCount}，" +
                            $"已核对{commentStatistics.AccountedIssueCount}，失败{commentStatistics.FailedIssueCount}。");
                    }
                }
            }

            // A missing or zero-byte temporary file counts as a failed export, even if the
            // exporter returned normally.
            if (!File.Exists(temporaryPath) || new FileInfo(temporaryPath).Length == 0)
            {
                throw new InvalidDataException("导出服务没有生成有效的临时文件。");
            }

            // A stale writer may release a previously displayed path after validation
            // started. Re-check only in the overwrite-by-default mode and fall back
            // to a safe numbered path instead of replacing another occupied name.
            if (request.OverwriteExistingFiles && File.Exists(finalPath) && IsFileOccupied(finalPath))
            {
                finalPath = _outputPathService.GetAvailablePath(
                    outputDirectory, Path.GetFileName(finalPath), false);
                fileResult.FileName = Path.GetFileName(finalPath);
                fileResult.FullPath = finalPath;
            }

            try
            {
                // The overwrite flag follows the request. Without it, an existing target makes the
                // move throw an IOException.
                File.Move(temporaryPath, finalPath, request.OverwriteExistingFiles);
            }
            catch (IOException) when (File.Exists(finalPath))
            {
                // Handles a target that exists when the move runs, including one created after the
                // path was chosen. A new name is requested without overwriting. If this second
                // move fails, the outer catch reports the file as failed.
                finalPath = _outputPathService.GetAvailablePath(outputDirectory, Path.GetFileName(finalPath), false);
                File.Move(temporaryPath, finalPath, false);
                fileResult.FileName = Path.GetFileName(finalPath);
                fileResult.FullPath = finalPath;
            }

            // Confirms that the committed file is present and not empty before the file is marked
            // as succeeded.
            if (!File.Exists(finalPath) || new FileInfo(finalPath).Length == 0)
            {
                throw new IOException("导出文件未能提交到最终路径。");
            }

            fileResult.Succeeded = true;
            // If the exporter recorded no statistics, the count falls back to issues flagged as
            // comment-exported.
            if (workItem.Kind == ExportFileKind.CommentWord)
            {
                CommentExportStatistics? statistics = request.AuditResult.LastCommentExportStatistics;
                fileResult.ExportedIssueCount = statistics is null
                    ? request.AuditResult.Issues.Count(issue => issue.WasCommentExported)
                    : fileResult.ExportedIssueCount;
            }

            AppLogService.WriteInfo(workItem.Kind == ExportFileKind.CommentWord
                ? $"{workItem.DisplayName}生成成功：问题{request.AuditResult.Issues.Count}，" +
                  $"批注{fileResult.CommentBubbleCount}，合并{fileResult.MergedIssueCount}，" +
                  $"未定位附录{fileResult.UnlocatedAppendixCount}，失败{fileResult.FailedIssueCount}。"
                : workItem.DisplayName + "生成成功；仅记录文件类型和状态。");
        }
        catch (OperationCanceledException)
        {
            // The result is marked as cancelled, but rethrowing means ExportAsync never receives
            // it. The loop there then stops.
            fileResult.WasCancelled = true;
            fileResult.ErrorMessage = "用户已取消生成。";
            throw;
        }
        catch (System.Exception exception)
        {
            // Both the short message and the full details are passed through the XML sanitizer, so
            // the text can later be written into exported or displayed content.
            fileResult.ErrorMessage = XmlTextSanitizer.Sanitize(FriendlyMessage(exception, workItem.Kind));
            fileResult.ErrorDetails = XmlTextSanitizer.Sanitize(AppLogService.SanitizeForDisplay(exception.ToString()));
            fileResult.CompletedAt = System.DateTimeOffset.Now;
            AppLogService.WriteError(workItem.DisplayName + "生成失败。", exception);
            return fileResult;
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only removes
            // leftovers from a failed or cancelled export.
            TryDelete(temporaryPath);
        }

        fileResult.CompletedAt = System.DateTimeOffset.Now;
        return fileResult;
    }

    /// <summary>
    /// The order of the checks fixes the order in which files are produced and reported. Each item
    /// binds a service's file-name builder and export method as delegates.
    /// </summary>
    private List<ExportWorkItem> BuildWorkItems(ExportRequest request)
    {
        List<ExportWorkItem> workItems = new();
        if (request.CreateCommentDocument)
        {
            workItems.Add(new ExportWorkItem(ExportFileKind.CommentWord, "Word审核批注版",
                _outputPathService.BuildCommentFileName, _commentExportService.ExportAsync));
        }
        if (request.CreateWordSummary)
        {
            workItems.Add(new ExportWorkItem(ExportFileKind.WordSummary, "Word问题汇总",
                _outputPathService.BuildWordSummaryFileName, _wordSummaryExportService.ExportAsync));
        }
        if (request.CreateExcelSummary)
        {
            workItems.Add(new ExportWorkItem(ExportFileKind.ExcelSummary, "Excel问题汇总",
                _outputPathService.BuildExcelSummaryFileName, _excelSummaryExportService.ExportAsync));
        }
        if (request.CreateHtmlSummary)
        {
            workItems.Add(new ExportWorkItem(ExportFileKind.HtmlSummary, "离线HTML问题汇总",
                _outputPathService.BuildHtmlSummaryFileName, _htmlSummaryExportService.ExportAsync));
        }
        return workItems;
    }

    /// <summary>
    /// Called before anything is written. Its exceptions propagate to the caller and are not turned
    /// into file results.
    /// </summary>
    private static void ValidateRequest(ExportRequest request)
    {
        if (request.SelectedOutputCount == 0)
        {
            throw new System.InvalidOperationException("请至少选择一种输出内容。");
        }
        if (request.AuditResult is null || !request.AuditResult.IsCompleted)
        {
            throw new System.InvalidOperationException("请先完成技术方案审核，再生成结果。");
        }
        if (string.IsNullOrWhiteSpace(request.SourceFilePath) || !File.Exists(request.SourceFilePath))
        {
            throw new FileNotFoundException("没有找到原始Word文件，请重新导入后再试。");
        }
    }

    /// <summary>
    /// Maps an exception to a message the user can act on, naming the affected output kind. The
    /// kind switch treats every value other than the first three as the HTML summary.
    /// </summary>
    private static string FriendlyMessage(System.Exception exception, ExportFileKind kind)
    {
        string typeName = kind switch
        {
            ExportFileKind.CommentWord => "Word批注版",
            ExportFileKind.WordSummary => "Word汇总",
            ExportFileKind.ExcelSummary => "Excel汇总",
            _ => "HTML汇总",
        };
        // Arms are tested top to bottom. FileNotFoundException and PathTooLongException derive
        // from IOException, so they must come before the IOException arms. The filtered
        // IOException arm must precede the plain one.
        string message = exception switch
        {
            UnauthorizedAccessException => "输出文件夹没有写入权限，请选择其他文件夹。",
            PathTooLongException => "输出路径过长，请缩短文件名或选择更靠近磁盘根目录的文件夹。",
            FileNotFoundException => "没有找到原始Word文件，请重新导入后再试。",
            InvalidDataException => "无法读取或生成" + typeName + "，请确认文件未损坏后重试。",
            DocumentFormat.OpenXml.Packaging.OpenXmlPackageException => typeName + "的Open XML结构异常，请关闭占用文件的程序并重试。",
            IOException when IsDiskFull(exception.HResult) => "磁盘空间不足，请清理空间后重试。",
            IOException => "无法写入" + typeName + "，请关闭同名Word或Excel文件后重试。",
            System.InvalidOperationException => exception.Message,
            _ => "生成" + typeName + "失败，请重试；如仍失败可复制错误详情交给技术支持。",
        };
        return message;
    }

    private static bool IsDiskFull(int hresult)
    {
        // Keeps only the low 16 bits of the HRESULT. For example, 0x80070070 becomes 0x0070 and
        // matches.
        int code = hresult & 0xffff;
        return code == 0x27 || code == 0x70;
    }

    /// <summary>
    /// Tries to open the file for exclusive read and write access. Any I/O or access failure counts
    /// as occupied, so a file that merely cannot be opened is treated the same as one that is
    /// locked.
    /// </summary>
    private static bool IsFileOccupied(string filePath)
    {
        try
        {
            using FileStream stream = new(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// Swallows every exception, so cleanup in finally blocks cannot replace the exception or
    /// result already in flight.
    /// </summary>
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
            // Temporary cleanup cannot alter the outcome of a committed or failed export.
        }
    }

    /// <summary>
    /// One selected output. The file-name builder and exporter delegates let ExportOneAsync handle
    /// every kind the same way.
    /// </summary>
    private sealed record ExportWorkItem(
        ExportFileKind Kind,
        string DisplayName,
        System.Func<ExportRequest, string> BuildFileName,
        System.Func<ExportRequest, string, CancellationToken, Task> ExportAsync);
}
