/*
 * Fills in the final page count, per-issue page numbers and blank-page issues on an audit result,
 * which every method updates in place. Each entry point first asks an installed Microsoft Word,
 * through late-bound COM, to paginate the file read-only and read pages from its layout. If Word
 * cannot be created or any step throws, an Open XML path uses the document's stored page property
 * or counts page-break markers instead. After either path, issues that still lack a page get a
 * paragraph-to-page map built from those markers. The page-count rule and the unlocated-issue
 * count run last, so they see the final numbers.
 */
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Globalization;
using System.Runtime.InteropServices;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 使用排版引擎的最终计算结果补齐对象页码与页数。
/// </summary>
public static class WordLayoutAnalysisService
{
    /// <summary>
    /// Named values passed to Word's late-bound calls: the ComputeStatistics kind, the Information
    /// kind, the Find wrap mode and the no-save option for Close and Quit.
    /// </summary>
    private const int WdStatisticPages = 2;
    private const int WdActiveEndPageNumber = 3;
    private const int WdFindStop = 0;
    private const int WdDoNotSaveChanges = 0;

    /// <summary>
    /// 利用Word排版计算页数、问题页码和空白页。Word不可用时使用Open XML文档属性和分页标记兜底。
    /// </summary>
    public static void AnalyzeAndApply(string filePath, BasicRuleSettings settings, AuditRunResult result, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(result);

        // False when Word is not registered, cannot start or throws anywhere. In that case the
        // Open XML path overwrites the page count. Any issue page numbers Word had already set
        // stay, because every Open XML page pass fills only null ones.
        var wordAnalyzed = TryAnalyzeWithMicrosoftWord(filePath, settings, result, cancellationToken);
        if (!wordAnalyzed)
        {
            TryAnalyzeWithOpenXml(filePath, settings, result);
        }
        else if (result.Issues.Any(issue => issue.PageNumber is null))
        {
            // Word几何定位是首选；仍无页码的问题再使用Open XML渲染分页标记补齐。
            TryAssignMissingPageNumbersWithOpenXml(filePath, result);
        }

        // Runs after both paths so it uses whichever page count was set last. If no positive count
        // was set, the rule adds a tip instead of comparing.
        ApplyPageCountRule(settings, result);
        // Header, footer and document-level issues are left out, because they have no single body
        // page to point at.
        result.Statistics.UnlocatedIssueCount = result.Issues.Count(issue => issue.PageNumber is null && IsPageLocatableIssue(issue));
    }

    /// <summary>
    /// 使用当前已打开的正式文档模型补齐页码与布局统计，不再额外复制、修改或保存原稿。
    /// 启动Word时传入原稿路径，只读读取排版结果。
    /// </summary>
    public static void AnalyzeAndApply(DocumentModel documentModel, BasicRuleSettings settings, AuditRunResult result, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(documentModel);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(result);

        // Word计算最终版面；Open XML只在COM不可用或缺页时补充解析。
        var wordAnalyzed = TryAnalyzeWithMicrosoftWord(documentModel.SourceFilePath, settings, result, cancellationToken);
        if (!wordAnalyzed)
        {
            TryAnalyzeWithOpenXml(documentModel.Document, settings, result);
        }
        else if (result.Issues.Any(issue => issue.PageNumber is null))
        {
            // Uses the host's Body directly instead of reopening the file as the path overload
            // does.
            ApplyPageNumbersFromRenderedBreaks(documentModel.Body, result.Issues);
        }

        ApplyPageCountRule(settings, result);
        result.Statistics.UnlocatedIssueCount = result.Issues.Count(issue => issue.PageNumber is null && IsPageLocatableIssue(issue));
    }

    /// <summary>
    /// 对宿主已打开文档的Open XML体做渲染分页标记兜底，避免重复读取文件或保存版式结果。
    /// 调用方仍拥有文档释放权。
    /// </summary>
    public static void ApplyOpenXmlPageNumberFallback(Body body, AuditRunResult result)
    {
        // Touches only page numbers and the unlocated count; the page count and blank-page checks
        // are left as they are.
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(result);

        ApplyPageNumbersFromRenderedBreaks(body, result.Issues);
        result.Statistics.UnlocatedIssueCount = result.Issues.Count(issue => issue.PageNumber is null && IsPageLocatableIssue(issue));
    }

    /// <summary>
    /// 通过Word只读打开原稿，计算页数、问题页码和空白页；原文件不被修改或覆盖。
    /// </summary>
    private static bool TryAnalyzeWithMicrosoftWord(string filePath, BasicRuleSettings settings, AuditRunResult result, CancellationToken cancellationToken)
    {
        // A null ProgID lookup means Word is not registered; the method then reports failure
        // without throwing.
        var wordType = Type.GetTypeFromProgID("Word.Application");

        if (wordType is null)
        {
            return false;
        }

        // Declared outside the try so the finally block can close, quit and release whatever was
        // acquired before a failure.
        object? word = null;
        object? documents = null;
        object? document = null;

        try
        {
            word = Activator.CreateInstance(wordType);
            if (word is null)
            {
                return false;
            }

            dynamic app = word;
            // Runs Word hidden, with alerts and screen updates off, so that no dialog or window
            // blocks the automated session.
            app.Visible = false;
            app.DisplayAlerts = 0;
            app.ScreenUpdating = false;

            dynamic openedDocuments = app.Documents;
            documents = openedDocuments;

            // 只读打开原稿，排版结果只读取不保存。
            dynamic openedDocument = openedDocuments.Open(filePath, ConfirmConversions: false, ReadOnly: true, AddToRecentFiles: false, Visible: false, OpenAndRepair: true);
            document = openedDocument;
            // Forces layout before reading, so ComputeStatistics and the per-range page lookups
            // reflect current pagination.
            openedDocument.Repaginate();

            int pageCount = Convert.ToInt32(openedDocument.ComputeStatistics(WdStatisticPages), CultureInfo.InvariantCulture);
            // Clamped to at least 1, so a reported 0 is stored as 1. The blank-page scan below
            // still uses the raw count.
            result.Statistics.PageCount = Math.Max(1, pageCount);
            result.Statistics.PageCountSource = "Microsoft Word排版引擎";

            // Overwrites every issue's page, including ones that already had a value; an issue
            // that cannot be resolved becomes null here.
            foreach (var issue in result.Issues)
            {
                // A cancellation thrown here is caught below like any other failure, so the caller
                // then takes the Open XML path.
                cancellationToken.ThrowIfCancellationRequested();
                issue.PageNumber = TryResolveIssuePage(document!, issue);
            }

            if (settings.CheckBlankPages)
            {
                AddTrueBlankPageIssues(document!, pageCount, result, cancellationToken);
            }

            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Each teardown step has its own try, so a failure to close the document does not skip
            // Quit or the releases.
            try
            {
                if (document is not null)
                {
                    dynamic closeDocument = document;
                    closeDocument.Close(WdDoNotSaveChanges);
                }
            }
            catch
            {
            }

            try
            {
                if (word is not null)
                {
                    dynamic quitApp = word;
                    quitApp.Quit(WdDoNotSaveChanges);
                }
            }
            catch
            {
            }

            // Released in reverse order of acquisition: document, Documents collection, then the
            // application.
            ReleaseComObject(document);
            ReleaseComObject(documents);
            ReleaseComObject(word);

            // The collect, wait, collect sequence finalizes wrappers left by intermediate dynamic
            // objects such as Range and Find, so their COM references are dropped too.
            if (word is not null)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }
    }

    /// <summary>
    /// Word collections are 1-based like TargetIndex, while the locator's row, cell and paragraph
    /// indexes are 0-based and get +1. Matched structural branches return directly, even when the
    /// result is null. Only unknown types, non-positive indexes and a failed BodyImage lookup reach
    /// the text search. Any exception gives null.
    /// </summary>
    private static int? TryResolveIssuePage(dynamic document, AuditIssue issue)
    {
        try
        {
            // A null TargetType becomes empty, matches no branch and goes to the text search.
            var targetType = issue.TargetType ?? string.Empty;

            if (targetType.Equals("DocumentParagraph", StringComparison.OrdinalIgnoreCase) && issue.TargetIndex > 0)
            {
                dynamic paragraph = document.Paragraphs.Item(issue.TargetIndex);
                return ReadPageNumber(paragraph.Range);
            }
            else if (targetType.Equals("TableParagraph", StringComparison.OrdinalIgnoreCase) &&
                     issue.TargetIndex > 0 && issue.TargetSubIndex > 0)
            {
                dynamic table = document.Tables.Item(issue.TargetIndex);
                // TargetSubIndex is a 1-based index into all paragraphs within the table's range.
                dynamic paragraph = table.Range.Paragraphs.Item(issue.TargetSubIndex);
                return ReadPageNumber(paragraph.Range);
            }
            else if (targetType.Equals("TableCellParagraph", StringComparison.OrdinalIgnoreCase) && issue.TargetIndex > 0)
            {
                dynamic table = document.Tables.Item(issue.TargetIndex);
                var locator = issue.Locator;
                if (locator is not null && locator.RowIndex >= 0 && locator.CellIndex >= 0 && locator.CellParagraphIndex >= 0)
                {
                    try
                    {
                        // For example RowIndex 0 and CellIndex 2 address Cell(1, 3).
                        dynamic cell = table.Cell(locator.RowIndex + 1, locator.CellIndex + 1);
                        dynamic paragraph = cell.Range.Paragraphs.Item(locator.CellParagraphIndex + 1);
                        return ReadPageNumber(paragraph.Range);
                    }
                    catch
                    {
                        // 表内图文框或合并单元格下Cell坐标可能无法映射；退回表格整体定位。
                    }
                }

                // Used when the locator is missing, negative or unmappable. Because the page is
                // read at the range end, a table that spans pages reports its last page.
                return ReadPageNumber(table.Range);
            }
            else if (targetType.Equals("Table", StringComparison.OrdinalIgnoreCase) && issue.TargetIndex > 0)
            {
                dynamic table = document.Tables.Item(issue.TargetIndex);
                return ReadPageNumber(table.Range);
            }
            else if (targetType.Equals("Section", StringComparison.OrdinalIgnoreCase) && issue.TargetIndex > 0)
            {
                dynamic section = document.Sections.Item(issue.TargetIndex);
                return ReadPageNumber(section.Range);
            }
            else if (targetType.Equals("BodyImage", StringComparison.OrdinalIgnoreCase) && issue.TargetIndex > 0)
            {
                // 整段图片形状后紧跟题注时，再查锚点会落到题注上。优先使用图片自身锚点；无法定位再回退文字搜索。
                try
                {
                    dynamic inlineShape = document.InlineShapes.Item(issue.TargetIndex);
                    return ReadPageNumber(inlineShape.Range);
                }
                catch
                {
                    // InlineShapes.Item从1开始；索引漂移时回退文字搜索。
                }
            }

            // Text search is the last resort for types without a structural lookup.
            var searchText = ChooseSearchText(issue);
            if (string.IsNullOrWhiteSpace(searchText))
            {
                return null;
            }

            // Find runs on a duplicate of the content range. A successful Execute shrinks that
            // copy to the match, whose page is then read.
            dynamic searchRange = document.Content.Duplicate;
            dynamic find = searchRange.Find;
            find.ClearFormatting();
            // Searches forward without wrapping, ignoring case and formatting, with no wildcards.
            // Only the first occurrence is used, so repeated text maps to its earliest page.
            if (find.Execute(
                    FindText: searchText,
                    Forward: true,
                    Wrap: WdFindStop,
                    Format: false,
                    MatchCase: false,
                    MatchWholeWord: false,
                    MatchWildcards: false))
            {
                return ReadPageNumber(searchRange);
            }
        }
        catch
        {
            // 精确页码失败时回退到Open XML渲染分页标记。
        }

        return null;
    }

    private static int? ReadPageNumber(dynamic range)
    {
        try
        {
            // The active-end kind gives the page on which the range ends. Zero or a failed call
            // both yield null.
            int page = Convert.ToInt32(range.Information[WdActiveEndPageNumber], CultureInfo.InvariantCulture);
            return page > 0 ? page : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Candidates are tried in order: anchor, highlight, then source text. The first one with at
    /// least two characters after normalizing wins and is cut to 180 characters; a 300-character
    /// text searches only its first 180.
    /// </summary>
    private static string ChooseSearchText(AuditIssue issue)
    {
        foreach (var candidate in new[] { issue.AnchorText, issue.HighlightText, issue.SourceText })
        {
            var normalized = NormalizeSearchText(candidate);
            if (normalized.Length >= 2)
            {
                return normalized.Length <= 180 ? normalized : normalized[..180];
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Removes carriage returns, line feeds and the ellipsis character, then trims. Null gives an
    /// empty string, which the length check above rejects.
    /// </summary>
    private static string NormalizeSearchText(string? value)
    {
        return (value ?? string.Empty)
            .Replace("\r", string.Empty)
            .Replace("\n", string.Empty)
            .Replace("…", string.Empty)
            .Trim();
    }

    /// <summary>
    /// Each page's range runs from its first character to one before the next page's first
    /// character. The last page runs to the content end. A page failing in Word is skipped.
    /// </summary>
    private static void AddTrueBlankPageIssues(dynamic document, int pageCount, AuditRunResult result, CancellationToken cancellationToken)
    {
        for (var page = 1; page <= pageCount; page++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                dynamic firstCharacter = document.GoTo(What: 1, Which: 1, Count: page);
                int pageStart = Convert.ToInt32(firstCharacter.Start, CultureInfo.InvariantCulture);
                int pageEnd;

                if (page < pageCount)
                {
                    dynamic nextCharacter = document.GoTo(What: 1, Which: 1, Count: page + 1);
                    // Max keeps the end from falling before the start when the next page starts at
                    // the same position.
                    pageEnd = Math.Max(pageStart, Convert.ToInt32(nextCharacter.Start, CultureInfo.InvariantCulture) - 1);
                }
                else
                {
                    pageEnd = Convert.ToInt32(document.Content.End, CultureInfo.InvariantCulture);
                }

                dynamic range = document.Range(Start: pageStart, End: pageEnd);
                string pageText = Convert.ToString(range.Text, CultureInfo.InvariantCulture) ?? string.Empty;
                // Whitespace is ignored, as are the characters Word uses for cell ends, page
                // breaks and manual line breaks. A page holding only these counts as having no
                // text.
                var hasVisibleText = pageText.Any(character => !char.IsWhiteSpace(character) && character != '\u0007' && character != '\u000C' && character != '\u000B');
                bool hasTable = Convert.ToInt32(range.Tables.Count, CultureInfo.InvariantCulture) > 0;
                bool hasInlineShape = Convert.ToInt32(range.InlineShapes.Count, CultureInfo.InvariantCulture) > 0;
                // Floating shapes are not part of the range text, so they are checked separately
                // through their anchor page.
                bool hasFloatingShape = PageHasFloatingShape(document, page);

                if (!hasVisibleText && !hasTable && !hasInlineShape && !hasFloatingShape)
                {
                    // The page is set directly on the new issue, and the Document target type
                    // keeps it out of the unlocated count.
                    result.Issues.Add(new AuditIssue
                    {
                        Severity = AuditIssueSeverity.Format,
                        Category = "空白页",
                        PageNumber = page,
                        Location = $"第{page}页",
                        Message = $"发现真正的空白页：第{page}页没有可见文字、表格或图片。",
                        Expected = "无空白页",
                        Actual = "空白页",
                        TargetType = "Document"
                    });
                }
            }
            catch
            {
                // 单页解析失败不影响其余问题页码和整体页数计算。
            }
        }
    }

    /// <summary>
    /// Scans every shape for each page and matches on the page where the shape's anchor range ends.
    /// An unreadable anchor becomes 0 and never matches, and any exception counts as no shape.
    /// </summary>
    private static bool PageHasFloatingShape(dynamic document, int pageNumber)
    {
        try
        {
            int shapeCount = Convert.ToInt32(document.Shapes.Count, CultureInfo.InvariantCulture);
            for (var index = 1; index <= shapeCount; index++)
            {
                dynamic shape = document.Shapes.Item(index);
                int? shapePage = ReadPageNumber(shape.Anchor);
                if ((shapePage ?? 0) == pageNumber)
                {
                    return true;
                }
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Opens the file read-only and disposes it on exit. Any failure leaves the result as it was,
    /// apart from changes made before the throw.
    /// </summary>
    private static void TryAnalyzeWithOpenXml(string filePath, BasicRuleSettings settings, AuditRunResult result)
    {
        try
        {
            using var document = WordprocessingDocument.Open(filePath, false);
            var mainPart = document.MainDocumentPart;
            var body = mainPart?.Document?.Body;

            if (mainPart is null || body is null)
            {
                return;
            }

            // The stored Pages property is preferred, but only when it is positive; zero or
            // missing falls to marker counting.
            var extendedPages = ReadExtendedPageCount(document);
            if (extendedPages is > 0)
            {
                result.Statistics.PageCount = extendedPages.Value;
                result.Statistics.PageCountSource = "Word文档属性（可能在重新分页前略有误差）";
            }
            else
            {
                var breaks = body.Descendants<LastRenderedPageBreak>().Count();
                var plainBreaks = body.Descendants<Break>().Count(item => item.Type?.Value == BreakValues.Page);
                // For example, 4 rendered markers and 2 manual page breaks give max(4, 2) + 1 = 5
                // pages.
                var estimatedPages = Math.Max(breaks, plainBreaks) + 1;
                result.Statistics.PageCount = Math.Max(1, estimatedPages);
                result.Statistics.PageCountSource = "Open XML分页标记估算";
            }

            ApplyPageNumbersFromRenderedBreaks(body, result.Issues);

            if (settings.CheckBlankPages)
            {
                // The suspected-blank-page check is delegated and runs without cancellation.
                BasicRequirementAuditService.AuditSuspectedBlankPages(body, settings, result, CancellationToken.None);
            }
        }
        catch
        {
            // 页码只是全文统计增强项。无法解析时不阻断常规格式审核。
        }
    }

    /// <summary>
    /// Same steps as the path overload, but on a document the caller opened and will dispose;
    /// nothing is disposed here.
    /// </summary>
    private static void TryAnalyzeWithOpenXml(WordprocessingDocument document, BasicRuleSettings settings, AuditRunResult result)
    {
        try
        {
            var mainPart = document.MainDocumentPart;
            var body = mainPart?.Document?.Body;

            if (mainPart is null || body is null)
            {
                return;
            }

            var extendedPages = ReadExtendedPageCount(document);
            if (extendedPages is > 0)
            {
                result.Statistics.PageCount = extendedPages.Value;
                result.Statistics.PageCountSource = "Word文档属性（可能在重新分页前略有误差）";
            }
            else
            {
                var breaks = body.Descendants<LastRenderedPageBreak>().Count();
                var plainBreaks = body.Descendants<Break>().Count(item => item.Type?.Value == BreakValues.Page);
                var estimatedPages = Math.Max(breaks, plainBreaks) + 1;
                result.Statistics.PageCount = Math.Max(1, estimatedPages);
                result.Statistics.PageCountSource = "Open XML分页标记估算";
            }

            ApplyPageNumbersFromRenderedBreaks(body, result.Issues);

            if (settings.CheckBlankPages)
            {
                BasicRequirementAuditService.AuditSuspectedBlankPages(body, settings, result, CancellationToken.None);
            }
        }
        catch
        {
            // 页码是统计增强项；宿主已打开文档无法补 Open XML 时不影响常规格式问题。
        }
    }

    /// <summary>
    /// Opens the file read-only just to fill pages Word left null; the page count is not touched.
    /// </summary>
    private static void TryAssignMissingPageNumbersWithOpenXml(string filePath, AuditRunResult result)
    {
        try
        {
            using var document = WordprocessingDocument.Open(filePath, false);
            var body = document.MainDocumentPart?.Document?.Body;
            if (body is not null)
            {
                ApplyPageNumbersFromRenderedBreaks(body, result.Issues);
            }
        }
        catch
        {
            // 页码补齐失败不影响问题保留。
        }
    }

    /// <summary>
    /// Finds the first element named Pages by local name, ignoring namespaces. A missing part,
    /// missing element or unparseable value gives null.
    /// </summary>
    private static int? ReadExtendedPageCount(WordprocessingDocument document)
    {
        if (document.ExtendedFilePropertiesPart is null)
        {
            return null;
        }

        try
        {
            using var stream = document.ExtendedFilePropertiesPart.GetStream(FileMode.Open, FileAccess.Read);
            var xml = System.Xml.Linq.XDocument.Load(stream);
            var pages = xml.Descendants().FirstOrDefault(element => element.Name.LocalName == "Pages")?.Value;
            return int.TryParse(pages, out var value) ? value : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Maps every paragraph, including ones inside tables, in document order to the page it starts
    /// on. The current page is recorded before that paragraph's breaks are added. Example:
    /// paragraph 1 has no marker and gets page 1. Paragraph 2 holds one marker, gets page 1 and
    /// moves the counter to 2, so paragraph 3 gets page 2.
    /// </summary>
    private static void ApplyPageNumbersFromRenderedBreaks(Body body, IEnumerable<AuditIssue> issues)
    {
        var paragraphs = body.Descendants<Paragraph>().ToList();
        var paragraphPageMap = new Dictionary<Paragraph, int>();
        var currentPage = 1;

        foreach (var paragraph in paragraphs)
        {
            paragraphPageMap[paragraph] = currentPage;
            // A paragraph's breaks count as the larger of its rendered markers and its manual page
            // breaks, not their sum.
            currentPage += Math.Max(
                paragraph.Descendants<LastRenderedPageBreak>().Count(),
                paragraph.Descendants<Break>().Count(item => item.Type?.Value == BreakValues.Page));
        }

        foreach (var issue in issues.Where(item => item.PageNumber is null))
        {
            Paragraph? paragraph = null;

            if (issue.TargetType.Equals("DocumentParagraph", StringComparison.OrdinalIgnoreCase) && issue.TargetIndex > 0)
            {
                paragraph = GetOneBased(paragraphs, issue.TargetIndex);
            }
            else if (issue.TargetType.Equals("TableParagraph", StringComparison.OrdinalIgnoreCase) &&
                     issue.TargetIndex > 0 && issue.TargetSubIndex > 0)
            {
                var table = GetOneBased(body.Descendants<Table>().ToList(), issue.TargetIndex);
                // Only table paragraphs with non-whitespace text are counted when applying
                // TargetSubIndex.
                paragraph = table is null ? null : GetOneBased(table.Descendants<Paragraph>().Where(p => !string.IsNullOrWhiteSpace(GetParagraphText(p))).ToList(), issue.TargetSubIndex);
            }
            else if (issue.TargetType.Equals("TableCellParagraph", StringComparison.OrdinalIgnoreCase) && issue.TargetIndex > 0)
            {
                var table = GetOneBased(body.Descendants<Table>().ToList(), issue.TargetIndex);
                var locator = issue.Locator;
                if (table is not null && locator is not null && locator.RowIndex >= 0 && locator.CellIndex >= 0 && locator.CellParagraphIndex >= 0)
                {
                    // Rows and cells are direct children only, so rows of nested tables are not
                    // counted.
                    var row = GetOneBased(table.Elements<TableRow>().ToList(), locator.RowIndex + 1);
                    var cell = row is null ? null : GetOneBased(row.Elements<TableCell>().ToList(), locator.CellIndex + 1);
                    paragraph = cell is null ? null : GetOneBased(cell.Elements<Paragraph>().ToList(), locator.CellParagraphIndex + 1);
                }
            }
            else
            {
                // All other types, including Table, Section and BodyImage, use text matching. The
                // first paragraph wins if its text contains the anchor or is contained in it,
                // ignoring case. So the paragraph "overview" matches the anchor "Project
                // overview".
                var anchor = ChooseSearchText(issue);
                if (!string.IsNullOrWhiteSpace(anchor))
                {
                    paragraph = paragraphs.FirstOrDefault(item =>
                    {
                        var text = GetParagraphText(item);
                        return !string.IsNullOrWhiteSpace(text) &&
                               (text.Contains(anchor, StringComparison.OrdinalIgnoreCase) || anchor.Contains(text, StringComparison.OrdinalIgnoreCase));
                    });
                }
            }

            // Every paragraph found under the body is in the map; the lookup guards the null
            // result of a failed match.
            if (paragraph is not null && paragraphPageMap.TryGetValue(paragraph, out var pageNumber))
            {
                issue.PageNumber = pageNumber;
            }
        }
    }

    /// <summary>
    /// When disabled, CountedPageCount is left unset and no issue is added.
    /// </summary>
    private static void ApplyPageCountRule(BasicRuleSettings settings, AuditRunResult result)
    {
        if (!settings.CheckPageCount)
        {
            return;
        }

        // Defaults: 50 maximum pages, 1 cover page when covers are excluded, 0 contents pages.
        // Example: 58 total, 1 cover and 3 contents pages give 54 counted pages; 54 is over 50, so
        // a serious issue is added.
        var maxPages = ParseNonNegativeInt(settings.MaximumPageCount, 50);
        var coverPages = settings.ExcludeCoverPages ? ParseNonNegativeInt(settings.CoverPageCount, 1) : 0;
        var tocPages = settings.ExcludeTocPages ? ParseNonNegativeInt(settings.TocPageCount, 0) : 0;

        if (result.Statistics.PageCount <= 0)
        {
            result.Issues.Add(new AuditIssue
            {
                Severity = AuditIssueSeverity.Tip,
                Category = "篇幅检查",
                Location = "全文",
                Message = "无法获得可靠的最终排版页数，请在安装Microsoft Word的电脑上重新审核或人工核对篇幅。",
                Expected = $"不超过{maxPages}页",
                Actual = "页数未知",
                TargetType = "Document"
            });
            return;
        }

        // Clamped at 0 when exclusions exceed the total.
        var countedPages = Math.Max(0, result.Statistics.PageCount - coverPages - tocPages);
        result.Statistics.CountedPageCount = countedPages;

        if (countedPages > maxPages)
        {
            result.Issues.Add(new AuditIssue
            {
                Severity = AuditIssueSeverity.Serious,
                Category = "篇幅检查",
                Location = "全文",
                Message = $"要求计入篇幅的技术方案不超过{maxPages}页，当前为{countedPages}页。",
                Expected = $"不超过{maxPages}页",
                Actual = $"总页数{result.Statistics.PageCount}页，扣除封面{coverPages}页、目录{tocPages}页后计{countedPages}页",
                SourceText = result.Statistics.PageCountSource,
                TargetType = "Document"
            });
        }
    }

    /// <summary>
    /// Header, footer and whole-document issues have no body position, so they never count as
    /// unlocated.
    /// </summary>
    private static bool IsPageLocatableIssue(AuditIssue issue)
    {
        var targetType = issue.TargetType ?? string.Empty;
        return !targetType.Equals("HeaderParagraph", StringComparison.OrdinalIgnoreCase)
               && !targetType.Equals("FooterParagraph", StringComparison.OrdinalIgnoreCase)
               && !targetType.Equals("HeaderImage", StringComparison.OrdinalIgnoreCase)
               && !targetType.Equals("FooterImage", StringComparison.OrdinalIgnoreCase)
               && !targetType.Equals("Document", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims before parsing; " 40 " gives 40, while "-3" or non-numeric text gives the default.
    /// </summary>
    private static int ParseNonNegativeInt(string? value, int defaultValue)
    {
        return int.TryParse(value?.Trim(), out var number) && number >= 0 ? number : defaultValue;
    }

    /// <summary>
    /// Converts a 1-based index. Zero, negative or past-the-end indexes give null instead of
    /// throwing.
    /// </summary>
    private static T? GetOneBased<T>(IReadOnlyList<T> items, int index) where T : class
    {
        var zeroBased = index - 1;
        return zeroBased >= 0 && zeroBased < items.Count ? items[zeroBased] : null;
    }

    /// <summary>
    /// Joins only the Text elements, so tabs and breaks add nothing to the compared text.
    /// </summary>
    private static string GetParagraphText(Paragraph paragraph)
    {
        return string.Concat(paragraph.Descendants<Text>().Select(text => text.Text));
    }

    /// <summary>
    /// Null and non-COM values are ignored. FinalReleaseComObject drops every reference the wrapper
    /// holds, and errors are swallowed.
    /// </summary>
    private static void ReleaseComObject(object? value)
    {
        if (value is null || !Marshal.IsComObject(value))
        {
            return;
        }

        try
        {
            Marshal.FinalReleaseComObject(value);
        }
        catch
        {
        }
    }
}
