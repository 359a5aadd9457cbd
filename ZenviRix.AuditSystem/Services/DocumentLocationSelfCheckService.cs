/*
 * Runs a self-check of how audit issues are located in Word files and turned into comments, using
 * only documents it generates itself in the diagnostics directory. Run builds a sample .docx,
 * indexes it with DocumentAuditIndexBuilder, resolves issues through IssueLocatorService and
 * BasicRequirementAuditService, and passes the collected issues to WordCommentExportService. It
 * then reopens the exported file and inspects its XML. Further checks cover a .docm copy,
 * AuditIssue compatibility fields, JSON round trips and de-duplication, and index build time on a
 * generated large document. Every assertion goes through Check, which appends exactly one bool and
 * one detail line. Historical entries reuse those results by position, so the order of the checks
 * matters.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Word;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using WordXml = DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 定位与批注导出的生成式核心自检；全部使用合成 docx/docm，不触碰客户附件。
/// </summary>
public static class DocumentLocationSelfCheckService
{
    /// <summary>
    /// Returns pass counts for the main and historical lists, index sizes, build times and a
    /// location rate. The sample file must exist before its hash is taken, and all export issues
    /// must be collected before the index block closes, because export runs only after that block.
    /// </summary>
    public static DocumentLocationSelfCheckResult Run(string diagnosticsDirectory)
    {
        // Creating a directory that already exists does nothing, so repeated runs can share the
        // same diagnostics folder.
        Directory.CreateDirectory(diagnosticsDirectory);
        var sourcePath = Path.Combine(diagnosticsDirectory, "LocationRegressionSample.docx");
        var commentPath = Path.Combine(diagnosticsDirectory, "LocationRegressionComments.docx");
        var macroSourcePath = Path.Combine(diagnosticsDirectory, "LocationRegressionSample.docm");
        var macroOutputPath = Path.Combine(diagnosticsDirectory, "LocationRegressionComments.docm");
        var performancePath = Path.Combine(diagnosticsDirectory, "LocationPerformance50Pages.docx");
        // Deletes output from any earlier run, so the checks never read a leftover file.
        DeleteGenerated(sourcePath, commentPath, macroSourcePath, macroOutputPath, performancePath);
        CreateLocationDocument(sourcePath, WordprocessingDocumentType.Document);

        // The position of each entry here is its identity: AddHistorical later reads it back by
        // zero-based index, where checks[3] is check "4.".
        var checks = new List<bool>();
        // Holds the export regression, the source-hash check and the AddHistorical entries, and is
        // counted apart from the main totals.
        var historicalCompatibilityChecks = new List<bool>();
        var details = new List<string>();
        // Only checks 1 to 3 increment these counters, so the location rate is worked out from at
        // most three attempts.
        int locationAttempts = 0, locatedCount = 0;
        int nodeCount = 0, textNodeCount = 0, paragraphCount = 0, performanceNodeCount = 0;
        long buildMs = 0, performanceBuildMs = 0;
        // Declared outside the using block because it is assigned inside that block and read later
        // by check 30a, after the source document has been closed.
        AuditIssue? headerIssue = null;

        Paragraph? bodyExact, heading2, tocHeading, afterImage, localFormat, twoSpaces, normalSpace,
            nbsp, fullSpace, tab, hyperlinkText, bookmarkText, specialTextParagraph, headerText;
        List<DocumentIndexNode> tableParagraphs;
        DocumentAuditIndex index;
        IssueLocatorService locator;
        AuditRunResult basicResult;
        DocumentIndexNode realBlank;

        // Matches an issue to an index node by NodeId only. An issue without a Locator never
        // matches.
        bool HasNode(AuditIssue issue, DocumentIndexNode node)
            => issue.Locator?.NodeId == node.NodeId;

        // Hash of the untouched sample, compared after export to prove the export wrote only to
        // the output path.
        var sourceHashBefore = SHA256.HashData(File.ReadAllBytes(sourcePath));
        // Issues gathered while the source is open read-only. They are exported only after the
        // using block has released the file.
        var exportIssues = new List<ZenviRix.AuditSystem.Models.AuditIssue>();
        using (var document = WordprocessingDocument.Open(sourcePath, false))
        {
            // A missing body throws straight out of Run rather than being recorded as a failed
            // check.
            var body = document.MainDocumentPart?.Document?.Body
                ?? throw new InvalidDataException("定位自检文档缺少正文。");
            // One index is shared by the locator and the basic audit, so NodeIds in the audit
            // results can be compared with the nodes of this index.
            index = DocumentAuditIndexBuilder.Build(document);
            locator = new IssueLocatorService(index);
            nodeCount = index.Nodes.Count;
            textNodeCount = index.TextNodes.Count;
            // BuildDuration is rounded to whole milliseconds for the result.
            buildMs = (long)Math.Round(index.BuildDuration.TotalMilliseconds);

            // FindParagraph runs outside Check, so a missing sample paragraph throws out of Run
            // instead of failing one check.
            bodyExact = FindParagraph(index, "正文精确定位");
            // The same heading text appears in both the TOC entry and the Heading1 paragraph. The
            // toc flag picks which one is found.
            heading2 = FindParagraph(index, "第二章 施工方案", false);
            tocHeading = FindParagraph(index, "第二章 施工方案", true);
            afterImage = FindParagraph(index, "卫星地图之后的正文错误");
            localFormat = FindParagraph(index, "施工1方案与技术措施");
            twoSpaces = FindParagraph(index, "双空格A B C");
            normalSpace = FindParagraph(index, "单空格A B");
            nbsp = FindParagraph(index, "不间断A\u00A0B");
            fullSpace = FindParagraph(index, "全角A\u3000B");
            tab = FindParagraph(index, "制表A\tB");
            hyperlinkText = FindParagraph(index, "超链接定位文字");
            bookmarkText = FindParagraph(index, "书签定位文字");
            specialTextParagraph = FindParagraph(index, "体积m³定位");
            headerText = FindParagraph(index, "HEADER_COMMENT_TARGET");

            // Attaches to characters 2 and 3 of "正文精确定位" ("精确"). Passes only if the confidence is
            // Exact and start and length come back unchanged.
            Check("1. 正文段落精确定位", checks, details, () =>
            {
                var issue = CreateIssue("正文", "正文精确定位");
                var result = locator.AttachToElement(issue, bodyExact, 2, 2);
                locationAttempts++;
                if (result.CanAttachComment)
                {
                    locatedCount++;
                }
                exportIssues.Add(issue);
                return result.Confidence == LocationConfidence.Exact
                    && issue.CharacterStart == 2 && issue.CharacterLength == 2;
            });

            // Attaches first and then resolves the issue again through Locate. The check requires
            // the very same Paragraph instance, not just equal text.
            Check("2. 标题完整文字定位", checks, details, () =>
            {
                var issue = CreateIssue("标题", "第二章 施工方案");
                locator.AttachToElement(issue, heading2, -1, 0);
                var located = locator.Locate(issue);
                locationAttempts++;
                if (located.CanAttachComment)
                {
                    locatedCount++;
                }
                return ReferenceEquals(located.Element, heading2);
            });

            // Nothing is attached here, so Locate must work from TargetType and SourceText alone.
            // The TOC copy of the text comes first in the body, and the check fails if it is
            // chosen.
            Check("3. 目录同名标题排除", checks, details, () =>
            {
                var issue = CreateIssue("标题", "第二章 施工方案");
                issue.TargetType = "Heading1";
                issue.SourceText = "第二章 施工方案";
                var located = locator.Locate(issue);
                locationAttempts++;
                if (located.CanAttachComment)
                {
                    locatedCount++;
                }
                return ReferenceEquals(located.Element, heading2) && !ReferenceEquals(located.Element, tocHeading);
            });

            // The issue text differs from the heading text, yet the issue must still resolve to
            // heading2 and not to the preceding chapter heading. This check is not counted in the
            // location rate.
            Check("4. 标题错章防护", checks, details, () =>
            {
                var issue = CreateIssue("标题", "第二章局部错误");
                locator.AttachToElement(issue, heading2, 0, 3);
                var located = locator.Locate(issue);
                return ReferenceEquals(located.Element, heading2) && GetText((WordXml.Paragraph)located.Element!) != "第一章 总则";
            });

            // Only main-document paragraphs inside tables, including nested ones, are kept for
            // checks 5 to 7 and 22.
            tableParagraphs = index.ParagraphNodes.Where(node => node.SourcePart == "MainDocument" && node.IsInTable).ToList();
            // Indices are zero-based: table 0, second row, second cell, which holds "目标单元格" in the
            // sample table.
            Check("5. 表格行列单元格定位", checks, details, () =>
                tableParagraphs.Any(node => node.TableIndex == 0 && node.RowIndex == 1 && node.CellIndex == 1 && node.OriginalText == "目标单元格"));
            Check("6. 嵌套表格定位", checks, details, () =>
                tableParagraphs.Any(node => node.NestedTableLevel == 1 && node.OriginalText == "嵌套表格内容"));
            // The first cell of the second row holds two paragraphs, so its second paragraph must
            // report CellParagraphIndex 1.
            Check("7. 同一单元格多个段落定位", checks, details, () =>
                tableParagraphs.Any(node => node.OriginalText == "单元格第二段" && node.CellParagraphIndex == 1));

            // Enables the space and blank-line rules so that checks 8 to 17 have issues to
            // inspect.
            var basicOption = new BasicRuleSettings { CheckContinuousSpaces = true, CheckContinuousBlankLines = true };
            basicResult = new AuditRunResult();
            BasicRequirementAuditService.Audit(body, basicOption, basicResult, CancellationToken.None, index);
            // Collects the basic-audit issues whose NodeId matches the index node of the given
            // paragraph.
            List<AuditIssue> IssuesFor(Paragraph paragraph)
            {
                var nodeId = index.FindParagraph(paragraph).NodeId;
                return basicResult.Issues.Where(issue => issue.Locator?.NodeId == nodeId).ToList();
            }

            // "单空格A B" has one half-width space at index 4, so exactly one issue highlighting " "
            // is expected, not one for the whole paragraph.
            Check("8. 单个半角空格", checks, details, () =>
                IssuesFor(normalSpace!).Count(issue => issue.HighlightText == " ") == 1);
            // "双空格A B C" has spaces at indices 4 and 6. Both must be reported separately, with two
            // distinct starts.
            Check("9. 同一段两个半角空格", checks, details, () =>
            {
                var issues = IssuesFor(twoSpaces!).Where(issue => issue.HighlightText == " ").ToList();
                return issues.Count == 2 && issues.Select(issue => issue.CharacterStart).Distinct().Count() == 2;
            });
            Check("10. 不间断空格", checks, details, () =>
                IssuesFor(nbsp!).Any(issue => issue.HighlightText == "\u00A0"));
            Check("11. 全角空格", checks, details, () =>
                IssuesFor(fullSpace!).Any(issue => issue.HighlightText == "\u3000"));
            Check("12. 制表符", checks, details, () =>
                IssuesFor(tab!).Any(issue => issue.HighlightText == "\t"));

            // Picks the first blank, non-structural paragraph that sits directly under Body, which
            // rules out the empty paragraph in the table cell. First throws outside Check if none
            // exists.
            realBlank = index.ParagraphNodes.First(node =>
                node.SourcePart == "MainDocument" && node.IsBlankParagraph
                && !node.IsStructuralBlankParagraph && node.Element?.Parent is Body);
            Check("13. 真空行", checks, details, () =>
                basicResult.Issues.Any(issue => HasNode(issue, realBlank)
                    && issue.TargetType == "BlankParagraph"));
            // Uses Any over nodes, so this passes as soon as one structural blank paragraph with
            // section properties has no issue attached.
            Check("14. 分节符结构空段落排除", checks, details, () =>
                index.ParagraphNodes.Any(node => node.HasSectionProperties
                    && node.IsStructuralBlankParagraph
                    && basicResult.Issues.All(issue => issue.Locator?.NodeId != node.NodeId)));
            Check("15. 分页符结构空段落排除", checks, details, () =>
                index.ParagraphNodes.Any(node => node.HasPageBreak
                    && node.IsStructuralBlankParagraph
                    && basicResult.Issues.All(issue => issue.Locator?.NodeId != node.NodeId)));
            // The empty paragraph beside "目标单元格" must be reported with TargetType
            // "TableCellParagraph", not treated as structural.
            Check("16. 表格单元格真实空段落检测", checks, details, () =>
                index.ParagraphNodes.Any(node => node.IsInTable
                    && node.BlankParagraphKind == BlankParagraphKind.RealBlankParagraph
                    && basicResult.Issues.Any(issue => issue.Locator?.NodeId == node.NodeId
                        && issue.TargetType == "TableCellParagraph")));
            // The paragraph that holds only a Drawing counts as blank but structural, and no issue
            // may point at it.
            Check("17. 图片锚点空段落排除", checks, details, () =>
                index.ParagraphNodes.Any(node => node.HasImage && node.IsBlankParagraph
                    && node.IsStructuralBlankParagraph
                    && basicResult.Issues.All(issue => issue.Locator?.NodeId != node.NodeId)));

            // GetText joins "施工1方案与技术" and "措施", so "措施" starts at index 8. A -1 here would make
            // Substring throw, and that throw is recorded as a failure in each check below.
            var measuresStart = GetText(localFormat!).IndexOf("措施", StringComparison.Ordinal);
            Check("18. 局部字体两个字", checks, details, () =>
                CreatePreciseIssue(locator, localFormat!, "局部字体", measuresStart, 2).CharacterLength == 2);
            Check("19. 局部字号两个字", checks, details, () =>
                CreatePreciseIssue(locator, localFormat!, "局部字号", measuresStart, 2).CharacterStart == measuresStart);
            Check("20. 局部加粗两个字", checks, details, () =>
            {
                var issue = CreatePreciseIssue(locator, localFormat!, "局部加粗", measuresStart, 2);
                exportIssues.Add(issue);
                return issue.AnchorText == "措施";
            });
            // Both issues share a RuleId but have different IssueCodes, because the code is hashed
            // from the message, and different starts (0 and 8). Post-processing must keep both.
            Check("21. 同段两个不同格式错误不合并", checks, details, () =>
            {
                var result = new AuditRunResult
                {
                    Issues =
                    {
                        CreatePreciseIssue(locator, localFormat!, "格式错误A", 0, 2),
                        CreatePreciseIssue(locator, localFormat!, "格式错误B", measuresStart, 2)
                    }
                };
                AuditResultPostProcessor.Process(result, null);
                return result.Issues.Count == 2;
            });
            // The locator is built directly from the target cell node with Exact confidence.
            // Locate must stay in the same table and cell rather than move to another table cell
            // such as "工程名称".
            Check("22. 表格问题不定位到其他表格", checks, details, () =>
            {
                var targetCell = tableParagraphs.Single(node => node.OriginalText == "目标单元格");
                var issue = CreateIssue("表格", "目标单元格");
                IssueLocatorService.Apply(issue, index.CreateLocator(
                    targetCell, 0, 2, "test.table", "cell", LocationConfidence.Exact));
                var located = locator.Locate(issue);
                return located.Node?.TableIndex == targetCell.TableIndex
                    && located.Node?.CellIndex == targetCell.CellIndex;
            });
            // The Drawing paragraph sits just before the target. The resolved node must be the
            // text paragraph itself, and it must have no image.
            Check("23. 后文问题不聚集到图片", checks, details, () =>
            {
                var issue = CreateIssue("正文", "卫星地图之后的正文错误");
                locator.AttachToElement(issue, afterImage, 0, 2);
                var located = locator.Locate(issue);
                exportIssues.Add(issue);
                return ReferenceEquals(located.Element, afterImage) && located.Node?.HasImage == false;
            });
            // The text occurs nowhere in the sample, so the issue must come back NotLocated with a
            // failure reason. It is also exported so that the output summary can be checked later.
            Check("24. 无法定位进入末尾汇总", checks, details, () =>
            {
                var issue = CreateIssue("未知", "完全不存在的定位文字");
                issue.SourceText = "完全不存在的定位文字";
                var result = locator.Locate(issue);
                exportIssues.Add(issue);
                return result.Confidence == LocationConfidence.NotLocated
                    && !string.IsNullOrWhiteSpace(issue.LocationFailureReason);
            });

            // 超链接、书签和特殊转义文本必须至少出现一次锚点级批注，不能静默整体漏过。
            var hyperlinkIssue = CreateIssue("超链接", "超链接定位文字");
            // These five issues are not asserted here. Checks 27 to 30a inspect their effect in
            // the exported file.
            locator.AttachToElement(hyperlinkIssue, hyperlinkText!, 0, GetText(hyperlinkText!).Length);
            exportIssues.Add(hyperlinkIssue);

            var bookmarkIssue = CreateIssue("书签", "书签定位文字");
            locator.AttachToElement(bookmarkIssue, bookmarkText!, 0, GetText(bookmarkText!).Length);
            exportIssues.Add(bookmarkIssue);

            var superscriptIssue = CreateIssue("正文", "m³");
            // In "体积m³定位", "m³" starts at index 2, and length 2 covers exactly "m³".
            var superscriptStart = GetText(specialTextParagraph!).IndexOf("m³", StringComparison.Ordinal);
            locator.AttachToElement(superscriptIssue, specialTextParagraph!, superscriptStart, 2);
            exportIssues.Add(superscriptIssue);

            var blankIssue = CreateIssue("空行", "空行");
            blankIssue.TargetType = "BlankParagraph";
            // Passes -1 and 0, as check 2 does, with the real blank paragraph found earlier as the
            // target.
            locator.AttachToElement(blankIssue, (WordXml.Paragraph)realBlank.Element, -1, 0);
            exportIssues.Add(blankIssue);

            // Targets the paragraph in the header part. Check 30a expects it to end up in the
            // summary, not as a header comment.
            headerIssue = CreateIssue("页眉", "HEADER_COMMENT_TARGET");
            locator.AttachToElement(headerIssue, headerText!, 0, GetText(headerText!).Length);
            exportIssues.Add(headerIssue);
        }

        // 经过完整 Word 打包边界，重新打开输出物理 XML 做 8 条检查。
        var exportResult = WordCommentExportService.Generate(sourcePath, exportIssues, commentPath);
        using (var output = WordprocessingDocument.Open(exportResult.OutputFilePath, false))
        {
            var mainPart = output.MainDocumentPart ?? throw new InvalidDataException("定位自检输出缺少主文档部件。");
            var mainDocument = mainPart.Document ?? throw new InvalidDataException("定位自检输出缺少主文档。");
            // The main document's InnerText also includes any summary appended to the body, which
            // checks 30a and the historical check rely on.
            var outputText = mainDocument.InnerText;

            // The sample already has an empty comments part, so export must reuse or replace it.
            // It must not add a second one, and the remaining part must have a Comments root.
            Check("25. Comments根节点不重复绑定", checks, details, () =>
                mainPart.Parts.Count(pair => pair.OpenXmlPart is WordprocessingCommentsPart) == 1
                && mainPart.WordprocessingCommentsPart?.Comments != null);
            // In the sample, the run "施工1方案与技术" carries Bold and the run "措施" does not. After
            // export, the run whose text is exactly "措施" must keep its 宋体 East Asian font, and the
            // other run must keep Bold.
            Check("26. Run拆分后格式不丢失", checks, details, () =>
            {
                var paragraph = mainDocument.Body!.Descendants<WordXml.Paragraph>()
                    .First(item => GetText(item).Contains("施工1方案与技术措施", StringComparison.Ordinal));
                var articleRun = paragraph.Descendants<WordXml.Run>().First(run => GetRunText(run) == "措施");
                var dateRun = paragraph.Descendants<WordXml.Run>()
                    .First(run => GetRunText(run).Contains("施工1方案与技术", StringComparison.Ordinal));
                return articleRun.RunProperties?.RunFonts?.EastAsia?.Value == "宋体"
                    && dateRun.RunProperties?.Bold is not null;
            });
            // A comment start must sit inside the hyperlink element itself, not merely next to the
            // hyperlink text.
            Check("27. 超链接内文字批注", checks, details, () =>
                mainDocument.Descendants<WordXml.Hyperlink>().Any(link =>
                    link.Descendants<CommentRangeStart>().Any()
                    && link.InnerText.Contains("超链接定位文字", StringComparison.Ordinal)));
            // Only checks that the bookmark named "定位书签" and its text survive the export. It does
            // not look for comment marks.
            Check("28. 书签内文字批注", checks, details, () =>
                mainDocument.Descendants<WordXml.BookmarkStart>().Any(bookmark => bookmark.Name?.Value == "定位书签")
                && outputText.Contains("书签定位文字", StringComparison.Ordinal));
            // Requires a run whose whole text is "m³" with a CommentRangeStart among its earlier
            // siblings, which means the "体积m³定位" run had to be split.
            Check("29. m³局部定位", checks, details, () =>
                mainDocument.Descendants<WordXml.Run>().Any(run =>
                    GetRunText(run) == "m³" && run.ElementsBefore().Any(element => element is CommentRangeStart)));
            // The PAGEREF field comes from the TOC paragraph of the sample. The match ignores
            // case.
            Check("30. 域代码保持", checks, details, () =>
                mainDocument.Descendants<WordXml.SimpleField>().Any(field =>
                    (field.Instruction?.Value ?? string.Empty).Contains("PAGEREF", StringComparison.OrdinalIgnoreCase)));
            // Finds the header issue's mapping by IssueId. It must be AppendedAsUnlocated, no
            // header may hold a comment start, and the header text must appear in the main
            // document text.
            Check("30a. 页眉问题转入汇总且不写入批注", checks, details, () =>
            {
                var mapping = exportResult.Mappings.FirstOrDefault(item => item.IssueId == headerIssue?.IssueId);
                return mapping?.ExportDisposition == IssueExportDisposition.AppendedAsUnlocated
                    && mainPart.HeaderParts.All(part => part.Header is null || !part.Header.Descendants<CommentRangeStart>().Any())
                    && outputText.Contains("HEADER_COMMENT_TARGET", StringComparison.Ordinal);
            });
            // Added to the historical list, not to checks, so it does not shift the positional
            // indices used by AddHistorical.
            Check("历史回归10. 无法定位不挂正文且写入汇总", historicalCompatibilityChecks, details, () =>
                outputText.Contains("未定位问题汇总", StringComparison.Ordinal)
                && outputText.Contains("完全不存在的定位文字", StringComparison.Ordinal));
        }
        // Runs after the output document has been closed, hashing the source file again with
        // SHA-256.
        Check("原文件未被修改", historicalCompatibilityChecks, details, () => SourceStillMatches(sourcePath, sourceHashBefore));

        // .docm 的 Package 关系和内容类型与 .docx 不同，必须独立走完整打包验证。
        CreateLocationDocument(macroSourcePath, WordprocessingDocumentType.MacroEnabledDocument);
        // Attaches a single issue and exports it. Check 31 looks only at the output file's
        // extension and whether it exists.
        using (var macroDocument = WordprocessingDocument.Open(macroSourcePath, false))
        {
            var macroIndex = DocumentAuditIndexBuilder.Build(macroDocument);
            var paragraph = FindParagraph(macroIndex, "正文精确定位");
            var issue = CreateIssue("正文", "正文精确定位");
            var macroLocator = new IssueLocatorService(macroIndex);
            macroLocator.AttachToElement(issue, paragraph, 0, 2);
            WordCommentExportService.Generate(macroSourcePath, [issue], macroOutputPath);
        }
        Check("31. .docm扩展名保持", checks, details, () =>
            Path.GetExtension(macroOutputPath).Equals(".docm", StringComparison.OrdinalIgnoreCase)
            && File.Exists(macroOutputPath));

        // 新模型与旧兼容字段保持同一引用和值。
        Check("32. AuditIssue兼容属性统一转发", checks, details, () =>
        {
            // Sets each compatibility property on the issue, then requires that the Locator object
            // is still the same instance and that each of its fields equals the matching
            // AuditIssue property.
            var issue = new AuditIssue { NodeId = "compat-node" };
            var locator = issue.Locator;
            issue.SourcePart = "Header";
            issue.CharacterStart = 3;
            issue.CharacterLength = 2;
            issue.AnchorTextHash = "HASH";
            issue.PrefixText = "前文";
            issue.SuffixText = "后文";
            issue.LocationFailureReason = "测试原因";
            issue.Confidence = LocationConfidence.Exact;
            issue.IsPreciselyLocated = true;
            return ReferenceEquals(locator, issue.Locator)
                && locator.NodeId == issue.NodeId
                && locator.SourcePart == issue.SourcePart
                && locator.CharacterStart == issue.CharacterStart
                && locator.CharacterLength == issue.CharacterLength
                && locator.AnchorTextHash == issue.AnchorTextHash
                && locator.PrefixText == issue.PrefixText
                && locator.SuffixText == issue.SuffixText
                && locator.FailureReason == issue.LocationFailureReason
                && locator.Confidence == issue.Confidence
                && issue.IsPreciselyLocated;
        });
        // A new AuditIssue must start with a null Locator, and setting NodeId alone must create
        // one.
        Check("33. Locator为空时自动创建", checks, details, () =>
        {
            var issue = new AuditIssue();
            var initialNull = issue.Locator is null;
            issue.NodeId = "auto-created";
            return initialNull && issue.Locator?.NodeId == "auto-created";
        });
        // Serializes and deserializes with default System.Text.Json options. The NodeId must come
        // back both on the issue and on its Locator.
        Check("34. NodeId JSON往返", checks, details, () =>
        {
            var json = JsonSerializer.Serialize(new AuditIssue
            {
                NodeId = "json-node",
                SourcePart = "MainDocument",
                CharacterStart = 4,
                CharacterLength = 2,
                Confidence = LocationConfidence.Exact
            });
            var loaded = JsonSerializer.Deserialize<AuditIssue>(json);
            return loaded?.Locator is not null
                && loaded.NodeId == "json-node"
                && loaded.Locator.NodeId == "json-node"
                && loaded.CharacterStart == 4
                && loaded.CharacterLength == 2
                && loaded.Confidence == LocationConfidence.Exact;
        });
        // Flat top-level fields with a numeric Confidence must still produce a Locator, and
        // IsPreciselyLocated must read as true.
        Check("35. 旧版兼容字段JSON读取", checks, details, () =>
        {
            var json = "{\"NodeId\":\"legacy-node\",\"SourcePart\":\"Footer\",\"CharacterStart\":1,\"CharacterLength\":1,\"Confidence\":4}";
            var loaded = JsonSerializer.Deserialize<AuditIssue>(json);
            return loaded?.Locator is not null
                && loaded.Locator.NodeId == "legacy-node"
                && loaded.SourcePart == "Footer"
                && loaded.CharacterStart == 1
                && loaded.CharacterLength == 1
                && loaded.IsPreciselyLocated;
        });
        // The second issue gets a Clone of the same locator. Post-processing must keep one issue
        // with DuplicateCount 2.
        Check("36. 同一位置相同问题正确去重", checks, details, () =>
        {
            var result = new AuditRunResult();
            var first = CreateIssue("去重", "相同问题");
            var second = CreateIssue("去重", "相同问题");
            var locator = TestLocator("same-node", 1, 1, first.RuleId, first.IssueCode);
            IssueLocatorService.Apply(first, locator);
            IssueLocatorService.Apply(second, locator.Clone());
            result.Issues.Add(first);
            result.Issues.Add(second);
            AuditResultPostProcessor.Process(result, null);
            return result.Issues.Count == 1 && result.Issues[0].DuplicateCount == 2;
        });
        // 同一节点的不同范围是不同问题，即使规则和哈希相同也必须分别保存。
        Check("37. 同一标题不同字符范围不去重", checks, details, () =>
            DifferentRangesRemain("heading-node", 0, 3));
        // Same node, rule and hash, with starts 1 and 4, so both issues must remain.
        Check("38. 同一单元格不同字符范围不去重", checks, details, () =>
            DifferentRangesRemain("table-cell-node", 1, 4));

        // Created after every other sample, so its build time is measured on its own index.
        CreatePerformanceDocument(performancePath);
        using (var performanceDocument = WordprocessingDocument.Open(performancePath, false))
        {
            var performanceIndex = DocumentAuditIndexBuilder.Build(performanceDocument);
            performanceNodeCount = performanceIndex.Nodes.Count;
            paragraphCount = performanceIndex.ParagraphNodes.Count;
            performanceBuildMs = (long)Math.Round(performanceIndex.BuildDuration.TotalMilliseconds);
            // Records the sizes and build time as a detail line only. These numbers do not decide
            // pass or fail.
            details.Add(string.Concat("50页生成文档性能：段落", paragraphCount.ToString(), "，", "节点", performanceNodeCount.ToString(), "，", "构建", performanceBuildMs.ToString(), "ms"));
            var performanceLocator = new IssueLocatorService(performanceIndex);
            // A Document-level issue must carry "|DOCUMENT|" in its NodeId and resolve to no node,
            // so it cannot get a comment.
            Check("39. 文档级Locator不回退正文首段", checks, details, () =>
            {
                var issue = CreateIssue("文档级", "页面汇总");
                performanceLocator.AttachDocumentLevel(issue, "Document", 0);
                var result = performanceLocator.Locate(issue);
                return issue.TargetType == "Document"
                    && issue.NodeId.Contains("|DOCUMENT|", StringComparison.Ordinal)
                    && result.Node is null
                    && !result.CanAttachComment;
            });
            // Passing section index 1 must give TargetIndex 2 and the path "/document/section[1]",
            // with no node to comment on.
            Check("40. Section Locator保持结构身份", checks, details, () =>
            {
                var issue = CreateIssue("页面设置", "第二节");
                performanceLocator.AttachDocumentLevel(issue, "Section", 1);
                var result = performanceLocator.Locate(issue);
                return issue.TargetType == "Section"
                    && issue.TargetIndex == 2
                    && issue.Locator?.StructuralPath == "/document/section[1]"
                    && result.Node is null
                    && !result.CanAttachComment;
            });
        }

        // Indices are zero-based positions in checks. For example, 21 is check "22." and 24 is
        // check "25.". Inserting a check earlier in Run shifts all of them.
        AddHistorical(historicalCompatibilityChecks, details, "1. 标题问题不向前错一章", checks[3]);
        AddHistorical(historicalCompatibilityChecks, details, "2. 表格字号不定位到工程名称单元格", checks[21]);
        AddHistorical(historicalCompatibilityChecks, details, "3. 后面正文不批到卫星地图附近", checks[22]);
        AddHistorical(historicalCompatibilityChecks, details, "4. 单个空格不高亮整段", checks[7]);
        AddHistorical(historicalCompatibilityChecks, details, "5. 同段两个空格不合并", checks[8]);
        AddHistorical(historicalCompatibilityChecks, details, "6. 真空行批注在空行自身", checks[12]);
        AddHistorical(historicalCompatibilityChecks, details, "7. 结构空段落不误报", checks[13] && checks[14]);
        AddHistorical(historicalCompatibilityChecks, details, "8. 图片锚点不作通用兜底", checks[16] && checks[22]);
        AddHistorical(historicalCompatibilityChecks, details, "9. 局部措施只高亮两个字", checks[19]);
        AddHistorical(historicalCompatibilityChecks, details, "11. 批注根节点错误不再发生", checks[24]);

        // With no attempts the rate is 100. For example, 2 located out of 3 attempts gives
        // Math.Round(66.666…, 2) = 66.67.
        double locationRate = locationAttempts == 0
            ? 100
            : Math.Round(locatedCount * 100d / locationAttempts, 2);
        // The argument order must match the record's parameters: main totals, then historical
        // totals, then sample index size and time, then performance size and time, then the rate
        // and detail lines.
        return new DocumentLocationSelfCheckResult(
            checks.All(value => value),
            checks.Count(value => value),
            checks.Count,
            historicalCompatibilityChecks.All(value => value),
            historicalCompatibilityChecks.Count(value => value),
            historicalCompatibilityChecks.Count,
            nodeCount,
            textNodeCount,
            buildMs,
            performanceNodeCount,
            paragraphCount,
            performanceBuildMs,
            locationRate,
            details);
    }

    /// <summary>
    /// Builds 50 blocks of 20 text paragraphs each, separated by page-break paragraphs, and saves
    /// the result.
    /// </summary>
    private static void CreatePerformanceDocument(string path)
    {
        // 这里生成 50 页共 1000 个正文段落，用于统计索引构建规模和耗时。
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        var body = new Body();
        mainPart.Document = new WordXml.Document(body);
        for (var page = 0; page < 50; page++)
        {
            for (var paragraph = 0; paragraph < 20; paragraph++)
            {
                body.Append(P($"第{page + 1}页第{paragraph + 1}段性能测试文字与定位锚点。"));
            }

            // Only 49 breaks are added, so the body holds 1049 paragraphs and no break follows the
            // last block.
            if (page < 49)
            {
                body.Append(new WordXml.Paragraph(new WordXml.Run(
                    new WordXml.Break { Type = BreakValues.Page })));
            }
        }

        // 补一个节属性，验证 Section Locator 不会回退到正文首段。
        body.Append(new WordXml.SectionProperties());
        // Saving before disposal writes the body to the package, so the index built later sees all
        // paragraphs.
        mainPart.Document.Save();
    }

    /// <summary>
    /// Builds the location sample. The type decides between .docx and .docm packaging, while the
    /// content is the same for both. Paragraph order matters: FindParagraph takes the first match,
    /// and the TOC copy of the heading comes before the real heading.
    /// </summary>
    private static void CreateLocationDocument(string path, WordprocessingDocumentType type)
    {
        using var document = WordprocessingDocument.Create(path, type);
        var mainPart = document.AddMainDocumentPart();
        mainPart.Document = new WordXml.Document(new Body());
        // Styles must exist before body paragraphs refer to TOC1 and Heading1.
        AddStyles(mainPart);
        var body = mainPart.Document!.Body!;

        // 目录同名项带 PAGEREF 域，用于检验目录标题排除和域代码保持。
        var tocParagraph = StyledParagraph("TOC1", "第二章 施工方案");
        // The field holds a cached result "1", and its instruction is checked after export.
        tocParagraph.Append(new WordXml.SimpleField(new WordXml.Run(new WordXml.Text("1")))
        {
            Instruction = " PAGEREF _Toc100 \\h "
        });
        body.Append(tocParagraph);
        // The first-chapter heading sits just before the target heading, so a locator that is off
        // by one chapter would land on it.
        body.Append(StyledParagraph("Heading1", "第一章 总则"));
        body.Append(StyledParagraph("Heading1", "第二章 施工方案"));
        body.Append(P("正文精确定位"));
        body.Append(P("单空格A B"));
        body.Append(P("双空格A B C"));
        body.Append(P("不间断A\u00a0B"));
        body.Append(P("全角A\u3000B"));
        // Built without P so that a TabChar sits between two Text elements. GetText therefore
        // yields "制表AB", while FindParagraph matches against the index text with "\t".
        body.Append(new WordXml.Paragraph(new WordXml.Run(
            new WordXml.Text("制表A"), new WordXml.TabChar(), new WordXml.Text("B"))));

        // 独立真空行和只有分页/分节标记的结构段必须区别对待。
        body.Append(new WordXml.Paragraph());
        body.Append(P("真空行后的正文"));
        // This section-properties paragraph, the page-break paragraph and the Drawing paragraph
        // are the structural blanks for checks 14, 15 and 17.
        body.Append(new WordXml.Paragraph(new ParagraphProperties(new SectionProperties())));
        body.Append(new WordXml.Paragraph(new WordXml.Run(new WordXml.Break { Type = BreakValues.Page })));
        body.Append(new WordXml.Paragraph(new WordXml.Run(new WordXml.Drawing())));
        body.Append(P("卫星地图之后的正文错误"));

        // This run carries Bold. The "措施" run below has the same font and size but no Bold.
        var localProperties = new WordXml.Run(
            new WordXml.RunProperties(
                new WordXml.RunFonts { EastAsia = "宋体", Ascii = "Times New Roman", HighAnsi = "Times New Roman" },
                new WordXml.FontSize { Val = "32" },
                new Bold()),
            new WordXml.Text("施工1方案与技术"));
        var localBold = new WordXml.Run(
            new WordXml.RunProperties(
                new WordXml.RunFonts { EastAsia = "宋体", Ascii = "Times New Roman", HighAnsi = "Times New Roman" },
                new WordXml.FontSize { Val = "32" }),
            new WordXml.Text("措施"));
        // Uses Heading1 style, and its text does not contain the TOC heading text, so
        // FindParagraph lookups do not collide.
        body.Append(new WordXml.Paragraph(
            new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" }),
            localProperties, localBold));

        // Row 0 holds "工程名称" and "普通单元格". Row 1 holds a two-paragraph cell, then a cell with the
        // target text, a real blank paragraph and a nested one-cell table.
        var table = new WordXml.Table(
            new WordXml.TableRow(
                new WordXml.TableCell(P("工程名称")),
                new WordXml.TableCell(P("普通单元格"))),
            new WordXml.TableRow(
                new WordXml.TableCell(P("单元格第一段"), P("单元格第二段")),
                new WordXml.TableCell(P("目标单元格"),
                    new WordXml.Paragraph(),
                    new WordXml.Table(new WordXml.TableRow(new WordXml.TableCell(P("嵌套表格内容")))))));
        body.Append(table);

        // The anchor names the bookmark created in the next paragraph.
        var hyperlink = new WordXml.Hyperlink(
            new WordXml.Run(new WordXml.Text("超链接定位文字")))
        {
            Anchor = "定位书签"
        };
        body.Append(new WordXml.Paragraph(hyperlink));
        body.Append(new WordXml.Paragraph(
            new BookmarkStart { Id = "7", Name = "定位书签" },
            new WordXml.Run(new WordXml.Text("书签定位文字")),
            new BookmarkEnd { Id = "7" }));
        body.Append(P("体积m³定位"));

        var headerPart = mainPart.AddNewPart<HeaderPart>();
        headerPart.Header = new WordXml.Header(P("HEADER_COMMENT_TARGET"));
        var footerPart = mainPart.AddNewPart<FooterPart>();
        footerPart.Footer = new WordXml.Footer(new WordXml.Paragraph(
            new WordXml.SimpleField(new WordXml.Run(new WordXml.Text("1"))) { Instruction = " PAGE " }));
        // The relationship ids link both parts to the body's final section properties, which makes
        // the header part reachable through HeaderParts.
        var headerId = mainPart.GetIdOfPart(headerPart);
        var footerId = mainPart.GetIdOfPart(footerPart);
        body.Append(new WordXml.SectionProperties(
            new HeaderReference { Id = headerId, Type = HeaderFooterValues.Default },
            new FooterReference { Id = footerId, Type = HeaderFooterValues.Default }));

        // Footnote and endnote with Id 1 give the package extra story parts alongside the main
        // body.
        var footnotesPart = mainPart.AddNewPart<FootnotesPart>();
        footnotesPart.Footnotes = new WordXml.Footnotes(
            new WordXml.Footnote(P("脚注文字")) { Id = 1 });
        var endnotesPart = mainPart.AddNewPart<EndnotesPart>();
        endnotesPart.Endnotes = new WordXml.Endnotes(
            new WordXml.Endnote(P("尾注文字")) { Id = 1 });
        // An empty comments part is created in advance so that check 25 can see how export handles
        // an existing one.
        var commentsPart = mainPart.AddNewPart<WordprocessingCommentsPart>();
        commentsPart.Comments = new WordXml.Comments();
        // Each part root is saved explicitly before the document is disposed.
        commentsPart.Comments.Save();
        footnotesPart.Footnotes.Save();
        endnotesPart.Endnotes.Save();
        headerPart.Header.Save();
        footerPart.Footer.Save();
        mainPart.Document.Save();
    }

    /// <summary>
    /// Defines Normal as the default style, Heading1 with outline level 0, and TOC1.
    /// </summary>
    private static void AddStyles(MainDocumentPart mainPart)
    {
        var stylesPart = mainPart.AddNewPart<StyleDefinitionsPart>();
        stylesPart.Styles = new Styles(
            new WordXml.Style(new WordXml.StyleName { Val = "正文" })
            { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true },
            new WordXml.Style(new WordXml.StyleName { Val = "标题 1" },
                new WordXml.StyleParagraphProperties(new OutlineLevel { Val = 0 }))
            { Type = StyleValues.Paragraph, StyleId = "Heading1" },
            new WordXml.Style(new WordXml.StyleName { Val = "目录 1" })
            { Type = StyleValues.Paragraph, StyleId = "TOC1" });
        stylesPart.Styles.Save();
    }

    /// <summary>
    /// Preserve space mode keeps the spaces in text such as "单空格A B" as written in the XML.
    /// </summary>
    private static WordXml.Paragraph P(string text)
        => new WordXml.Paragraph(new WordXml.Run(new WordXml.Text(text) { Space = SpaceProcessingModeValues.Preserve }));

    private static WordXml.Paragraph StyledParagraph(string styleId, string text)
        => new WordXml.Paragraph(
            new WordXml.ParagraphProperties(new ParagraphStyleId { Val = styleId }),
            new WordXml.Run(new WordXml.Text(text) { Space = SpaceProcessingModeValues.Preserve }));

    /// <summary>
    /// Returns the first indexed paragraph whose text contains the given text. A null toc ignores
    /// the TOC flag. It throws if nothing matches, and the cast assumes the node's Element is a
    /// Paragraph.
    /// </summary>
    private static WordXml.Paragraph FindParagraph(
        DocumentAuditIndex index,
        string text,
        bool? toc = null)
        => (WordXml.Paragraph)index.ParagraphNodes.First(node => node.OriginalText.Contains(text, StringComparison.Ordinal)
            && (!toc.HasValue || node.IsInToc == toc.Value)).Element;

    /// <summary>
    /// The same category and text always give the same RuleId and IssueCode, which the
    /// de-duplication checks depend on. The [..12] slice takes the first 12 characters of the hash.
    /// </summary>
    private static ZenviRix.AuditSystem.Models.AuditIssue CreateIssue(string category, string text) => new()
    {
        Severity = AuditIssueSeverity.Format,
        Category = category,
        Location = text,
        Message = $"{text}存在问题。",
        SourceText = text,
        AnchorText = text,
        RuleId = $"selfcheck.{category}",
        IssueCode = DocumentAuditIndexBuilder.ComputeHash(text)[..12]
    };

    /// <summary>
    /// Sets HighlightText to the exact substring before attaching. An out-of-range start or length
    /// throws from Substring.
    /// </summary>
    private static ZenviRix.AuditSystem.Models.AuditIssue CreatePreciseIssue(
        IssueLocatorService locator,
        WordXml.Paragraph paragraph,
        string message,
        int start,
        int length)
    {
        var issue = CreateIssue("局部格式", message);
        var highlighted = GetText(paragraph).Substring(start, length);
        issue.HighlightText = highlighted;
        locator.AttachToElement(issue, paragraph, start, length);
        return issue;
    }

    /// <summary>
    /// A fixed Exact locator in the main document. Only the node, range, rule and code vary between
    /// callers.
    /// </summary>
    private static DocumentLocator TestLocator(string nodeId, int start, int length, string ruleId, string issueCode)
        => new()
        {
            NodeId = nodeId,
            SourcePart = "MainDocument",
            ElementType = "Paragraph",
            StructuralPath = "/document/test",
            CharacterStart = start,
            CharacterLength = length,
            RuleId = ruleId,
            IssueCode = issueCode,
            Confidence = LocationConfidence.Exact
        };

    /// <summary>
    /// Two issues that differ only in start must both survive post-processing, each with
    /// DuplicateCount 1.
    /// </summary>
    private static bool DifferentRangesRemain(string nodeId, int firstStart, int secondStart)
    {
        var result = new AuditRunResult();
        var first = CreateIssue("去重范围", "同一结构问题");
        var second = CreateIssue("去重范围", "同一结构问题");
        IssueLocatorService.Apply(first, TestLocator(nodeId, firstStart, 1, first.RuleId, first.IssueCode));
        IssueLocatorService.Apply(second, TestLocator(nodeId, secondStart, 1, second.RuleId, second.IssueCode));
        result.Issues.Add(first);
        result.Issues.Add(second);
        AuditResultPostProcessor.Process(result, null);
        return result.Issues.Count == 2
            && result.Issues.Select(issue => issue.CharacterStart).Distinct().Count() == 2
            && result.Issues.All(issue => issue.DuplicateCount == 1);
    }

    /// <summary>
    /// Joins only Text elements, so tabs, breaks and field instructions are not included.
    /// </summary>
    private static string GetText(WordXml.Paragraph paragraph)
        => string.Concat(paragraph.Descendants<WordXml.Text>().Select(text => text.Text));

    private static string GetRunText(WordXml.Run run)
        => string.Concat(run.Descendants<WordXml.Text>().Select(text => text.Text));

    /// <summary>
    /// Any exception is turned into a failure that names the exception type and message. Each call
    /// adds exactly one bool, which keeps the positional indices stable.
    /// </summary>
    private static void Check(string name, ICollection<bool> checks, ICollection<string> detailList, Func<bool> assertion)
    {
        bool value;
        try
        {
            value = assertion();
        }
        catch (Exception ex)
        {
            value = false;
            detailList.Add($"{name}：失败（{ex.GetType().Name}: {ex.Message}）");
            checks.Add(false);
            return;
        }
        checks.Add(value);
        detailList.Add(name + "：" + (value ? "通过" : "失败"));
    }

    /// <summary>
    /// Adds an already-computed result to the list, with "历史回归" prefixed to the name in the detail
    /// line.
    /// </summary>
    private static void AddHistorical(ICollection<bool> checks, ICollection<string> detailList, string name, bool passed)
    {
        checks.Add(passed);
        detailList.Add("历史回归" + name + "：" + (passed ? "通过" : "失败"));
    }

    /// <summary>
    /// Skips paths that do not exist, so a first run with an empty folder works.
    /// </summary>
    private static void DeleteGenerated(params string[] paths)
    {
        foreach (var path in paths)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }

    /// <summary>
    /// Rereads the whole file and compares its SHA-256 digest byte for byte with the earlier one.
    /// </summary>
    private static bool SourceStillMatches(string path, byte[] hashBefore)
        => hashBefore.SequenceEqual(SHA256.HashData(File.ReadAllBytes(path)));
}
