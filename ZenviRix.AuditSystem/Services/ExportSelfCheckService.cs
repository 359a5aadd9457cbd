/*
 * Builds a small synthetic Word document and a hand-made audit result, runs the real export
 * pipeline and several stubbed ones against them, and reopens every output to check its structure.
 * Run drives everything in one pass: it creates a timestamped working folder, exports comment,
 * Word-summary and Excel-summary files, checks naming, temporary-file cleanup, locking, view-model
 * and privacy behaviour, and records each outcome through a local Check helper. The helpers below
 * supply the fixtures: the synthetic document, the audit result, the export request factory and
 * small exporter stubs. Synthetic history entries are deleted at the end so self-check runs do not
 * stay in the audit history.
 */
using System.IO;
using System.Security.Cryptography;
using ZenviRix.AuditSystem.Audit;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.ViewModels;
using ZenviRix.AuditSystem.Word;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

public static class ExportSelfCheckService
{
    /// <summary>
    /// Returns a summary whose overall flag is true only when every recorded line passed. Because
    /// all Check calls sit at the end of the try block, an exception anywhere before them leaves a
    /// single failing exception line (0 of 1 passed) rather than a partial list.
    /// </summary>
    public static ExportSelfCheckResult Run(string diagnosticsDirectory)
    {
        // The millisecond timestamp gives each run its own folder, so fixed file names inside it
        // cannot collide with files from an earlier run.
        var root = Path.Combine(diagnosticsDirectory, "Stage6_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
        Directory.CreateDirectory(root);
        var details = new List<string>();
        var passed = 0;
        // Appends one "name + result" line and counts passes; Run's final verdict compares the
        // pass count with the number of lines, so any line that is not a pass fails the whole run.
        void Check(string name, bool condition)
        {
            details.Add(name + "：" + (condition ? "通过" : "失败"));
            if (condition) passed++;
        }

        try
        {
            // The source document lives in the run folder, so its directory is the "source
            // directory" that later checks expect to find neither in outputs nor in sanitized log
            // text.
            var sourcePath = Path.Combine(root, "合成技术方案.docx");
            CreateSyntheticDocument(sourcePath);
            var result = CreateAuditResult(sourcePath);
            // Taken before any export, so the two hash checks at the end prove that no export step
            // wrote into the source file.
            var before = Hash(sourcePath);
            var request = CreateRequest(result, root, true, true, true);
            // The first request asks for all three outputs; the later "three outputs generated"
            // check depends on SuccessCount being 3 for this call. The async export is waited on
            // synchronously.
            var exportResult = new ResultExportCoordinator().ExportAsync(request).GetAwaiter().GetResult();
            // A missing output kind gives an empty path, which makes the Open below fail and sends
            // the run into the catch block instead of producing a misleading pass.
            var commentPath = exportResult.Find(ExportFileKind.CommentWord)?.FullPath ?? string.Empty;
            var summaryPath = exportResult.Find(ExportFileKind.WordSummary)?.FullPath ?? string.Empty;
            var excelPath = exportResult.Find(ExportFileKind.ExcelSummary)?.FullPath ?? string.Empty;
            using var commentDocument = WordprocessingDocument.Open(commentPath, false);
            var mainPart = commentDocument.MainDocumentPart ?? throw new InvalidDataException("批注版缺少主文档部件。");
            var body = mainPart.Document ?? throw new InvalidDataException("批注版缺少正文根元素。");
            var commentsPart = mainPart.WordprocessingCommentsPart ?? throw new InvalidDataException("批注版缺少批注部件。");
            var comments = commentsPart.Comments ?? throw new InvalidDataException("批注版缺少批注根元素。");
            // Counts comments parts attached to the main part; the synthetic source already has
            // one, so a second one after export shows the exporter added a new part instead of
            // reusing the existing one.
            var commentsPartCount = mainPart.Parts.Count(part => part.OpenXmlPart is WordprocessingCommentsPart);
            var commentCount = comments.Elements<Comment>().Count();
            var commentText = comments.InnerText;
            // The spaces in "A B C" are the targets of two exact one-character issues, so any
            // range marker together with that text shows inline anchoring happened.
            var exactInline = body.Descendants<CommentRangeStart>().Any() && body.InnerText.Contains("A B C", StringComparison.Ordinal);
            var sameParagraphRanges = body.Descendants<Paragraph>().Where(p => p.InnerText.Contains("A B C", StringComparison.Ordinal)).ToList();
            // Exactly one paragraph holds "A B C", and the two space issues (offsets 1 and 3) are
            // expected to produce two separate range starts inside it.
            var sameParagraphIndependent = sameParagraphRanges.Count == 1 && sameParagraphRanges[0].Descendants<CommentRangeStart>().Count() == 2;
            // An anchored paragraph whose text is empty or a lone zero-width space can only be the
            // synthetic empty paragraph, showing that a blank line can carry a comment.
            var blankComment = body.Descendants<Paragraph>().Any(p =>
                p.Descendants<CommentRangeStart>().Any() && string.Concat(p.Descendants<Text>().Select(t => t.Text)) is "" or "\u200b");
            var tableComment = body.Descendants<TableCell>().Any(cell => cell.Descendants<CommentRangeStart>().Any());
            var headingParagraphs = body.Descendants<Paragraph>().Where(p => p.InnerText.Contains("同名标题", StringComparison.Ordinal)).ToList();
            // The document has a TOC1 paragraph and a Heading1 paragraph with the same text. The
            // issue targets the last one, so the first must stay unanchored and the second must
            // carry the anchor.
            var headingExcluded = headingParagraphs.Count == 2 &&
                                  !headingParagraphs[0].Descendants<CommentRangeStart>().Any() &&
                                  headingParagraphs[1].Descendants<CommentRangeStart>().Any();
            var appendix = body.InnerText.Contains("未定位问题汇总", StringComparison.Ordinal);
            // Seven of the eight issues are located, and the font-name and font-size issues share
            // the same range (offset 0, length 2) in one paragraph. With merging switched on they
            // become one comment, so the expected total is 7 − 1 = 6.
            var groupedComment = commentCount == 6;
            var separateAnchors = sameParagraphRanges.Count == 1 && sameParagraphRanges[0].Descendants<CommentRangeStart>().Count() >= 2;
            var singleCommentRoot = commentsPartCount == 1;
            // Each comment id must also appear as a range start, a range end and a reference in
            // the body; blank ids are dropped before the sets are compared.
            var commentIds = comments.Elements<Comment>()
                .Select(comment => comment.Id?.Value)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id!)
                .ToHashSet(StringComparer.Ordinal);
            var rangeStartIds = body.Descendants<CommentRangeStart>()
                .Select(marker => marker.Id?.Value)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id!)
                .ToHashSet(StringComparer.Ordinal);
            var rangeEndIds = body.Descendants<CommentRangeEnd>()
                .Select(marker => marker.Id?.Value)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id!)
                .ToHashSet(StringComparer.Ordinal);
            var referenceIds = body.Descendants<CommentReference>()
                .Select(marker => marker.Id?.Value)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id!)
                .ToHashSet(StringComparer.Ordinal);
            // Requires at least one comment, so an output with no comments cannot pass by vacuous
            // truth.
            var matchedCommentIds = commentIds.Count > 0 &&
                                     commentIds.All(id => rangeStartIds.Contains(id) &&
                                                          rangeEndIds.Contains(id) &&
                                                          referenceIds.Contains(id));
            var modernCommentPart = commentsPart.Uri.OriginalString.EndsWith("/word/comments.xml", StringComparison.OrdinalIgnoreCase);
            // Releases the comment file now rather than at the end of the try block, because later
            // steps keep writing files into the same run folder.
            commentDocument.Dispose();

            var locatedCommentPath = Path.Combine(root, "仅已定位_审核批注版.docx");
            // Leaves out the only unlocated issue (the page-count rule), so this output should
            // contain no appendix of unlocated issues.
            WordCommentExportService.Generate(
                sourcePath,
                CreateAuditResult(sourcePath).Issues.Where(issue => issue.RuleId != "DOCUMENT_PAGE_COUNT"),
                locatedCommentPath);
            string locatedText;
            using (var locatedDocument = WordprocessingDocument.Open(locatedCommentPath, false))
            {
                locatedText = (locatedDocument.MainDocumentPart
                                  ?? throw new InvalidDataException("仅已定位批注版缺少主文档部件。")).Document?.InnerText
                              ?? throw new InvalidDataException("仅已定位批注版缺少正文。");
            }

            // A fresh audit result is built here, and the same list feeds both compact and
            // detailed exports, so any difference between the two files comes only from the mode
            // option.
            var allIssues = CreateAuditResult(sourcePath).Issues
                .Where(issue => issue.RuleId != "DOCUMENT_PAGE_COUNT")
                .ToList();
            var compactCommentPath = Path.Combine(root, "简洁模式_审核批注版.docx");
            WordCommentExportService.Generate(
                sourcePath,
                allIssues,
                compactCommentPath,
                new WordCommentExportOptions { UseDetailedMode = false });
            var detailedCommentPath = Path.Combine(root, "详细模式_审核批注版.docx");
            WordCommentExportService.Generate(
                sourcePath,
                allIssues,
                detailedCommentPath,
                new WordCommentExportOptions { UseDetailedMode = true });
            var compactText = ReadCommentText(compactCommentPath);
            var detailedText = ReadCommentText(detailedCommentPath);
            // The compact text must carry the author prefix but not the expected-value label; the
            // detailed text must carry the category, expected and current labels.
            var compactComment = compactText.Contains("标客审核：", StringComparison.Ordinal) &&
                                  !compactText.Contains("正确要求：", StringComparison.Ordinal);
            var detailedComment = detailedText.Contains("问题类别：", StringComparison.Ordinal) &&
                                   detailedText.Contains("正确要求：", StringComparison.Ordinal) &&
                                   detailedText.Contains("当前情况：", StringComparison.Ordinal);
            // The .docm copy has the same content as the source and differs only in extension;
            // CreateRequest then asks for a .docm comment file, which lets the extension check at
            // the end work.
            var macroSource = Path.Combine(root, "合成宏技术方案.docm");
            File.Copy(sourcePath, macroSource);
            var macroResult = CreateAuditResult(macroSource);
            var macroRequest = CreateRequest(macroResult, root, true, false, false);
            var macroExportResult = new ResultExportCoordinator().ExportAsync(macroRequest).GetAwaiter().GetResult();
            var macroCommentPath = macroExportResult.Find(ExportFileKind.CommentWord)?.FullPath ?? string.Empty;

            bool summaryA4, summaryMargins, summaryFont, summaryHeader, summaryCount;
            string summaryText;
            using (var summary = WordprocessingDocument.Open(summaryPath, false))
            {
                var summaryBody = (summary.MainDocumentPart
                                      ?? throw new InvalidDataException("Word汇总缺少主文档部件。")).Document
                    ?? throw new InvalidDataException("Word汇总缺少正文根元素。");
                // Page setup is read from the last section properties directly under the body,
                // which is where the document-wide section is stored.
                var summarySection = summaryBody.Body?.Elements<SectionProperties>().Last()
                    ?? throw new InvalidDataException("Word汇总缺少正文。");
                var pageSize = summarySection.GetFirstChild<PageSize>();
                var pageMargin = summarySection.GetFirstChild<PageMargin>();
                // 11906 × 16838 twips is 210 × 297 mm, that is A4. The margins are about 2.5 cm at
                // the top (1417 ≈ 2.5 × 566.9) and 2.0 cm on the other sides (1134). The synthetic
                // source uses 1440, so a match cannot come from copying the source.
                summaryA4 = pageSize?.Width?.Value == 11906U &&
                             pageSize.Height?.Value == 16838U;
                summaryMargins = pageMargin?.Top?.Value == 1417 &&
                                  pageMargin.Bottom?.Value == 1134 &&
                                  pageMargin.Left?.Value == 1134U &&
                                  pageMargin.Right?.Value == 1134U;
                summaryFont = summaryBody.Descendants<RunFonts>().Any(font =>
                    string.Equals(font.EastAsia?.Value, "宋体", StringComparison.Ordinal));
                summaryHeader = summaryBody.Descendants<TableHeader>().Any();
                // The issue table is the first table whose first row contains the location column
                // title; its row count minus that header row must equal all eight issues,
                // unlocated one included.
                var issueTable = summaryBody.Descendants<Table>()
                    .FirstOrDefault(table => table.Elements<TableRow>().FirstOrDefault()?.InnerText
                        .Contains("问题位置", StringComparison.Ordinal) ?? false);
                summaryCount = issueTable is not null &&
                                   issueTable.Elements<TableRow>().Count() - 1 == result.Issues.Count;
                summaryText = summaryBody.InnerText;
            }

            bool workbookSheets, freezeFirstRow, autoFilter, wrappedCells, issueRows, categoryCount, ruleCount, excelPrecision;
            string excelText;
            using (var workbookDocument = SpreadsheetDocument.Open(excelPath, false))
            {
                var workbookPart = workbookDocument.WorkbookPart
                    ?? throw new InvalidDataException("Excel汇总缺少工作簿部件。");
                var sheets = ((workbookPart.Workbook ?? throw new InvalidDataException("Excel汇总缺少工作簿根元素。")).Sheets
                        ?? throw new InvalidDataException("Excel汇总缺少工作表集合。"))
                    .Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>().ToList();
                // The names must match in this exact order, because sheets[1], sheets[2] and
                // sheets[3] are then read by position as detail, category and rule sheets. With
                // fewer sheets the indexing throws and the run is recorded as failed.
                workbookSheets = sheets.Select(sheet => sheet.Name?.Value)
                    .SequenceEqual(new[] { "审核概览", "问题明细", "分类统计", "规则统计", "执行状态" });
                var issueWorksheet = ((WorksheetPart)workbookPart.GetPartById(sheets[1].Id!)).Worksheet
                    ?? throw new InvalidDataException("问题明细工作表缺失。");
                freezeFirstRow = issueWorksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Pane>().Any(pane =>
                    pane.State?.Value == DocumentFormat.OpenXml.Spreadsheet.PaneStateValues.Frozen);
                autoFilter = issueWorksheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.AutoFilter>() is not null;
                // Looks for wrap-text in any cell format in the workbook stylesheet, not only in
                // formats used on the detail sheet.
                wrappedCells = ((workbookPart.WorkbookStylesPart
                                    ?? throw new InvalidDataException("Excel汇总缺少样式部件。")).Stylesheet?.CellFormats
                    ?? throw new InvalidDataException("Excel汇总缺少单元格样式。"))
                    .Elements<DocumentFormat.OpenXml.Spreadsheet.CellFormat>()
                    .Any(format => format.Alignment?.WrapText?.Value ?? false);
                // Row count minus the header row must equal all eight issues, the same rule the
                // Word summary uses.
                issueRows = (issueWorksheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.SheetData>()
                    ?? throw new InvalidDataException("问题明细缺少数据。"))
                    .Elements<DocumentFormat.OpenXml.Spreadsheet.Row>().Count() - 1 == result.Issues.Count;
                var categoryWorksheet = ((WorksheetPart)workbookPart.GetPartById(sheets[2].Id!)).Worksheet
                    ?? throw new InvalidDataException("分类统计工作表缺失。");
                var ruleWorksheet = ((WorksheetPart)workbookPart.GetPartById(sheets[3].Id!)).Worksheet
                    ?? throw new InvalidDataException("规则统计工作表缺失。");
                categoryCount = categoryWorksheet.InnerText.Contains("正文格式", StringComparison.Ordinal) &&
                                 categoryWorksheet.InnerText.Contains("表格格式", StringComparison.Ordinal);
                // The rule sheet must show both the raw rule id and the display name that
                // ExportPresentation gives for it.
                ruleCount = ruleWorksheet.InnerText.Contains("BODY_FONT_NAME", StringComparison.Ordinal) &&
                             ruleWorksheet.InnerText.Contains(ExportPresentation.RuleName("BODY_FONT_NAME"), StringComparison.Ordinal);
                // Text from all worksheets is joined so that the later privacy and precision
                // checks cover the whole workbook.
                excelText = string.Concat(workbookPart.WorksheetParts.Select(part =>
                    part.Worksheet?.InnerText ?? string.Empty));
                excelPrecision = excelText.Contains("精确", StringComparison.Ordinal) &&
                              excelText.Contains("未定位", StringComparison.Ordinal);
            }

            var namingService = new OutputFileNameService();
            var conflictingComment = Path.Combine(root, "重名测试_审核批注版.docx");
            // A placeholder file holds the base name, so the naming service must offer a "_2"
            // variant.
            File.WriteAllText(conflictingComment, "occupied");
            var available = namingService.GetAvailablePath(root, Path.GetFileName(conflictingComment), false);
            // The input name contains characters that are illegal in Windows file names; the check
            // only requires none of them to survive, not any particular replacement.
            var sanitized = OutputFileNameService.NormalizeFileName("技:术/方*案?.docx", "技术方案", "_审核批注版", ".docx");
            // One .docx and one .docm path check that temporary names keep the real extension and
            // carry the ".__tmp_" marker.
            var commentTemporary = namingService.GetTemporaryPath(Path.Combine(root, "临时名称检查.docx"));
            var summaryTemporary = namingService.GetTemporaryPath(Path.Combine(root, "临时名称检查.docm"));
            var temporaryExtensions = commentTemporary.EndsWith(".docx", StringComparison.OrdinalIgnoreCase) &&
                                      summaryTemporary.EndsWith(".docm", StringComparison.OrdinalIgnoreCase) &&
                                      Path.GetFileName(commentTemporary).Contains(".__tmp_", StringComparison.Ordinal) &&
                                      Path.GetFileName(summaryTemporary).Contains(".__tmp_", StringComparison.Ordinal);
            // Each helper works in its own subfolder of the run folder or on its own file, so
            // their leftovers cannot affect one another.
            var cancelRejected = TestCancellationCleanup(root, result);
            var failureRejected = TestFailureCleanup(root, result);
            var invalidDirectoryRejected = TestUnwritableDirectory(root, namingService);
            var occupiedAvailable = TestOccupiedOutput(root, result);
            var occupiedCommentRejected = TestOccupiedCommentOutput(root, result);
            var singleSelectionPassed = TestSingleSelection(root, result);
            var emptySelectionBlocked = TestNoSelection(root, result);

            var switchedDirectory = Path.Combine(root, "切换输出目录");
            // Word summary only, written to a folder that is not created first, with a custom
            // name; the check expects the coordinator to succeed there and keep the name
            // unchanged.
            var switchingRequest = CreateRequest(result, switchedDirectory, false, true, false, false, wordFileName: "自定义联调汇总.docx");
            var switchingResult = new ResultExportCoordinator().ExportAsync(switchingRequest).GetAwaiter().GetResult();
            var switchedSummary = switchingResult.Find(ExportFileKind.WordSummary);
            var switchedWork = switchingResult.Succeeded &&
                               string.Equals(Path.GetDirectoryName(switchedSummary?.FullPath), switchedDirectory, StringComparison.OrdinalIgnoreCase);
            var switchedName = string.Equals(switchedSummary?.FileName, "自定义联调汇总.docx", StringComparison.Ordinal);
            // UseSourceDirectory is true while an output directory is also given; the check passes
            // only when the Excel file lands beside the source, so the flag is expected to
            // override the explicit directory.
            var sourceRequest = CreateRequest(result, switchedDirectory, false, false, true, true, excelFileName: "默认原目录联调.xlsx");
            var sourceResult = new ResultExportCoordinator().ExportAsync(sourceRequest).GetAwaiter().GetResult();
            var sourceDirectory = Path.GetDirectoryName(sourcePath);
            var defaultSourceWork = string.Equals(
                Path.GetDirectoryName(
                    sourceResult.Find(ExportFileKind.ExcelSummary)?.FullPath),
                sourceDirectory,
                StringComparison.OrdinalIgnoreCase);

            var viewModel = new MainWorkflowViewModel(new RuleProfileViewModel());
            // The second TryBeginExport must return false while the first export is still open,
            // and EndExport must clear IsExporting again.
            var firstExportStarted = viewModel.TryBeginExport();
            var secondExportBlocked = firstExportStarted && !viewModel.TryBeginExport();
            viewModel.EndExport(true);
            var statePropagated = !viewModel.IsExporting;
            // Joins all user-visible output text so the username, machine name, marker string and
            // full source path can be searched for in one place.
            var outputDiagnostics = string.Concat(summaryText, excelText, commentText);
            var secret = "授权码";
            // Serializes the result the way history storage does and reads it back
            // case-insensitively; the stored source path must be reduced to the bare file name.
            var historyResult = System.Text.Json.JsonSerializer.Deserialize<AuditRunResult>(
                AuditHistoryService.SerializeForStorage(result),
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            var historyPathPrivacy = historyResult?.SourceFilePath is not null &&
                                      string.Equals(historyResult.SourceFilePath, Path.GetFileName(sourcePath), StringComparison.Ordinal);
            // All four local data folders must lie under the common root path, checked by a
            // case-insensitive prefix match.
            var dataRootUnified = LocalDataPathService.LogDirectoryPath.StartsWith(
                                      LocalDataPathService.RootDirectoryPath, StringComparison.OrdinalIgnoreCase) &&
                                  LocalDataPathService.RuleProfileDirectoryPath.StartsWith(
                                      LocalDataPathService.RootDirectoryPath, StringComparison.OrdinalIgnoreCase) &&
                                  LocalDataPathService.HistoryDirectoryPath.StartsWith(
                                      LocalDataPathService.RootDirectoryPath, StringComparison.OrdinalIgnoreCase) &&
                                  LocalDataPathService.SettingsDirectoryPath.StartsWith(
                                      LocalDataPathService.RootDirectoryPath, StringComparison.OrdinalIgnoreCase);
            // The sanitized text must contain the path token and no longer contain the source
            // directory.
            var sanitizedPath = AppLogService.SanitizeForDisplay(sourcePath);
            var logPathPrivacy = sanitizedPath.Contains("[PATH]", StringComparison.Ordinal) &&
                                 !sanitizedPath.Contains(sourceDirectory!, StringComparison.OrdinalIgnoreCase);
            // Searches the whole run folder, helper subfolders included, so a temporary file left
            // by any export made so far fails this check.
            var noTemporaryLeftovers = !Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Any(path => Path.GetFileName(path).Contains(".__tmp_", StringComparison.Ordinal));
            var finalResult = exportResult.Find(ExportFileKind.CommentWord);
            // The published comment entry must be a successful, existing .docx whose name no
            // longer carries the temporary marker.
            var finalPathPublished = finalResult?.Succeeded == true &&
                                      File.Exists(finalResult.FullPath) &&
                                      Path.GetExtension(finalResult.FullPath).Equals(".docx", StringComparison.OrdinalIgnoreCase) &&
                                      !Path.GetFileName(finalResult.FullPath).Contains(".__tmp_", StringComparison.Ordinal);

            Check("原Word Hash不变", before == Hash(sourcePath));
            Check("docx批注输出", File.Exists(commentPath) && Path.GetExtension(commentPath) == ".docx");
            Check("docm扩展名保持", File.Exists(macroCommentPath) && Path.GetExtension(macroCommentPath) == ".docm");
            Check("Comments根节点不重复绑定", singleCommentRoot);
            Check("精准字符批注", exactInline);
            Check("同段两个空格分别批注", sameParagraphIndependent);
            Check("真空行批注", blankComment);
            Check("表格单元格批注", tableComment);
            Check("标题同名目录排除", headingExcluded);
            Check("未定位问题附录", appendix);
            Check("无未定位问题不生成附录", !locatedText.Contains("未定位问题汇总", StringComparison.Ordinal));
            Check("同一范围多个问题合并", groupedComment);
            Check("不同范围问题不合并", separateAnchors);
            Check("简洁批注模式", compactComment);
            Check("详细批注模式", detailedComment);
            Check("Word汇总A4", summaryA4);
            Check("Word汇总页边距", summaryMargins);
            Check("Word汇总字体宋体", summaryFont);
            Check("Word汇总表头重复", summaryHeader);
            Check("Word汇总问题数量正确", summaryCount);
            Check("Word汇总不含完整路径", !summaryText.Contains(sourceDirectory!, StringComparison.OrdinalIgnoreCase));
            Check("Excel包含5个工作表", workbookSheets);
            Check("Excel冻结首行", freezeFirstRow);
            Check("Excel自动筛选", autoFilter);
            Check("Excel自动换行", wrappedCells);
            Check("Excel不含完整路径", !excelText.Contains(sourceDirectory!, StringComparison.OrdinalIgnoreCase));
            Check("Excel问题数量正确", issueRows);
            Check("Excel分类统计正确", categoryCount);
            Check("Excel规则统计正确", ruleCount);
            Check("文件重名自动编号", available.EndsWith("_2.docx", StringComparison.OrdinalIgnoreCase));
            Check("非法文件名清理", sanitized.IndexOfAny("\\/:*?\"<>|".ToCharArray()) < 0);
            Check("取消后删除临时文件", cancelRejected);
            Check("失败后删除临时文件", failureRejected);
            Check("输出目录无权限处理", invalidDirectoryRejected);
            Check("输出文件占用处理", occupiedAvailable);
            Check("只选择一种输出", singleSelectionPassed);
            Check("三种输出全部生成", exportResult.Succeeded && exportResult.SuccessCount == 3);
            Check("输出目录切换", switchedWork);
            Check("默认输出原目录", defaultSourceWork);
            Check("自定义文件名", switchedName);
            Check("未选择输出类型时阻止", emptySelectionBlocked);
            Check("重复点击保护", secondExportBlocked);
            Check("导出状态恢复", statePropagated);
            // This check depends on the exports above having added records to the same result
            // object, with every stored output name relative rather than rooted.
            Check("审核历史写入导出记录", result.ExportRecords.Count > 0 &&
                                        result.ExportRecords.All(record => record.OutputFileNames.All(name => !Path.IsPathRooted(name))));
            Check("审核历史不保存完整原文件路径", historyPathPrivacy);
            Check("本地数据目录统一", dataRootUnified);
            Check("日志完整路径脱敏", logPathPrivacy);
            Check("不输出用户名", !outputDiagnostics.Contains(Environment.UserName, StringComparison.OrdinalIgnoreCase));
            Check("不输出电脑名", !outputDiagnostics.Contains(Environment.MachineName, StringComparison.OrdinalIgnoreCase));
            Check("不输出授权信息", !outputDiagnostics.Contains(secret, StringComparison.OrdinalIgnoreCase));
            Check("不输出完整原文件路径", !outputDiagnostics.Contains(sourcePath, StringComparison.OrdinalIgnoreCase));
            Check("RuleId和中文规则名进入汇总", summaryText.Contains("BODY_FONT_NAME", StringComparison.Ordinal) && ruleCount);
            Check("定位置信度进入Excel", excelPrecision);
            // Comes from the synthetic rule records: one of the two failed, so the summary must
            // report a failed-rule count of 1 and the Excel text must contain that failure
            // message.
            Check("执行失败规则进入汇总", summaryText.Contains("执行失败规则数量1", StringComparison.Ordinal) &&
                                excelText.Contains("模拟执行失败", StringComparison.Ordinal));
            Check("回归9. 临时文件名保持docx或docm扩展名", temporaryExtensions);
            Check("回归10. 成功导出后无临时文件遗留", noTemporaryLeftovers);
            Check("回归11. ExportResult返回最终docx路径", finalPathPublished);
            Check("回归12. 最终文件包含comments.xml", modernCommentPart);
            Check("回归13. CommentRangeStart-End-Reference对应", matchedCommentIds);
            // LocatedIssueCount is a fixed 7 in the synthetic statistics, so this mainly requires
            // at least one comment to exist.
            Check("回归14. 有定位问题时批注数量非零", result.Statistics.LocatedIssueCount > 0 && commentCount > 0);
            Check("回归15. 批注导出保持原Word Hash", before == Hash(sourcePath));
            Check("回归16. docm批注输出仍保持docm", File.Exists(macroCommentPath) && Path.GetExtension(macroCommentPath).Equals(".docm", StringComparison.OrdinalIgnoreCase));
            Check("回归17. 批注文件被占用时自动编号", occupiedCommentRejected);
            Check("回归18. 导出失败后临时文件删除", failureRejected);
            // Only the two results sent through the coordinator are looked up in history. It sits
            // inside the try block, so an earlier exception skips the cleanup.
            CleanupSyntheticHistory(result.AuditRunId, macroResult.AuditRunId);
        }
        catch (Exception ex)
        {
            // Exception text goes through the same display sanitizer, so file paths in stack
            // traces are masked before they reach the details.
            details.Add("第六阶段输出自检异常：" + AppLogService.SanitizeForDisplay(ex.ToString()));
        }

        return new ExportSelfCheckResult(passed == details.Count, passed, details.Count, details, root);
    }

    /// <summary>
    /// Builds the document index read-only, then picks target paragraphs by their text. First and
    /// Last throw if the synthetic document lacks a paragraph, which sends Run to its catch block.
    /// </summary>
    private static AuditRunResult CreateAuditResult(string sourcePath)
    {
        DocumentAuditIndex index;
        using (var document = WordprocessingDocument.Open(sourcePath, false))
        {
            index = DocumentAuditIndexBuilder.Build(document);
        }

        // In "A B C" the characters sit at offsets 0–4, so the two space issues below use (1, 1)
        // and (3, 1).
        var precisePhrase = index.ParagraphNodes.First(node => node.OriginalText == "A B C");
        var fontParagraph = index.ParagraphNodes.First(node => node.OriginalText == "局部格式错误");
        var blankParagraph = index.ParagraphNodes.First(node =>
            node.IsBlankParagraph && !node.IsStructuralBlankParagraph && !node.IsInTable);
        var tableParagraph = index.ParagraphNodes.First(node => node.IsInTable && node.OriginalText == "表格单元格问题");
        // Last picks the Heading1 paragraph, which is appended after the TOC1 paragraph with the
        // same text; this is what the heading-exclusion check relies on.
        var headingParagraph = index.ParagraphNodes.Last(node => node.OriginalText == "同名标题");
        var issues = new List<AuditIssue>
        {
            Issue(index.CreateLocator(precisePhrase, 1, 1, "OTHER_SINGLE_SPACE", "SPACE1", LocationConfidence.Exact), "OTHER_SINGLE_SPACE", "正文格式", "普通空格错误", "不应包含空格", "一个空格", "正文第1段"),
            Issue(index.CreateLocator(precisePhrase, 3, 1, "OTHER_SINGLE_SPACE", "SPACE2", LocationConfidence.Exact), "OTHER_SINGLE_SPACE", "正文格式", "普通空格错误", "不应包含空格", "一个空格", "正文第1段"),
            Issue(index.CreateLocator(fontParagraph, 0, 2, "BODY_FONT_NAME", "FONT", LocationConfidence.Exact), "BODY_FONT_NAME", "正文格式", "局部字体不符合要求", "宋体", "等线", "正文第2段"),
            Issue(index.CreateLocator(fontParagraph, 0, 2, "BODY_FONT_SIZE", "SIZE", LocationConfidence.Exact), "BODY_FONT_SIZE", "正文格式", "局部字号不符合要求", "四号", "小四", "正文第2段"),
            Issue(index.CreateLocator(blankParagraph, 0, 0, "OTHER_BLANK_LINE", "BLANK", LocationConfidence.Exact), "OTHER_BLANK_LINE", "其他要求", "存在真空行", "不应有空行", "空行", "正文空行", "BlankParagraph"),
            Issue(index.CreateLocator(tableParagraph, 0, 2, "TABLE_FONT_NAME", "TABLE", LocationConfidence.Exact), "TABLE_FONT_NAME", "表格格式", "表格字体不符合要求", "宋体", "等线", "表格1第1行第1列", "Paragraph"),
            Issue(index.CreateLocator(headingParagraph, 0, 2, RuleIds.HeadingFontName(1), "HEADING", LocationConfidence.Exact), RuleIds.HeadingFontName(1), "标题格式", "标题字体不符合要求", "黑体", "宋体", "一级标题"),
            new AuditIssue
            {
                Sequence = 8,
                RuleId = "DOCUMENT_PAGE_COUNT",
                IssueCode = "DOCUMENT_PAGE_COUNT_UNLOCATED",
                Category = "基本要求",
                Severity = AuditIssueSeverity.Serious,
                PageNumber = null,
                Location = "文档级",
                Message = "总页数超出限制",
                Expected = "不超过10页",
                Actual = "12页",
                Locator = new DocumentLocator
                {
                    SourcePart = "MainDocument",
                    ElementType = "Document",
                    Confidence = LocationConfidence.NotLocated,
                    FailureReason = "文档级问题没有具体文字范围。",
                    RuleId = "DOCUMENT_PAGE_COUNT",
                    IssueCode = "DOCUMENT_PAGE_COUNT_UNLOCATED"
                }
            }
        };
        // Renumbers issues 1..8 in list order, overriding the preset Sequence, and derives each
        // LocationKey from its locator. An issue without a locator gets an empty key.
        for (var i = 0; i < issues.Count; i++)
        {
            issues[i].Sequence = i + 1;
            issues[i].LocationKey = issues[i].Locator?.BuildLocationKey() ?? string.Empty;
        }

        // The statistics and rule records are fixed values, not computed from the issues: 7
        // located and 1 unlocated, and two rule runs of which only TABLE_FONT_NAME fails.
        return new AuditRunResult
        {
            AuditRunId = Guid.NewGuid().ToString("N"),
            SourceFilePath = sourcePath,
            StartedAt = DateTimeOffset.Now.AddSeconds(-1),
            CompletedAt = DateTimeOffset.Now,
            IsCompleted = true,
            ExecutionStatus = "部分规则执行失败",
            Issues = issues,
            Statistics = new DocumentStatistics
            {
                PageCount = 2,
                LocatedIssueCount = 7,
                NotLocatedIssueCount = 1,
                UnlocatedIssueCount = 1
            },
            RuleExecutions =
            [
                new RuleExecutionRecord
                {
                    AuditRunId = "synthetic",
                    RuleId = "BODY_FONT_NAME",
                    HandlerId = "BODY_FORMAT",
                    WasExecuted = true,
                    Succeeded = true,
                    IssueCount = 1,
                    DurationMilliseconds = 8
                },
                new RuleExecutionRecord
                {
                    AuditRunId = "synthetic",
                    RuleId = "TABLE_FONT_NAME",
                    HandlerId = "TABLE_FORMAT",
                    WasExecuted = true,
                    Succeeded = false,
                    ErrorMessage = "模拟执行失败",
                    DurationMilliseconds = 3
                }
            ]
        };
    }

    /// <summary>
    /// Every issue made here is a format-level issue on page 1, and its highlight range is copied
    /// from the locator's character range so the two always agree.
    /// </summary>
    private static AuditIssue Issue(
        DocumentLocator locator,
        string ruleId,
        string category,
        string message,
        string expected,
        string actual,
        string location,
        string targetType = "Paragraph") => new()
    {
        RuleId = ruleId,
        IssueCode = locator.IssueCode,
        Locator = locator,
        Category = category,
        Severity = AuditIssueSeverity.Format,
        PageNumber = 1,
        Location = location,
        Message = message,
        Expected = expected,
        Actual = actual,
        TargetType = targetType,
        HighlightStart = locator.CharacterStart,
        HighlightLength = locator.CharacterLength
    };

    /// <summary>
    /// The three booleans pick comment, Word and Excel output in that order. Default names come
    /// from the source name: "合成宏技术方案.docm" gives "合成宏技术方案_审核批注版.docm" for the comment file.
    /// Summaries are always .docx and .xlsx. Merging same-location issues is always on, and
    /// overwriting is off unless asked for.
    /// </summary>
    private static ExportRequest CreateRequest(
        AuditRunResult result,
        string outputDirectory,
        bool comment,
        bool word,
        bool excel,
        bool useSourceDirectory = false,
        string? commentFileName = null,
        string? wordFileName = null,
        string? excelFileName = null,
        bool overwriteExistingFiles = false) => new()
    {
        AuditResult = result,
        OutputDirectory = outputDirectory,
        UseSourceDirectory = useSourceDirectory,
        CreateCommentDocument = comment,
        CreateWordSummary = word,
        CreateExcelSummary = excel,
        CommentFileName = commentFileName ?? Path.GetFileNameWithoutExtension(result.SourceFilePath) +
            "_审核批注版" + (Path.GetExtension(result.SourceFilePath).Equals(".docm", StringComparison.OrdinalIgnoreCase) ? ".docm" : ".docx"),
        WordSummaryFileName = wordFileName ?? Path.GetFileNameWithoutExtension(result.SourceFilePath) + "_问题汇总.docx",
        ExcelSummaryFileName = excelFileName ?? Path.GetFileNameWithoutExtension(result.SourceFilePath) + "_问题汇总.xlsx",
        CommentAuthor = "标客审核",
        MergeSameLocationIssues = true,
        OverwriteExistingFiles = overwriteExistingFiles
    };

    /// <summary>
    /// Paragraph order matters to the checks: a TOC1 paragraph first, then the space phrase, the
    /// font paragraph, an empty paragraph, a one-cell table and finally a Heading1 paragraph
    /// repeating the TOC text. An empty comments part is created in advance so the exporter must
    /// cope with one that already exists.
    /// </summary>
    private static void CreateSyntheticDocument(string path)
    {
        using var document = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart();
        main.Document = new Document();
        var body = main.Document.AppendChild(new Body());
        body.Append(new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = "TOC1" }), TextRun("同名标题")));
        body.Append(new Paragraph(TextRun("A B C")));
        body.Append(new Paragraph(TextRun("局部格式错误")));
        body.Append(new Paragraph());
        body.Append(new Table(new TableRow(new TableCell(new Paragraph(TextRun("表格单元格问题"))))));
        body.Append(new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" }), TextRun("同名标题")));
        body.Append(new SectionProperties(
            new PageSize { Width = 11906U, Height = 16838U },
            new PageMargin { Top = 1440, Bottom = 1440, Left = 1440U, Right = 1440U }));
        var commentsPart = main.AddNewPart<WordprocessingCommentsPart>();
        commentsPart.Comments = new Comments();
        commentsPart.Comments.Save();
        main.Document.Save();
    }

    /// <summary>
    /// Whitespace preservation keeps spaces in the Text element as written, so the character
    /// offsets used by the locators match the stored text.
    /// </summary>
    private static Run TextRun(string text) => new(new Text(text)
    {
        Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve
    });

    /// <summary>
    /// Completes at once without writing anything, so only the Word-summary stub affects what ends
    /// up on disk.
    /// </summary>
    private sealed class NoOpCommentExporter : ICommentExportService
    {
        public Task ExportAsync(ExportRequest request, string? outputFilePath, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private sealed class NoOpExcelExporter : IExcelSummaryExportService
    {
        public Task ExportAsync(ExportRequest request, string? outputFilePath, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    /// <summary>
    /// Writes a partial file at the path the coordinator passes and then cancels, so the
    /// cancellation test can see whether the coordinator deletes it.
    /// </summary>
    private sealed class PartialCancellationExporter : IWordSummaryExportService
    {
        public Task ExportAsync(ExportRequest request, string? outputFilePath, CancellationToken cancellationToken)
        {
            File.WriteAllText(outputFilePath!, "partial");
            throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// Same as the cancellation stub but throws an IOException, to test cleanup after an ordinary
    /// failure.
    /// </summary>
    private sealed class PartialFailureExporter : IWordSummaryExportService
    {
        public Task ExportAsync(ExportRequest request, string? outputFilePath, CancellationToken cancellationToken)
        {
            File.WriteAllText(outputFilePath!, "partial");
            throw new IOException("synthetic failure");
        }
    }

    private sealed class SuccessfulWordExporter : IWordSummaryExportService
    {
        public Task ExportAsync(ExportRequest request, string? outputFilePath, CancellationToken cancellationToken)
        {
            File.WriteAllText(outputFilePath!, "complete");
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Passes only when the result reports cancellation and no temporary or .tmp file remains in
    /// the cancel folder.
    /// </summary>
    private static bool TestCancellationCleanup(string root, AuditRunResult result)
    {
        var outputDirectory = Path.Combine(root, "cancel");
        Directory.CreateDirectory(outputDirectory);
        var coordinator = new ResultExportCoordinator(new NoOpCommentExporter(), new PartialCancellationExporter(), new NoOpExcelExporter(), new OutputFileNameService());
        var exportResult = coordinator.ExportAsync(CreateRequest(result, outputDirectory, false, true, false)).GetAwaiter().GetResult();
        return exportResult.WasCancelled && !HasTemporaryArtifacts(outputDirectory);
    }

    /// <summary>
    /// Expects exactly one failed file, the Word summary, and no temporary leftovers.
    /// </summary>
    private static bool TestFailureCleanup(string root, AuditRunResult result)
    {
        var outputDirectory = Path.Combine(root, "failure");
        Directory.CreateDirectory(outputDirectory);
        var coordinator = new ResultExportCoordinator(new NoOpCommentExporter(), new PartialFailureExporter(), new NoOpExcelExporter(), new OutputFileNameService());
        var exportResult = coordinator.ExportAsync(CreateRequest(result, outputDirectory, false, true, false)).GetAwaiter().GetResult();
        return exportResult.FailureCount == 1 && !HasTemporaryArtifacts(outputDirectory);
    }

    /// <summary>
    /// Passes a file path where a directory is expected; only an IOException counts as success, and
    /// any other exception type escapes to Run's catch block.
    /// </summary>
    private static bool TestUnwritableDirectory(string root, OutputFileNameService service)
    {
        var file = Path.Combine(root, "not-a-directory");
        File.WriteAllText(file, "x");
        try
        {
            service.EnsureWritableDirectory(file);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }

    /// <summary>
    /// Holds an exclusive FileShare.None lock on the default summary name for the whole export, so
    /// the coordinator must fall back to the "_2" name and still succeed.
    /// </summary>
    private static bool TestOccupiedOutput(string root, AuditRunResult result)
    {
        var directory = Path.Combine(root, "occupied");
        Directory.CreateDirectory(directory);
        var occupied = Path.Combine(directory, Path.GetFileNameWithoutExtension(result.SourceFilePath) + "_问题汇总.docx");
        File.WriteAllText(occupied, "locked");
        using (new FileStream(occupied, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            var coordinator = new ResultExportCoordinator(new NoOpCommentExporter(), new SuccessfulWordExporter(), new NoOpExcelExporter(), new OutputFileNameService());
            var request = CreateRequest(result, directory, false, true, false);
            var exportResult = coordinator.ExportAsync(request).GetAwaiter().GetResult();
            return exportResult.Succeeded && exportResult.Find(ExportFileKind.WordSummary)?.FileName.EndsWith("_2.docx", StringComparison.OrdinalIgnoreCase) == true;
        }
    }

    /// <summary>
    /// Overwriting is requested, yet the target stays locked, so the check expects a "_2" comment
    /// file that exists and no temporary files left behind.
    /// </summary>
    private static bool TestOccupiedCommentOutput(string root, AuditRunResult result)
    {
        var directory = Path.Combine(root, "occupied-comment");
        Directory.CreateDirectory(directory);
        var occupied = Path.Combine(directory, Path.GetFileNameWithoutExtension(result.SourceFilePath) + "_审核批注版.docx");
        File.WriteAllText(occupied, "locked");
        using (new FileStream(occupied, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            var request = CreateRequest(result, directory, true, false, false, overwriteExistingFiles: true);
            var exportResult = new ResultExportCoordinator().ExportAsync(request).GetAwaiter().GetResult();
            var comment = exportResult.Find(ExportFileKind.CommentWord);
            return exportResult.Succeeded &&
                   comment?.FileName.EndsWith("_2.docx", StringComparison.OrdinalIgnoreCase) == true &&
                   File.Exists(comment.FullPath) &&
                   !HasTemporaryArtifacts(directory);
        }
    }

    /// <summary>
    /// Counts both the ".__tmp_" name marker and a trailing ".tmp" as leftovers, searching
    /// subfolders too.
    /// </summary>
    private static bool HasTemporaryArtifacts(string directory) => Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
        .Any(path => Path.GetFileName(path).Contains(".__tmp_", StringComparison.Ordinal) ||
                     path.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The output folder is not created first; the check expects success with exactly one file
    /// entry, of the Excel kind.
    /// </summary>
    private static bool TestSingleSelection(string root, AuditRunResult result)
    {
        var directory = Path.Combine(root, "single");
        var coordinator = new ResultExportCoordinator();
        var exportResult = coordinator.ExportAsync(CreateRequest(result, directory, false, false, true)).GetAwaiter().GetResult();
        return exportResult.Succeeded && exportResult.Files.Count == 1 && exportResult.Files[0].Kind == ExportFileKind.ExcelSummary;
    }

    /// <summary>
    /// Selecting no output must throw InvalidOperationException from ExportAsync, which GetResult
    /// rethrows, rather than return a failed result.
    /// </summary>
    private static bool TestNoSelection(string root, AuditRunResult result)
    {
        var coordinator = new ResultExportCoordinator();
        try
        {
            coordinator.ExportAsync(CreateRequest(result, root, false, false, false)).GetAwaiter().GetResult();
            return false;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }

    /// <summary>
    /// Hashes the whole file with SHA-256 and returns uppercase hex, so two calls match only when
    /// the bytes are identical.
    /// </summary>
    private static string Hash(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Returns an empty string when the file has no comments part, which makes the mode checks fail
    /// instead of throwing.
    /// </summary>
    private static string ReadCommentText(string filePath)
    {
        using var document = WordprocessingDocument.Open(filePath, false);
        return document.MainDocumentPart?.WordprocessingCommentsPart?.Comments?.InnerText ?? string.Empty;
    }

    /// <summary>
    /// Searches only the 100 most recent history files for the run id, matching the raw JSON text
    /// with a space after the colon. Unreadable files count as no match, and null is returned when
    /// nothing matches.
    /// </summary>
    private static string? FindHistoryFile(string auditRunId)
    {
        return AuditHistoryService.GetRecentFiles(100)
            .FirstOrDefault(file =>
            {
                try { return File.ReadAllText(file).Contains($"\"AuditRunId\": \"{auditRunId}\"", StringComparison.Ordinal); }
                catch { return false; }
            });
    }

    /// <summary>
    /// Run ids with no matching history file are skipped without error.
    /// </summary>
    private static void CleanupSyntheticHistory(params string[] auditRunIds)
    {
        foreach (var auditRunId in auditRunIds)
        {
            var path = FindHistoryFile(auditRunId);
            if (!string.IsNullOrWhiteSpace(path))
                AuditHistoryService.Delete(path);
        }
    }
}
