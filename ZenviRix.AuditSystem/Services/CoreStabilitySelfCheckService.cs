/*
 * Runs a fixed battery of 32 self-checks against the audit engine and the Word comment exporter,
 * using synthetic documents it writes into a fresh timestamped folder under the diagnostics
 * directory. Run builds a document with one target paragraph and four tables nested three deep,
 * audits it, and then drives WordCommentExportService.Generate and its validators with hand-built
 * AuditIssue lists from CreateLocatedIssues. Later checks call WordAuditEngine through RunAudit to
 * compare results across repeats, a rule change, a different document, cancellation and a missing
 * file. Every outcome passes through the local Check into a shared details list and pass counter,
 * and any exception ends the battery early.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Word;
using System.Globalization;
using System.IO;

namespace ZenviRix.AuditSystem.Services;

public static partial class CoreStabilitySelfCheckService
{
    public static CoreStabilitySelfCheckResult Run(string diagnosticsDirectory)
    {
        // The timestamp goes down to milliseconds, so each run normally writes to its own folder;
        // CreateDirectory does nothing if the folder already exists.
        string directory = Path.Combine(diagnosticsDirectory, "CoreStability_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(directory);
        var details = new List<string>();
        int passed = 0;
        // Check appends one labelled pass/fail line to details and increments passed on success,
        // so the final score is simply how many Check calls received true.
        void Check(string name, bool condition)
        {
            details.Add(name + "：" + (condition ? "通过" : "失败"));
            if (condition)
            {
                passed++;
            }
        }

        try
        {
            string source = Path.Combine(directory, "核心稳定性合成文档.docx");
            // The paragraph text written here is later looked up by exact text in
            // CreateLocatedIssues, so the same literal has to be passed to every call that targets
            // this document.
            CreateNestedTableDocument(source, "COMMENT_TARGET_ABCDEFGHIJKLMN");
            string sourceHashBefore = Hash(source);
            List<Table> nestedTables;
            DocumentAuditIndex index;
            var rawResult = new AuditRunResult();
            // The source is opened read-only so that check 29 can compare its hash from before and
            // after all later work.
            using (var document = WordprocessingDocument.Open(source, false))
            {
                MainDocumentPart mainPart = document.MainDocumentPart ?? throw new InvalidDataException("合成文档缺少主文档部件。");
                Body body = mainPart.Document?.Body ?? throw new InvalidDataException("合成文档缺少正文。");
                nestedTables = body.Descendants<Table>().ToList();
                index = DocumentAuditIndexBuilder.Build(document, CancellationToken.None);
                // The synthetic runs use Arial while the rule expects 宋体, so each of the four
                // tables should yield one font issue, one per level.
                TableFormatAuditService.Audit(mainPart, body, new TableRuleSettings { CheckFontName = true, FontName = "宋体" }, rawResult, CancellationToken.None, index);
            }

            // Elements with no index node are dropped, so a table the index missed shows up as a
            // count below 4 in check 6.
            List<DocumentIndexNode> tableNodes = nestedTables.Select(index.FindByElement).Where(node => node != null).Select(node => node!).ToList();
            Check("1. 顶层表格审核", rawResult.Issues.Any(issue => issue.SourceText.Contains("TOP_BAD", StringComparison.Ordinal)));
            Check("2. 一层嵌套表格审核", HasNestedIssue(rawResult, index, "LEVEL1_BAD", 1));
            Check("3. 两层嵌套表格审核", HasNestedIssue(rawResult, index, "LEVEL2_BAD", 2));
            Check("4. 三层嵌套表格审核", HasNestedIssue(rawResult, index, "LEVEL3_BAD", 3));
            // All over an empty sequence returns true, so this check also passes when no
            // LEVEL3_BAD issue exists; check 4 is what requires one.
            Check("5. 嵌套表格问题定位到正确单元格", rawResult.Issues.Where(issue => issue.SourceText.Contains("LEVEL3_BAD", StringComparison.Ordinal)).All(issue =>
            {
                DocumentIndexNode? node = index.FindByNodeId(issue.NodeId);
                return node != null && node.ParentCellNodeId.Length > 0 && node.TablePath.Contains("NestedTable1", StringComparison.Ordinal);
            }));
            // Four tables are expected because CreateNestedTable stops at level 3 (levels 0 to 3).
            // Every count must be exactly 4 and the node ids distinct, so an issue reported twice
            // or a table indexed twice fails the check.
            Check("6. 嵌套表格不重复统计", nestedTables.Count == 4 && tableNodes.Count == 4 && tableNodes.Select(node => node.NodeId).Distinct(StringComparer.Ordinal).Count() == 4 && rawResult.Issues.Count == 4 && rawResult.Issues.Select(issue => issue.NodeId).Distinct(StringComparer.Ordinal).Count() == 4);

            // Issue 0 puts U+0007 in Message, issue 1 puts it in Actual, and issue 2 carries five
            // more characters that XML does not allow, seven in total, which check 9 relies on.
            List<AuditIssue> located = CreateLocatedIssues(source, "COMMENT_TARGET_ABCDEFGHIJKLMN",
                new IssueSpec(0, 1, "问题说明包含" + '\u0007'),
                new IssueSpec(1, 1, "当前情况非法字符", "正常要求", "当前" + '\u0007' + "情况"),
                new IssueSpec(2, 1, "混合非法" + '\0' + '\u000B' + '\u000C' + '\u001F' + '\ud800' + "字符"));
            string attributeOutput = Path.Combine(directory, "非法字符_审核批注版.docx");
            var attributeResult = WordCommentExportService.Generate(source, located, attributeOutput);
            using (var document = WordprocessingDocument.Open(attributeOutput, false))
            {
                MainDocumentPart mainPart = document.MainDocumentPart ?? throw new InvalidDataException("非法字符输出缺少主文档部件。");
                Comments comments = mainPart.WordprocessingCommentsPart?.Comments ?? throw new InvalidDataException("非法字符输出缺少批注。");
                Document body = mainPart.Document ?? throw new InvalidDataException("非法字符输出缺少正文。");
                // This flag is reached only after Open has returned, so it records that the
                // sanitized package could be opened; a failure to open throws into the catch
                // instead.
                bool reopened = true;
                bool hasCommentsPart = mainPart.WordprocessingCommentsPart != null;
                string xml = comments.InnerText;
                var ids = comments.Elements<Comment>().Select(comment => comment.Id?.Value ?? string.Empty).ToList();
                var starts = body.Descendants<CommentRangeStart>().Select(marker => marker.Id?.Value ?? string.Empty).ToList();
                var ends = body.Descendants<CommentRangeEnd>().Select(marker => marker.Id?.Value ?? string.Empty).ToList();
                var references = body.Descendants<CommentReference>().Select(marker => marker.Id?.Value ?? string.Empty).ToList();
                // Requires the number of comments to equal the exporter's reported count, and
                // every comment id to have a range start, a range end and a reference in the body.
                bool allParticipantsMatch = ids.Count == attributeResult.AddedCommentCount
                    && starts.Count(id => ids.Contains(id, StringComparer.Ordinal)) == ids.Count
                    && ends.Count(id => ids.Contains(id, StringComparer.Ordinal)) == ids.Count
                    && references.Count(id => ids.Contains(id, StringComparer.Ordinal)) == ids.Count;
                // Tightens the previous test: ids must be distinct, and each id must appear
                // exactly once as a start, an end and a reference, so stray or duplicated markers
                // fail.
                bool uniqueAndPaired = ids.Count == ids.Distinct(StringComparer.Ordinal).Count()
                    && ids.All(id => starts.Count(value => value == id) == 1
                        && ends.Count(value => value == id) == 1
                        && references.Count(value => value == id) == 1);

                // The sanitized output is expected to spell each removed character as a visible
                // marker such as [U+0007]. Checks 7 and 8 search the concatenated comment text for
                // that marker.
                Check("7. U+0007出现在问题说明时批注导出成功", File.Exists(attributeOutput) && xml.Contains("[U+0007]", StringComparison.Ordinal));
                Check("8. U+0007出现在当前情况时批注导出成功", xml.Contains("当前[U+0007]情况", StringComparison.Ordinal));
                // Seven is the number of illegal characters placed into the three specs above: 1 +
                // 1 + 5.
                Check("9. 多种XML非法字符不会导致导出失败", attributeResult.SanitizedCharacterCount >= 7);
                Check("10. 非法字符清理后Word包能够重新打开", reopened);
                Check("11. Word批注文件包含CommentsPart", hasCommentsPart);
                Check("12. CommentRangeStart、CommentRangeEnd和CommentReference全部存在", allParticipantsMatch);
                Check("13. 所有CommentId唯一且对应", uniqueAndPaired);
            }

            // The result claims one anchored issue but zero added comments, an inconsistent state
            // that the validator is expected to reject with InvalidDataException.
            var zeroCommentResult = new WordCommentExportResult
            {
                TotalIssueCount = 1,
                AnchoredIssueCount = 1,
                AddedCommentCount = 0
            };
            bool expectedFailure = Throws<InvalidDataException>(() =>
                WordCommentExportService.ValidateCommentDocument(source, zeroCommentResult, Array.Empty<string>()));
            Check("14. 生成文件存在但批注数量为0时判定失败", expectedFailure);

            // Both specs cover character 3 with length 1, so they share one location and should
            // end up in one comment with one merged issue.
            var sameLocationIssues = CreateLocatedIssues(source, "COMMENT_TARGET_ABCDEFGHIJKLMN",
                new IssueSpec(3, 1, "同位置字体问题"), new IssueSpec(3, 1, "同位置字号问题"));
            var mergedResult = WordCommentExportService.Generate(source, sameLocationIssues, Path.Combine(directory, "同位置合并.docx"));
            Check("15. 同位置两个问题正确合并到一个批注", mergedResult.AddedCommentCount == 1 && mergedResult.MergedIssueCount == 1);

            var separatedIssues = CreateLocatedIssues(source, "COMMENT_TARGET_ABCDEFGHIJKLMN", new IssueSpec(4, 1, "位置一"), new IssueSpec(5, 1, "位置二"));
            var separatedResult = WordCommentExportService.Generate(source, separatedIssues, Path.Combine(directory, "不同位置不合并.docx"));
            Check("16. 不同位置两个问题不能合并", separatedResult.AddedCommentCount == 2 && separatedResult.MergedIssueCount == 0);

            // Range(0, 14) yields starts 0 to 13, and one more spec at start 0 is appended. That
            // makes 15 issues over 14 distinct positions, so the expected result is 14 comments
            // and 1 merge.
            var fifteenIssueSpecifications = Enumerable.Range(0, 14)
                .Select(indexValue => new IssueSpec(indexValue, 1, "问题" + indexValue.ToString(CultureInfo.InvariantCulture)))
                .Concat(new[] { new IssueSpec(0, 1, "同位置附加问题") })
                .ToArray();
            var fifteenIssues = CreateLocatedIssues(source, "COMMENT_TARGET_ABCDEFGHIJKLMN", fifteenIssueSpecifications);
            var fifteenResult = WordCommentExportService.Generate(source, fifteenIssues, Path.Combine(directory, "十五问题十四批注.docx"));
            Check("17. 15个问题、14个批注、1个合并时映射完整", fifteenResult.TotalIssueCount == 15 && fifteenResult.AddedCommentCount == 14 && fifteenResult.MergedIssueCount == 1 && fifteenResult.IsComplete);

            // The mapping reports 15 issues but only 14 mappings, so one issue has no recorded
            // outcome; ValidateIssueMappings is expected to throw for it.
            var incompleteResult = BuildArtificialIncompleteMapping();
            bool incompleteDetected = Throws<InvalidDataException>(() => WordCommentExportService.ValidateIssueMappings(incompleteResult));
            Check("18. 15个问题、14个批注、无合并时能够发现丢失", incompleteDetected);

            // One issue that can be located is paired with one marked NotLocated, so the export
            // must anchor one comment and send the other to the appendix.
            AuditIssue emptySource = CreateLocatedIssues(source, "COMMENT_TARGET_ABCDEFGHIJKLMN", new IssueSpec(6, 1, "可定位问题"))[0];
            var unlocated = new AuditIssue
            {
                RuleId = "SELF_UNLOCATED",
                IssueCode = "SELF_UNLOCATED",
                Category = "自检",
                Location = "文档属性",
                Message = "无法精确定位的问题",
                Expected = "无",
                Actual = "有",
                TargetType = "Document",
                Confidence = LocationConfidence.NotLocated
            };
            var appendixResult = WordCommentExportService.Generate(source, new[] { emptySource, unlocated }, Path.Combine(directory, "未定位附录.docx"));
            bool appendixExists;
            using (var document = WordprocessingDocument.Open(appendixResult.OutputFilePath, false))
            {
                // The appendix is detected by searching the whole main document text for its
                // heading string.
                appendixExists = document.MainDocumentPart?.Document?.InnerText.Contains("未定位问题汇总", StringComparison.Ordinal) ?? false;
            }

            Check("19. 未定位问题进入末尾附录", appendixResult.UnlocatedAppendixCount == 1 && appendixExists);
            // Each of the two issues must have a mapping whose disposition is a defined enum
            // member, so no issue is left with an unset or out-of-range state.
            Check("20. 每个AuditIssue都有输出状态", appendixResult.Mappings.Count == 2 && appendixResult.Mappings.All(mapping => Enum.IsDefined(mapping.ExportDisposition)));
            Check("21. 不存在无声丢失的问题", appendixResult.IsComplete && appendixResult.FailedIssueCount == 0 && appendixResult.Mappings.Count == appendixResult.TotalIssueCount);

            AuditRuleSet stabilityRules = CreateStabilityRules(enabled: true);
            // Five separate engine runs on the same file and rules. Fingerprints depend on issue
            // order, so results that are equal but reordered still count as different.
            var repeatedRuns = Enumerable.Range(0, 5).Select(_ => RunAudit(source, stabilityRules, CancellationToken.None)).ToList();
            string firstFingerprint = BuildIssueFingerprint(repeatedRuns[0]);
            bool allSucceeded = repeatedRuns.All(result => result.IsCompleted && string.IsNullOrWhiteSpace(result.ErrorMessage));
            bool allRepeats = allSucceeded && repeatedRuns.All(result =>
                result.Issues.Count == repeatedRuns[0].Issues.Count
                && result.IssueSetHash == repeatedRuns[0].IssueSetHash
                && BuildIssueFingerprint(result) == firstFingerprint);
            // Only the first two runs are compared here; check 23 extends the comparison to all
            // five and adds the issue count and IssueSetHash.
            Check("22. 同一文档连续审核2次结果一致", allSucceeded && BuildIssueFingerprint(repeatedRuns[0]) == BuildIssueFingerprint(repeatedRuns[1]));
            Check("23. 同一文档连续审核5次结果一致", allRepeats);

            // Turning off the font-name rule removes the four font issues, so both the
            // rule-profile hash and the issue-set hash should differ from the baseline run.
            AuditRunResult changedRules = RunAudit(source, CreateStabilityRules(enabled: false), CancellationToken.None);
            Check("24. 更换规则后结果能够正常变化", changedRules.IsCompleted && changedRules.RuleProfileHash != repeatedRuns[0].RuleProfileHash && changedRules.IssueSetHash != repeatedRuns[0].IssueSetHash);

            string differentSource = Path.Combine(directory, "更换后的文档.docx");
            // The same structure with a different paragraph text gives different file bytes, so a
            // different SourceFileHash shows the engine read the new file.
            CreateNestedTableDocument(differentSource, "DIFFERENT_COMMENT_TARGET");
            AuditRunResult changedDocument = RunAudit(differentSource, stabilityRules, CancellationToken.None);
            Check("25. 更换文档后不会复用旧缓存", changedDocument.IsCompleted && changedDocument.SourceFileHash != repeatedRuns[0].SourceFileHash);

            // The token is cancelled before the run starts, so the audit should report
            // IsCancelled, and the following run with no token has to complete normally.
            using var cancellation = new CancellationTokenSource();
            cancellation.Cancel();
            AuditRunResult cancelled = RunAudit(source, stabilityRules, cancellation.Token);
            AuditRunResult afterCancellation = RunAudit(source, stabilityRules, CancellationToken.None);
            Check("26. 取消一次审核后重新审核正常", cancelled.IsCancelled && afterCancellation.IsCompleted);

            // The path does not exist. The engine is expected to return a result carrying an error
            // message rather than throw, and the next run on the real source must still complete.
            AuditRunResult failed = RunAudit(Path.Combine(directory, "不存在.docx"), stabilityRules, CancellationToken.None);
            AuditRunResult afterFailure = RunAudit(source, stabilityRules, CancellationToken.None);
            Check("27. 审核失败后重新审核正常", !string.IsNullOrWhiteSpace(failed.ErrorMessage) && afterFailure.IsCompleted);
            Check("28. 问题集合Hash稳定", repeatedRuns.Select(result => result.IssueSetHash).Distinct(StringComparer.Ordinal).Count() == 1 && repeatedRuns[0].IssueSetHash.Length == 64);
            // SourceFileHash has to match Hash, which is uppercase hex from Convert.ToHexString,
            // so this also requires the engine to use the same hash and format.
            Check("29. 原Word审核前后Hash不变", sourceHashBefore == Hash(source) && repeatedRuns.All(result => result.SourceFileHash == sourceHashBefore));

            string cancelledOutput = Path.Combine(directory, "取消导出.docx");
            using (var exportCancellation = new CancellationTokenSource())
            {
                exportCancellation.Cancel();
                // The Throws result is ignored. If Generate raises a different exception it
                // reaches the catch and ends the battery, and check 30 only inspects the folder
                // afterward.
                Throws<OperationCanceledException>(() =>
                    WordCommentExportService.Generate(source, sameLocationIssues, cancelledOutput, exportCancellation.Token));
            }

            // The glob patterns cover temporary names for both .docx and .docm outputs anywhere in
            // the self-check folder, not only those of the cancelled export.
            Check("30. 导出失败后不存在遗留临时文件", !Directory.EnumerateFiles(directory, "*.__tmp_*.docx").Any() && !Directory.EnumerateFiles(directory, "*.__tmp_*.docm").Any());
            Check("31. 成功导出后不存在.docx.tmp", !Directory.EnumerateFiles(directory, "*.docx.tmp").Any());

            string sourceMacro = Path.Combine(directory, "宏文档.docm");
            // The copy keeps the .docx content but takes a .docm name. The check then confirms the
            // output path keeps the source's extension.
            File.Copy(source, sourceMacro);
            string outputMacro = Path.Combine(directory, "宏文档_审核批注版.docm");
            var macroResult = WordCommentExportService.Generate(sourceMacro,
                CreateLocatedIssues(sourceMacro, "COMMENT_TARGET_ABCDEFGHIJKLMN", new IssueSpec(0, 1, "docm问题")), outputMacro);
            Check("32. docm继续保持docm扩展名", File.Exists(macroResult.OutputFilePath) && Path.GetExtension(macroResult.OutputFilePath).Equals(".docm", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception exception)
        {
            // Once an exception lands here, the remaining checks never run, so passed stays below
            // 32 and the overall result fails.
            details.Add("自检异常：" + AppLogService.SanitizeForDisplay(exception.ToString()));
        }

        // The total of 32 appears twice. Adding or removing a Check call requires changing both
        // values, or the overall result can never pass.
        return new CoreStabilitySelfCheckResult(passed == 32, passed, 32, details);
    }

    /// <summary>
    /// Matches an issue by its source text and then confirms that the index node it points to sits
    /// at the expected nesting depth. Issues whose NodeId is not in the index are skipped.
    /// </summary>
    private static bool HasNestedIssue(AuditRunResult result, DocumentAuditIndex index, string text, int expectedLevel)
    {
        return result.Issues.Any(issue => issue.SourceText.Contains(text, StringComparison.Ordinal)
            && index.FindByNodeId(issue.NodeId) is { } node
            && node.NestedTableLevel == expectedLevel);
    }

    private static void CreateNestedTableDocument(string filePath, string commentText)
    {
        // Writes a new package whose body holds the plain target paragraph followed by the
        // four-level nested table.
        using var document = WordprocessingDocument.Create(filePath, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        MainDocumentPart mainPart = document.AddMainDocumentPart();
        mainPart.Document = new Document();
        var body = mainPart.Document.AppendChild(new Body());
        body.Append(new Paragraph(new Run(new Text(commentText))));
        body.Append(CreateNestedTable(0));
        mainPart.Document.Save();
    }

    /// <summary>
    /// Builds one single-cell table whose run is forced to Arial and labelled TOP_BAD at level 0 or
    /// LEVELn_BAD below it. Below level 3 it recurses to put the next table inside the cell. For
    /// example, level 0 contains level 1, which contains level 2, which contains level 3.
    /// </summary>
    private static Table CreateNestedTable(int level)
    {
        string text = level == 0 ? "TOP_BAD" : "LEVEL" + level + "_BAD";
        var run = new Run(
            new RunProperties(new RunFonts { EastAsia = "Arial", Ascii = "Arial", HighAnsi = "Arial" }),
            new Text(text));
        var cell = new TableCell(new Paragraph(run));
        if (level < 3)
        {
            cell.Append(CreateNestedTable(level + 1));
            // WordprocessingML requires a table cell to end with a paragraph, so an empty one
            // follows the nested table.
            cell.Append(new Paragraph());
        }

        return new Table(new TableRow(cell));
    }

    /// <summary>
    /// Rebuilds the index from the file and finds the single paragraph whose text equals
    /// paragraphText; Single throws if none or more than one match. Each spec becomes an
    /// Exact-confidence issue over [Start, Start+Length). Ids come from the spec's position in this
    /// call, so separate calls reuse CORE_SELF_0 and so on.
    /// </summary>
    private static List<AuditIssue> CreateLocatedIssues(string source, string paragraphText, params IssueSpec[] specifications)
    {
        using var document = WordprocessingDocument.Open(source, false);
        var index = DocumentAuditIndexBuilder.Build(document, CancellationToken.None);
        DocumentIndexNode paragraph = index.ParagraphNodes.Single(node => string.Equals(node.OriginalText, paragraphText, StringComparison.Ordinal));
        var issues = new List<AuditIssue>();
        for (int order = 0; order < specifications.Length; order++)
        {
            IssueSpec specification = specifications[order];
            var issue = new AuditIssue
            {
                RuleId = "CORE_SELF_" + order.ToString(CultureInfo.InvariantCulture),
                IssueCode = "CORE_SELF_" + order.ToString(CultureInfo.InvariantCulture),
                Category = "核心稳定性自检",
                Location = "合成正文",
                Message = specification.Message,
                Expected = specification.Expected,
                Actual = specification.Actual,
                SourceText = paragraphText,
                HighlightText = paragraphText.Substring(specification.Start, specification.Length),
                HighlightStart = specification.Start,
                HighlightLength = specification.Length,
                TargetType = "Paragraph",
                Locator = index.CreateLocator(paragraph, specification.Start, specification.Length, "CORE_SELF_" + order.ToString(CultureInfo.InvariantCulture), "CORE_SELF_" + order.ToString(CultureInfo.InvariantCulture), LocationConfidence.Exact)
            };
            issues.Add(issue);
        }

        return issues;
    }

    private static WordCommentExportResult BuildArtificialIncompleteMapping()
    {
        var result = new WordCommentExportResult
        {
            TotalIssueCount = 15,
            AnchoredIssueCount = 14,
            AddedCommentCount = 14,
            CommentedIssueCount = 14
        };
        // Only indexes 0 to 13 get mappings, so one of the 15 claimed issues is deliberately left
        // without one.
        for (int index = 0; index < 14; index++)
        {
            result.Mappings.Add(new IssueExportMapping
            {
                IssueId = "ISSUE-" + index.ToString(CultureInfo.InvariantCulture),
                ExportDisposition = IssueExportDisposition.Commented,
                CommentId = index.ToString(CultureInfo.InvariantCulture)
            });
        }

        return result;
    }

    /// <summary>
    /// Only the table font-name check is toggled, with 宋体 as the required font, so the enabled and
    /// disabled rule sets differ in exactly one setting.
    /// </summary>
    private static AuditRuleSet CreateStabilityRules(bool enabled)
    {
        return new AuditRuleSet
        {
            Table = { CheckFontName = enabled, FontName = "宋体" }
        };
    }

    private static AuditRunResult RunAudit(string source, AuditRuleSet rules, CancellationToken cancellationToken)
    {
        // Blocks on the asynchronous audit so that the self-check can compare results step by step
        // in a fixed order.
        return new WordAuditEngine(null).RunAsync(source, rules, null, cancellationToken).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Joins the identifying and positional fields of each issue with '|' and the issues with
    /// newlines in their result order, giving a string that differs if any issue, position or order
    /// changes between runs.
    /// </summary>
    private static string BuildIssueFingerprint(AuditRunResult result)
    {
        return string.Join("\n", result.Issues.Select(issue => string.Join("|",
            issue.RuleId,
            issue.IssueCode,
            issue.SourcePart,
            issue.NodeId,
            issue.CharacterStart,
            issue.CharacterLength,
            issue.CorrectRequirement,
            issue.CurrentCondition)));
    }

    /// <summary>
    /// True when the action throws TException; any other exception is not caught.
    /// </summary>
    private static bool Throws<TException>(Action action) where TException : Exception
    {
        try
        {
            action();
            return false;
        }
        catch (TException)
        {
            return true;
        }
    }

    /// <summary>
    /// Streams the whole file through SHA-256 and returns uppercase hex, the same form that check
    /// 29 compares against the engine's SourceFileHash.
    /// </summary>
    private static string Hash(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// Start and Length index into the target paragraph text; Expected and Actual default to empty
    /// when a spec only needs a message.
    /// </summary>
    private sealed record IssueSpec(int Start, int Length, string Message, string Expected = "", string Actual = "");
}
