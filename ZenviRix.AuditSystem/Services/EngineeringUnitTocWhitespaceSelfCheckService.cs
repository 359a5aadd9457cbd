/*
 * Builds a Word sample with engineering units, table-of-contents structures and whitespace cases,
 * audits it, and writes a pass/fail report. Run creates the sample in a timestamped folder and
 * hashes it. AuditSample then opens it read-only and runs the table font, basic space, other,
 * structural, entity and revision audits against one shared index. The numbered assertions inspect
 * the resulting AuditBundle through small lookup helpers. The sample is then audited four more
 * times, so that five sorted issue signatures, five issue counts and the file hash can be compared
 * for stability.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

public static class EngineeringUnitTocWhitespaceSelfCheckService
{
    /// <summary>
    /// Must equal the number of Assert calls in Run, currently 20 unit, 9 classification, 8
    /// whitespace, 2 other and 1 stability check; a mismatch forces the run to report failure.
    /// </summary>
    private const int ExpectedCount = 40;

    /// <summary>
    /// Returns the assertion total, the passed count, the numbered detail lines, the sample path,
    /// the report path and the five issue counts.
    /// </summary>
    public static EngineeringUnitTocWhitespaceSelfCheckResult Run(string diagnosticsDirectory)
    {
        var details = new List<string>();
        var passed = 0;
        // Local helper that closes over details and passed; each call appends exactly one numbered
        // line, so the final details.Count equals the number of assertions made.
        void Assert(string group, string name, Func<bool> assertion)
        {
            bool result;
            // An exception thrown by the assertion, for example a null issue or an empty First()
            // lookup, is recorded as a failure with its type and message and never increments
            // passed.
            try { result = assertion(); } catch (Exception exception) { result = false; details.Add($"{details.Count + 1}. [{group}] {name}：失败（{exception.GetType().Name}: {exception.Message}）"); return; }
            details.Add($"{details.Count + 1}. [{group}] {name}：{(result ? "通过" : "失败")}");
            if (result) passed++;
        }

        // Millisecond precision in the folder name keeps back-to-back runs from writing into the
        // same directory.
        var directory = Path.Combine(diagnosticsDirectory, "EngineeringUnitTocWhitespace_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
        Directory.CreateDirectory(directory);
        var sample = Path.Combine(directory, "EngineeringUnitAndTocWhitespace.docx");
        var report = Path.Combine(directory, "SelfCheckReport.txt");
        CreateSample(sample);
        // Hashed right after creation and before any audit, so the stability assertion can show
        // that the read-only audits leave the file bytes unchanged.
        var originalHash = Hash(sample);

        // The bundle keeps the document open for the rest of Run; Body, Index and Resolver all
        // point into it, so it is disposed only when Run exits.
        using var bundle = AuditSample(sample);
        // The table paragraph is three runs "3m", a font-less superscript "³" and "全部宋体";
        // FindParagraph matches their joined text, and the resolver returns one entry per visible
        // character.
        var correctCharacters = bundle.Resolver.ResolveVisibleCharacterFormatting(FindParagraph(bundle.Body, "3m³全部宋体"), documentIndex: bundle.Index);
        // Single throws unless exactly one resolved character is "³", which makes the later checks
        // on correctSuperscript depend on the resolver splitting per character.
        var correctSuperscript = correctCharacters.Single(item => item.Character == "³");
        var styleCharacters = bundle.Resolver.ResolveVisibleCharacterFormatting(FindParagraph(bundle.Body, "cm³字符样式"), documentIndex: bundle.Index);

        Assert("工程单位", "3m³连续范围能够识别", () => EngineeringUnitFormattingService.FindRanges("3m³").Single().Text == "3m³");
        Assert("工程单位", "m²和m³均能够识别", () => EngineeringUnitFormattingService.FindRanges("m² m³").Count == 2);
        Assert("工程单位", "mm²、mm³、cm²、cm³均能够识别", () => EngineeringUnitFormattingService.FindRanges("mm² mm³ cm² cm³").Count == 4);
        Assert("工程单位", "㎡和㎥均能够识别", () => EngineeringUnitFormattingService.FindRanges("㎡ ㎥").Count == 2);
        Assert("工程单位", "DN100、PE100、SDR17仍按通用单位模式识别", () => EngineeringUnitFormattingService.FindRanges("DN100 PE100 SDR17").Count == 3);
        Assert("工程单位", "3m³全部宋体时有效字体均为宋体", () => correctCharacters.All(item => EffectiveFormattingResolver.FontNamesEqual(item.FontName, "宋体")));
        Assert("工程单位", "³没有直接字体时继承相邻m的有效字体", () => correctSuperscript.IsAdjacentUnitInheritance && EffectiveFormattingResolver.FontNamesEqual(correctSuperscript.FontName, "宋体"));
        Assert("工程单位", "相邻单位继承记录来源元数据", () => correctSuperscript.FontSlotSource.SourceType == "AdjacentUnitInheritance" && correctSuperscript.FontSlotSource.IsInherited);
        Assert("工程单位", "相邻单位继承保留精确字符范围", () => correctSuperscript.Character == "³" && correctSuperscript.CharacterLength == 1 && correctSuperscript.Locator is { CharacterLength: 1 });
        Assert("工程单位", "³明确设置Calibri时仍能检测", () => FindTableIssue(bundle, "m³显式错误", "³") != null);
        // If FindTableIssue returns null, the dereference throws and Assert records the check as a
        // failure rather than crashing the run.
        Assert("工程单位", "³明确错误只高亮³", () => { var issue = FindTableIssue(bundle, "m³显式错误", "³"); return issue.HighlightText == "³" && issue.CharacterLength == 1; });
        Assert("工程单位", "m明确设置Calibri时仍能检测", () => FindTableIssue(bundle, "m显式错误", "m") != null);
        Assert("工程单位", "m明确错误只高亮m", () => { var issue = FindTableIssue(bundle, "m显式错误", "m"); return issue.HighlightText == "m" && issue.CharacterLength == 1; });
        Assert("工程单位", "m²正确宋体不误报", () => !HasTableIssue(bundle, "m²正确"));
        Assert("工程单位", "㎡与㎥正确宋体不误报", () => !HasTableIssue(bundle, "㎡㎥正确"));
        Assert("工程单位", "字符样式来源的cm³能够连续继承", () => styleCharacters.Single(item => item.Character == "³").IsAdjacentUnitInheritance && styleCharacters.All(item => EffectiveFormattingResolver.FontNamesEqual(item.FontName, "宋体")));
        Assert("工程单位", "正文工程单位复用统一解析器", () => AllCharactersUseFont(bundle, "正文10m²宋体", "宋体"));
        Assert("工程单位", "标题工程单位复用统一解析器", () => AllCharactersUseFont(bundle, "标题3m³宋体", "宋体"));
        // Passed as a method group; it builds its own in-memory document instead of using the
        // shared bundle.
        Assert("工程单位", "全部来源缺失的Word默认回退不生成正式字体问题", FallbackDoesNotCreateIssue);
        // Exactly two table issues are expected, one for the Calibri "³" row and one for the
        // Calibri "m" row, both of whose source text contains "显式错误".
        Assert("工程单位", "不存在工程单位白名单，显式m和³错误均保留", () => bundle.TableFontIssues.Count(issue => issue.SourceText.Contains("显式错误", StringComparison.Ordinal)) == 2);

        Assert("目录分类", "TOC 1样式识别", () => Region(bundle, "TOC1单 空格").TocLevel == 1);
        Assert("目录分类", "TOC 9样式识别", () => Region(bundle, "TOC9目录项").TocLevel == 9);
        Assert("目录分类", "目录1样式识别", () => Region(bundle, "目录1目录项").TocLevel == 1);
        Assert("目录分类", "目录9样式识别", () => Region(bundle, "目录9目录项").TocLevel == 9);
        Assert("目录分类", "TOC复杂域结果识别", () => Region(bundle, "TOC域  结果").IsInsideTocField);
        Assert("目录分类", "PAGEREF结构识别", () => Region(bundle, "PAGEREF目录项").HasPagerefStructure);
        Assert("目录分类", "目录内容控件识别", () => Region(bundle, "内容控件\u3000目录").IsInsideTocContentControl);
        Assert("目录分类", "_Toc超链接识别", () => Region(bundle, "目录超链接").HasTocHyperlink);
        Assert("目录分类", "普通点线正文不被猜测为目录", () => !Region(bundle, "普通正文........1").IsInToc);

        Assert("目录空白", "自动目录单个普通空格不报告", () => !HasSpaceIssue(bundle, "TOC1单 空格"));
        Assert("目录空白", "自动目录连续普通空格不报告", () => !HasSpaceIssue(bundle, "TOC连续  空格"));
        Assert("目录空白", "自动目录Tab不报告", () => !HasSpaceIssue(bundle, "目录Tab项"));
        Assert("目录空白", "自动目录点状前导符不报告", () => !HasSpaceIssue(bundle, "点状前导"));
        Assert("目录空白", "页码前定位空白不报告", () => !HasSpaceIssue(bundle, "页码前定位"));
        Assert("目录空白", "目录内容控件全角结构空白不报告", () => !HasSpaceIssue(bundle, "内容控件\u3000目录"));
        Assert("目录空白", "正文普通空格继续审核", () => HasSpaceIssue(bundle, "正文 有空格"));
        Assert("目录空白", "表格普通空格继续审核", () => HasSpaceIssue(bundle, "表格 有空格"));

        Assert("目录其他审核", "目录企业名称与人员姓名继续检测", () => bundle.Entities.Entities.Any(item => item.OriginalText.Contains("某某建设有限公司", StringComparison.Ordinal)) && bundle.Entities.Entities.Any(item => item.Category == EntityCategory.PersonName && item.OriginalText == "张三"));
        // Combines four independent audits on TOC-styled paragraphs: hidden text from the Vanish
        // run, the tracked insertion rule, the existing-comment source from AddTocComment, and the
        // Calibri run flagged by the TOC font check.
        Assert("目录其他审核", "目录隐藏文字、修订、原始批注和字体继续审核", () => bundle.OtherIssues.Any(issue => issue.Message.Contains("隐藏", StringComparison.Ordinal)) && bundle.Revisions.Any(item => item.MatchedRuleId == "IDENTITY_REVISION_TRACE") && bundle.Revisions.Any(item => item.DetectionSource == "ExistingWordComment") && bundle.TocFormatIssues.Any(issue => issue.Message.Contains("目录字体", StringComparison.Ordinal)));

        // The first audit counts as run one, and the loop adds four fresh audits, giving five
        // signatures and five counts in total.
        var signatures = new List<string> { Signature(bundle) };
        var repeatedIssueCounts = new List<int> { bundle.TotalIssueCount };
        for (var repeat = 1; repeat < 5; repeat++)
        {
            // Each repeated bundle reopens the file read-only and is disposed at the end of its
            // iteration, so at most two documents are open at once.
            using var repeated = AuditSample(sample);
            signatures.Add(Signature(repeated));
            repeatedIssueCounts.Add(repeated.TotalIssueCount);
        }
        // All five signatures must match exactly, all five counts must match, and the file hash
        // must still equal the value taken before auditing.
        Assert("稳定性", "同一文件连续5次结果一致且原Word Hash不变", () => signatures.Distinct(StringComparer.Ordinal).Count() == 1 && repeatedIssueCounts.Distinct().Count() == 1 && Hash(sample) == originalHash);

        // This check runs before the mismatch line is appended, so that extra line does not affect
        // the comparison.
        var countPassed = details.Count == ExpectedCount;
        if (!countPassed) details.Add($"断言数量错误：期望{ExpectedCount}，实际{details.Count}。");
        // The report is UTF-8 without a byte-order mark: header lines, a blank line, then every
        // numbered detail in assertion order.
        File.WriteAllLines(report, new[] { "v13 工程单位字体及目录空白字符专项回归", "结果：" + ((countPassed && passed == ExpectedCount) ? "通过" : "失败"), $"通过：{passed}/{ExpectedCount}", "连续5次问题数：" + string.Join(",", repeatedIssueCounts), "样例SHA-256：" + originalHash, string.Empty }.Concat(details), new UTF8Encoding(false));
        // When the assertion count is wrong, passed is capped at ExpectedCount − 1, so 40 of 40
        // can never be returned for a mismatched run.
        return new EngineeringUnitTocWhitespaceSelfCheckResult(ExpectedCount, countPassed ? passed : Math.Min(passed, ExpectedCount - 1), details, sample, report, repeatedIssueCounts);
    }

    /// <summary>
    /// Holds one open document together with every audit output taken from it; disposing the bundle
    /// closes the document, after which Body, Index and Resolver must not be used.
    /// </summary>
    private sealed class AuditBundle : IDisposable
    {
        public AuditBundle(WordprocessingDocument document, MainDocumentPart mainPart, Body body, DocumentAuditIndex index, EffectiveFormattingResolver resolver, IReadOnlyList<AuditIssue> tableFontIssues, IReadOnlyList<AuditIssue> spaceIssues, IReadOnlyList<AuditIssue> otherIssues, IReadOnlyList<AuditIssue> tocFormatIssues, EntityDetectionResult entities, IReadOnlyList<DetectedEntity> revisions)
        {
            Document = document; MainPart = mainPart; Body = body; Index = index; Resolver = resolver; TableFontIssues = tableFontIssues; SpaceIssues = spaceIssues; OtherIssues = otherIssues; TocFormatIssues = tocFormatIssues; Entities = entities; Revisions = revisions;
        }

        public WordprocessingDocument Document { get; }
        public MainDocumentPart MainPart { get; }
        public Body Body { get; }
        public DocumentAuditIndex Index { get; }
        public EffectiveFormattingResolver Resolver { get; }
        public IReadOnlyList<AuditIssue> TableFontIssues { get; }
        public IReadOnlyList<AuditIssue> SpaceIssues { get; }
        public IReadOnlyList<AuditIssue> OtherIssues { get; }
        public IReadOnlyList<AuditIssue> TocFormatIssues { get; }
        public EntityDetectionResult Entities { get; }
        public IReadOnlyList<DetectedEntity> Revisions { get; }
        /// <summary>
        /// Sums all six result lists; used both as the per-run figure in the report and in the
        /// stability comparison.
        /// </summary>
        public int TotalIssueCount => TableFontIssues.Count + SpaceIssues.Count + OtherIssues.Count + TocFormatIssues.Count + Entities.Entities.Count + Revisions.Count;
        public void Dispose() => Document.Dispose();
    }

    /// <summary>
    /// The one index and resolver built here are shared by every audit. The character scan is built
    /// once and fed to both OtherRequirementAuditService and entity detection, so it must exist
    /// before either runs.
    /// </summary>
    private static AuditBundle AuditSample(string path)
    {
        // The second argument opens the package non-editable, which is what lets the stability
        // check expect an unchanged hash.
        var document = WordprocessingDocument.Open(path, false);
        var mainPart = document.MainDocumentPart!;
        var body = mainPart.Document!.Body!;
        var index = DocumentAuditIndexBuilder.Build(document);
        var resolver = EffectiveFormattingResolver.GetOrCreate(mainPart);

        var tableResult = new AuditRunResult();
        // Only the font-name check is enabled, with 宋体 as the required font, so TableFontIssues
        // holds font findings for table cells.
        TableFormatAuditService.Audit(mainPart, body, new TableRuleSettings { CheckFontName = true, FontName = "宋体" }, tableResult, System.Threading.CancellationToken.None, index, false);
        var spaceResult = new AuditRunResult();
        BasicRequirementAuditService.Audit(body, new BasicRuleSettings { CheckContinuousSpaces = true }, spaceResult, System.Threading.CancellationToken.None, index);
        var otherSettings = new OtherRuleSettings { CheckHiddenText = true, CheckComments = true, CheckTrackedChanges = true };
        var otherResult = new AuditRunResult();
        var scan = new CharacterClassificationService().Scan(index, otherSettings, System.Threading.CancellationToken.None);
        OtherRequirementAuditService.Audit(document, mainPart, body, otherSettings, otherResult, System.Threading.CancellationToken.None, index, scan);
        // Only the TOC font check is set, so TocFormatIssues holds TOC font findings, such as the
        // Calibri run in the TOC1 paragraph.
        var tocRules = new AuditRuleSet(); tocRules.Other.CheckTocFontName = true; tocRules.Other.TocFontName = "宋体";
        var tocResult = new AuditRunResult();
        StructuralAndMetadataAuditService.Audit(document, mainPart, body, tocRules, tocResult, System.Threading.CancellationToken.None, index);
        var entitySettings = new EntityRuleSettings { EnableEntityDetection = true, EnableLocalModel = false, CheckCompanyNames = true, CheckPersonNames = true, CheckRevisionTraces = true, CheckExistingComments = true };
        // The async detection is awaited synchronously with the local model disabled, keeping the
        // output repeatable across the five runs.
        var entities = new EntityDetectionService().DetectAsync(scan, entitySettings, null, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
        var revisions = RevisionTraceAuditService.Detect(document, index, entitySettings);
        return new AuditBundle(document, mainPart, body, index, resolver, tableResult.Issues, spaceResult.Issues, otherResult.Issues, tocResult.Issues, entities, revisions);
    }

    /// <summary>
    /// Builds an in-memory document with no styles part and no run properties. A lone "Q" in a
    /// table cell therefore has no font from any source, and the check passes only if the resolver
    /// reports no confirmed font and the table audit raises zero issues.
    /// </summary>
    private static bool FallbackDoesNotCreateIssue()
    {
        using var stream = new MemoryStream();
        using var document = WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document, true);
        var mainPart = document.AddMainDocumentPart();
        var paragraph = new Paragraph(new Run(new Text("Q")));
        var body = new Body(new Table(new TableRow(new TableCell(paragraph))));
        mainPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document(body);
        var index = DocumentAuditIndexBuilder.Build(document);
        var resolver = EffectiveFormattingResolver.GetOrCreate(mainPart);
        var resolved = resolver.ResolveVisibleCharacterFormatting(paragraph, documentIndex: index).Single();
        var result = new AuditRunResult();
        TableFormatAuditService.Audit(mainPart, body, new TableRuleSettings { CheckFontName = true, FontName = "宋体" }, result, System.Threading.CancellationToken.None, index, false);
        return !resolved.HasConfirmedFont && result.Issues.Count == 0;
    }

    /// <summary>
    /// Matches a substring of SourceText and an exact HighlightText, and returns null when nothing
    /// matches, so callers can test existence or inspect the highlight.
    /// </summary>
    private static AuditIssue? FindTableIssue(AuditBundle bundle, string source, string character)
        => bundle.TableFontIssues.FirstOrDefault(issue => issue.SourceText.Contains(source, StringComparison.Ordinal) && issue.HighlightText == character);

    private static bool HasTableIssue(AuditBundle bundle, string source)
        => bundle.TableFontIssues.Any(issue => issue.SourceText.Contains(source, StringComparison.Ordinal));

    /// <summary>
    /// Maps text to the first paragraph node that contains it, then matches space issues by NodeId;
    /// returns false when no node contains the text.
    /// </summary>
    private static bool HasSpaceIssue(AuditBundle bundle, string source)
    {
        var node = bundle.Index.ParagraphNodes.FirstOrDefault(item => item.OriginalText.Contains(source, StringComparison.Ordinal));
        return node != null && bundle.SpaceIssues.Any(issue => issue.NodeId == node.NodeId);
    }

    private static bool AllCharactersUseFont(AuditBundle bundle, string text, string font)
    {
        var paragraph = FindParagraph(bundle.Body, text);
        var resolved = bundle.Resolver.ResolveVisibleCharacterFormatting(paragraph, documentIndex: bundle.Index);
        return resolved.All(item => EffectiveFormattingResolver.FontNamesEqual(item.FontName, font));
    }

    /// <summary>
    /// Copies the node's own classification fields, but HasTocHyperlink is derived here: the node's
    /// SourcePart must end in "Toc" and the element must contain a hyperlink whose anchor starts
    /// with "_Toc". First throws when no paragraph matches, and Assert then records a failure.
    /// </summary>
    private static DocumentRegionClassification Region(AuditBundle bundle, string text)
    {
        var node = bundle.Index.ParagraphNodes.First(item => item.OriginalText.Contains(text, StringComparison.Ordinal));
        return new DocumentRegionClassification
        {
            RegionType = node.RegionType,
            IsTocEntry = node.IsTocEntry,
            TocLevel = node.TocLevel,
            StyleId = node.StyleId,
            StyleName = node.StyleName,
            IsInsideTocField = node.IsInsideTocField,
            IsInsideTocContentControl = node.IsInsideTocContentControl,
            HasPagerefStructure = node.HasPagerefStructure,
            HasTocHyperlink = node.SourcePart.EndsWith("Toc", StringComparison.OrdinalIgnoreCase) && (node.Element?.Descendants<Hyperlink>().Any(link => (link.Anchor?.Value ?? string.Empty).StartsWith("_Toc", StringComparison.OrdinalIgnoreCase)) ?? false)
        };
    }

    /// <summary>
    /// Builds an order-independent fingerprint. Each item becomes a prefixed string such as
    /// "I:rule:node:3:1:Calibri", "E:…" or "R:…", and the strings are sorted ordinally before
    /// joining, so two runs match only if they report the same items at the same positions.
    /// </summary>
    private static string Signature(AuditBundle bundle)
    {
        var issues = bundle.TableFontIssues.Concat(bundle.SpaceIssues).Concat(bundle.OtherIssues).Concat(bundle.TocFormatIssues).Select(issue => $"I:{issue.RuleId}:{issue.NodeId}:{issue.CharacterStart}:{issue.CharacterLength}:{issue.Actual}");
        var entities = bundle.Entities.Entities.Select(entity => $"E:{entity.Category}:{entity.NodeId}:{entity.CharacterStart}:{entity.CharacterLength}");
        var revisions = bundle.Revisions.Select(entity => $"R:{entity.MatchedRuleId}:{entity.NodeId}:{entity.CharacterStart}:{entity.CharacterLength}");
        return string.Join("|", issues.Concat(entities).Concat(revisions).OrderBy(value => value, StringComparer.Ordinal));
    }

    /// <summary>
    /// Joins only Text elements, so TabChar and field-code runs are skipped; "3m" + "³" + "全部宋体"
    /// gives "3m³全部宋体". Throws if no paragraph's joined text equals the argument exactly.
    /// </summary>
    private static Paragraph FindParagraph(Body body, string text)
        => body.Descendants<Paragraph>().First(paragraph => string.Concat(paragraph.Descendants<Text>().Select(item => item.Text)) == text);

    /// <summary>
    /// Writes the fixture to disk. Every paragraph that an assertion looks up by text is created
    /// here, so changing any text literal also requires changing the matching assertion.
    /// </summary>
    private static void CreateSample(string path)
    {
        using var document = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        var styles = mainPart.AddNewPart<StyleDefinitionsPart>();
        // Document defaults set 宋体 with size 24 half-points, i.e. 12 pt. The paragraph styles
        // carry only names, and the UnitSong character style adds 宋体, so runs without direct fonts
        // resolve through styles or defaults.
        styles.Styles = new Styles(
            new DocDefaults(new RunPropertiesDefault(new RunPropertiesBaseStyle(Fonts("宋体"), new FontSize { Val = "24" }))),
            ParagraphStyle("Normal", "正文"), ParagraphStyle("Heading1", "标题 1"),
            ParagraphStyle("TOC1", "TOC 1"), ParagraphStyle("TOC9", "TOC 9"),
            ParagraphStyle("目录1", "目录 1"), ParagraphStyle("目录9", "目录 9"),
            new Style(new StyleName { Val = "工程单位宋体" }, new StyleRunProperties(Fonts("宋体"))) { Type = StyleValues.Character, StyleId = "UnitSong" });
        styles.Styles.Save();

        var body = new Body();
        body.Append(StyledParagraph("Normal", CorrectRun("正文10m²宋体")));
        // The heading splits "³" into a run with no fonts, so AllCharactersUseFont passes only if
        // that character resolves to 宋体 through inheritance or defaults.
        body.Append(StyledParagraph("Heading1", CorrectRun("标题3m"), Superscript("³"), CorrectRun("宋体")));
        body.Append(StyledParagraph("TOC1", CorrectRun("TOC1单 空格")));
        body.Append(StyledParagraph("TOC9", CorrectRun("TOC9目录项")));
        body.Append(StyledParagraph("目录1", CorrectRun("目录1目录项")));
        body.Append(StyledParagraph("目录9", CorrectRun("目录9目录项")));
        body.Append(StyledParagraph("TOC1", CorrectRun("TOC连续  空格")));
        // The tab lives in its own run without Text, so the paragraph's joined text is "目录Tab项1"
        // and the Contains lookup on "目录Tab项" still finds it.
        body.Append(StyledParagraph("TOC1", CorrectRun("目录Tab项"), new Run(new TabChar()), CorrectRun("1")));
        body.Append(StyledParagraph("TOC1", CorrectRun("点状前导"), new Run(new TabChar()), CorrectRun("1")));
        body.Append(StyledParagraph("TOC1", CorrectRun("页码前定位"), new Run(new TabChar()), CorrectRun("12")));
        body.Append(StyledParagraph("TOC1", CorrectRun("某某建设有限公司")));
        body.Append(StyledParagraph("TOC1", CorrectRun("姓名：张三")));
        // Vanish marks the run as hidden text inside a TOC-styled paragraph for the hidden-text
        // audit.
        body.Append(StyledParagraph("TOC1", new Run(new RunProperties(new Vanish()), new Text("目录隐藏文字"))));
        // The only direct Calibri run under a TOC style, and the source of the TOC font issue
        // asserted later.
        body.Append(StyledParagraph("TOC1", new Run(new RunProperties(Fonts("Calibri")), new Text("目录格式错误"))));
        // Has no paragraph style, so the dot-leader-like text alone must not make it a TOC entry.
        body.Append(new Paragraph(CorrectRun("普通正文........1")));
        body.Append(new Paragraph(CorrectRun("正文 有空格")));
        // Builds a complex TOC field: begin, instruction, separate, a result run with a double
        // space, and end. The result run is what should be classified as inside the TOC field.
        var tocRuns = new List<OpenXmlElement>();
        tocRuns.Add(new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }));
        tocRuns.Add(new Run(new FieldCode(" TOC \\o \"1-3\" ")));
        tocRuns.Add(new Run(new FieldChar { FieldCharType = FieldCharValues.Separate }));
        tocRuns.Add(CorrectRun("TOC域  结果"));
        tocRuns.Add(new Run(new FieldChar { FieldCharType = FieldCharValues.End }));
        body.Append(new Paragraph(tocRuns.ToArray()));
        // The PAGEREF field targets _Toc123, matching the hyperlink anchor used below.
        body.Append(new Paragraph(CorrectRun("PAGEREF目录项"), new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }), new Run(new FieldCode(" PAGEREF _Toc123 \\h ")), new Run(new FieldChar { FieldCharType = FieldCharValues.Separate }), CorrectRun("1"), new Run(new FieldChar { FieldCharType = FieldCharValues.End })));
        // The block content control is aliased "Table of Contents", and its text holds a
        // full-width space (U+3000) that must not be reported.
        body.Append(new SdtBlock(new SdtProperties(new SdtAlias { Val = "Table of Contents" }), new SdtContentBlock(new Paragraph(CorrectRun("内容控件\u3000目录")))));
        body.Append(new Paragraph(new Hyperlink(CorrectRun("目录超链接")) { Anchor = "_Toc123" }));
        // A tracked insertion inside a TOC paragraph. Its Date is the creation time, which changes
        // the file bytes on each run; the hash is only compared within one run.
        body.Append(StyledParagraph("TOC1", CorrectRun("目录修订"), new InsertedRun(CorrectRun("新增内容")) { Id = "1", Author = "Original Reviewer", Date = DateTime.Now }));
        // One row per unit case: correct inherited "³", explicit Calibri "³", explicit Calibri
        // "m", correct "m²", ligature units, character-style "cm³", and a table space.
        body.Append(new Table(
            new TableRow(Cell(new Paragraph(CorrectRun("3m"), Superscript("³"), CorrectRun("全部宋体")))),
            new TableRow(Cell(new Paragraph(CorrectRun("m"), ExplicitSuperscript("³", "Calibri"), CorrectRun("显式错误")))),
            new TableRow(Cell(new Paragraph(Run("m", "Calibri"), CorrectRun("显式错误")))),
            new TableRow(Cell(new Paragraph(CorrectRun("m"), Superscript("²"), CorrectRun("正确")))),
            new TableRow(Cell(new Paragraph(CorrectRun("㎡㎥正确")))),
            new TableRow(Cell(new Paragraph(StyledRun("cm", "UnitSong"), StyledSuperscript("³", "UnitSong"), CorrectRun("字符样式")))),
            new TableRow(Cell(new Paragraph(CorrectRun("表格 有空格"))))));
        mainPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document(body);
        // Called after the document is attached and before Save, so the comment anchors added to
        // the body are included in the saved main part.
        AddTocComment(mainPart, body);
        mainPart.Document.Save();
    }

    /// <summary>
    /// Wraps the whole paragraph in comment range "0" and appends a reference run after the range
    /// end. The range, the reference and the Comment all share the id "0".
    /// </summary>
    private static void AddTocComment(MainDocumentPart mainPart, Body body)
    {
        var paragraph = body.Descendants<Paragraph>().First(item => item.InnerText.Contains("某某建设有限公司", StringComparison.Ordinal));
        paragraph.PrependChild(new CommentRangeStart { Id = "0" });
        paragraph.Append(new CommentRangeEnd { Id = "0" }, new Run(new CommentReference { Id = "0" }));
        var part = mainPart.AddNewPart<WordprocessingCommentsPart>();
        part.Comments = new Comments(new Comment(new Paragraph(new Run(new Text("目录原始批注")))) { Id = "0", Author = "Original Reviewer", Initials = "OR" });
        part.Comments.Save();
    }

    private static Style ParagraphStyle(string id, string name)
        => new(new StyleName { Val = name }) { Type = StyleValues.Paragraph, StyleId = id };

    private static Paragraph StyledParagraph(string styleId, params OpenXmlElement[] children)
        => new(new OpenXmlElement[] { new ParagraphProperties(new ParagraphStyleId { Val = styleId }) }.Concat(children));

    private static TableCell Cell(Paragraph paragraph) => new(paragraph);
    private static Run CorrectRun(string text) => Run(text, "宋体");
    /// <summary>
    /// Preserve keeps spaces written in the text, such as the double space in "TOC连续  空格", in the
    /// saved XML.
    /// </summary>
    private static Run Run(string text, string font) => new(new RunProperties(Fonts(font)), new Text(text) { Space = SpaceProcessingModeValues.Preserve });
    /// <summary>
    /// Has no RunFonts, so its font can only come from styles, defaults or the adjacent unit run.
    /// </summary>
    private static Run Superscript(string text) => new(new RunProperties(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript }), new Text(text));
    private static Run ExplicitSuperscript(string text, string font) => new(new RunProperties(Fonts(font), new VerticalTextAlignment { Val = VerticalPositionValues.Superscript }), new Text(text));
    private static Run StyledRun(string text, string styleId) => new(new RunProperties(new RunStyle { Val = styleId }), new Text(text));
    private static Run StyledSuperscript(string text, string styleId) => new(new RunProperties(new RunStyle { Val = styleId }, new VerticalTextAlignment { Val = VerticalPositionValues.Superscript }), new Text(text));
    /// <summary>
    /// All four font slots are set, so the same font applies to ASCII, high-ANSI, East Asian and
    /// complex-script characters.
    /// </summary>
    private static RunFonts Fonts(string font) => new() { Ascii = font, HighAnsi = font, EastAsia = font, ComplexScript = font };
    /// <summary>
    /// Hashes the full file bytes with SHA-256 and returns uppercase hex, which is compared as an
    /// ordinary string.
    /// </summary>
    private static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
}
