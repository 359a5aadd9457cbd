/*
 * Copies a Word document to a temporary file and attaches each audit issue to the paragraph found
 * by IssueLocatorService as a native comment. Issues it cannot anchor are listed in a summary
 * section appended to the body. Generate builds one mapping per issue and groups located issues by
 * paragraph and range key. For each group it inserts a Comment plus CommentRangeStart,
 * CommentRangeEnd and CommentReference, splitting runs so the range covers only the highlighted
 * characters. After saving it recounts the mappings, reopens the temporary package to verify every
 * generated comment ID, and rechecks the source hash before moving the file to its final name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ZenviRix.AuditSystem.Audit;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Services;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Word;

/// <summary>
/// 将审核问题写入 Word 的原生批注。
///
/// 只修改批注 Part 和精确批注范围；拆分 Run 时保留原有字体、字号、颜色、粗体等正文格式。
/// 空白段落使用不可见锚点 Run 承载批注；无法可靠定位的问题写入文末问题汇总。
/// </summary>
public static class WordCommentExportService
{
    /// <summary>
    /// Used when the configured author is blank after sanitizing or is rejected by
    /// NormalizeCommentAuthor.
    /// </summary>
    private const string DefaultCommentAuthor = "鉴文审核";

    /// <summary>
    /// Exports with default WordCommentExportOptions; the five-argument Generate holds the full
    /// flow and its failure rules.
    /// </summary>
    public static WordCommentExportResult Generate(
        string sourceFilePath,
        IEnumerable<AuditIssue> issues,
        string? outputFilePath = null,
        CancellationToken cancellationToken = default)
    {
        return Generate(sourceFilePath, issues, outputFilePath, new WordCommentExportOptions(), cancellationToken);
    }

    /// <summary>
    /// Runs the whole export and returns counts plus one IssueExportMapping per issue. It writes
    /// IssueId, WasCommentExported and LocationFailureReason back onto the caller's issue objects,
    /// and for failed groups also Confidence and IsPreciselyLocated. Any exception deletes the
    /// temporary file, and also deletes the committed output if the failure came after the move.
    /// </summary>
    public static WordCommentExportResult Generate(
        string sourceFilePath,
        IEnumerable<AuditIssue> issues,
        string? outputFilePath,
        WordCommentExportOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFilePath);

        ArgumentNullException.ThrowIfNull(issues);
        ArgumentNullException.ThrowIfNull(options);

        // Opened before any text is sanitized; its ReplacementCount is read after saving and
        // copied into the result.
        using var sanitizationSession = XmlTextSanitizer.BeginSession();

        // A missing source fails before any output path is chosen or any folder is created.
        if (!File.Exists(sourceFilePath))
        {
            throw new FileNotFoundException("没有找到需要生成批注版的Word文件。", sourceFilePath);
        }

        // Materialized once, so the input sequence is enumerated a single time and the same
        // objects are used for mapping, locating and grouping. An empty list is rejected rather
        // than producing a copy with no comments.
        List<AuditIssue> issueList = [.. issues];
        if (issueList.Count == 0)
        {
            throw new InvalidOperationException("当前没有可以写入Word批注的审核问题。");
        }

        // A blank output path derives "<name>_审核批注版<ext>" next to the source. Either way,
        // PrepareOutputPath picks a numbered name when the file already exists, so an existing
        // file is never chosen directly.
        string targetFilePath = string.IsNullOrWhiteSpace(outputFilePath)
            ? BuildDefaultOutputPath(sourceFilePath)
            : PrepareOutputPath(outputFilePath);

        string sourceFullPath = Path.GetFullPath(sourceFilePath);
        // Taken before the copy and compared against a second hash after validation, to detect the
        // source changing while the export ran.
        string sourceHashBeforeBytes = ComputeSha256(sourceFullPath);
        string requestedFinalFullPath = Path.GetFullPath(targetFilePath);
        // The case-insensitive comparison of full paths keeps the output from targeting the source
        // even when only the letter case differs.
        if (string.Equals(sourceFullPath, requestedFinalFullPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("批注版输出路径不能与原始Word文件相同。");
        }

        string? finalOutputDirectory = Path.GetDirectoryName(requestedFinalFullPath);
        if (!string.IsNullOrWhiteSpace(finalOutputDirectory))
        {
            // Created up front because both the temporary file and the committed file are placed
            // in this folder.
            Directory.CreateDirectory(finalOutputDirectory);
        }

        // The temporary file sits in the same folder as the final path, so the later File.Move
        // stays within one directory. Building the name also rejects extensions other than .docx
        // and .docm.
        string temporaryOutputFilePath = BuildTemporaryWordPath(requestedFinalFullPath);
        WordCommentExportResult result = new()
        {
            OutputFilePath = requestedFinalFullPath,
            TotalIssueCount = issueList.Count
        };
        // Keyed by object identity, so two distinct issues that compare equal still get separate
        // mappings. Add throws if the same issue object appears twice in the list.
        Dictionary<AuditIssue, IssueExportMapping> mappingByIssue = new(ReferenceComparer<AuditIssue>.Instance);

        foreach (AuditIssue issue in issueList)
        {
            // Missing IDs are filled with a new GUID in "N" form (32 hex digits, no hyphens),
            // because ValidateIssueMappings later requires every mapping to have a non-blank,
            // unique IssueId.
            if (string.IsNullOrWhiteSpace(issue.IssueId))
            {
                issue.IssueId = Guid.NewGuid().ToString("N");
            }

            // Each mapping starts as Failed and only the comment and appendix paths below change
            // that. An issue that falls through both stays Failed and makes validation throw.
            IssueExportMapping mapping = CreateIssueExportMapping(issue);
            result.Mappings.Add(mapping);
            mappingByIssue.Add(issue, mapping);
        }

        // Collects the IDs written by this run; ValidateCommentDocument checks these, not comments
        // that were already in the source.
        HashSet<string> generatedCommentIds = new(StringComparer.Ordinal);
        // Set only after the commit, so the catch block deletes the final file only when this call
        // created it.
        string? finalOutputFilePath = null;
        try
        {
            // The GUID in the temporary name makes a collision unlikely, and overwrite: false
            // makes one fail instead of replacing another file.
            File.Copy(sourceFullPath, temporaryOutputFilePath, overwrite: false);
            using (WordprocessingDocument wordDocument = WordprocessingDocument.Open(temporaryOutputFilePath, true))
            {
                MainDocumentPart mainPart = wordDocument.MainDocumentPart
                    ?? throw new InvalidDataException("Word文件缺少主文档部件。");
                Body body = mainPart.Document?.Body
                    ?? throw new InvalidDataException("Word文件中没有找到正文内容。");

                // 与统一定位服务使用同一棵索引树。
                DocumentAuditIndex auditIndex = DocumentAuditIndexBuilder.Build(wordDocument, cancellationToken);
                // Locating runs against the index built from the temporary copy, so the Paragraph
                // objects it returns belong to the same tree that is edited and saved here.
                IssueLocatorService issueLocator = new(auditIndex);

                WordprocessingCommentsPart commentPart = GetOrCreateCommentsPart(mainPart);
                // An existing comments part is reused so existing comments keep their IDs. A part
                // whose root is missing gets a new empty Comments element.
                Comments comments = commentPart.Comments ?? (commentPart.Comments = new Comments());
                // New IDs start one above the highest numeric ID found in the comments part and in
                // the comment markers of the body, headers, footers, footnotes and endnotes.
                int commentId = GetNextCommentId(mainPart, comments);

                // OOXML 批注范围不能跨段落结束；但这里保存的是可安全插入标记的段落对象。
                List<CommentAnchorGroup> exportGroups = [];
                List<AuditIssue> unlocatedIssues = [];
                // One-based position in issueList. It is used in warnings and, when merging is
                // off, to make each issue's range key unique.
                int issueOrdinal = 0;

                foreach (AuditIssue issue in issueList)
                {
                    issueOrdinal++;
                    cancellationToken.ThrowIfCancellationRequested();

                    IssueLocationResult locationResult = issueLocator.Locate(issue);
                    // When the located node is not itself a paragraph, the enclosing paragraph is
                    // looked up from the located element. Either way, only a Paragraph element can
                    // become the anchor.
                    DocumentIndexNode? locatedNode = locationResult.Node?.ElementType == "Paragraph"
                        ? locationResult.Node
                        : auditIndex.FindParagraph(locationResult.Element);
                    Paragraph? targetParagraph = locatedNode?.Element as Paragraph;

                    // Word 批注必须能写入可验证的原文段落。这里仅允许使用统一定位服务
                    // 判定可批注的主文档段落；其他位置都不能作为批注锚点，否则会出现
                    // “挂到错误文字并留下红色批注”的风险。
                    if (targetParagraph is null || !locationResult.CanAttachComment || !SupportsWordCommentAnchor(locatedNode))
                    {
                        // This running count is later replaced by CompleteMappingStatistics from
                        // the final dispositions.
                        result.SkippedIssueCount++;
                        if (string.IsNullOrWhiteSpace(issue.LocationFailureReason))
                        {
                            // A reason already set on the issue is kept. Otherwise a main-document
                            // paragraph gets the locator's reason, or a default confidence message
                            // when that reason is empty, and any other part gets the body-only
                            // message.
                            issue.LocationFailureReason = SupportsWordCommentAnchor(locatedNode)
                                ? (locationResult.FailureReason.Length > 0
                                    ? locationResult.FailureReason
                                    : "定位置信度低于正文批注门槛。")
                                : "Word批注仅支持正文及正文表格；非正文位置已保留原位置并写入文末问题汇总。";
                        }
                        result.Warnings.Add($"问题{issueOrdinal}未能定位；RuleId={issue.RuleId}；{issue.LocationFailureReason}");
                        unlocatedIssues.Add(issue);
                        // The appendix entry ID is assigned later, once all failures from both
                        // loops are known.
                        MarkAsUnlocated(mappingByIssue[issue], issue.LocationFailureReason);
                        continue;
                    }

                    // Issues with the same key in the same paragraph share one comment. For
                    // example, two issues at offset 5 length 3 in the same node and part produce
                    // the same OFFSET key and become one comment listing both.
                    string rangeKey = BuildCommentRangeKey(issue);
                    if (!options.MergeSameLocationIssues)
                    {
                        // Appending the ordinal makes every key distinct, so each issue gets its
                        // own comment even on an identical range.
                        rangeKey += "|ISSUE:" + issueOrdinal.ToString();
                    }

                    // Linear search over the groups. A match needs the very same Paragraph object,
                    // so identical text in two different paragraphs never merges.
                    CommentAnchorGroup? existingGroup = exportGroups.FirstOrDefault(item =>
                        ReferenceEquals(item.Paragraph, targetParagraph)
                        && string.Equals(item.RangeKey, rangeKey, StringComparison.Ordinal));

                    if (existingGroup is null)
                    {
                        existingGroup = new CommentAnchorGroup
                        {
                            Paragraph = targetParagraph,
                            RangeKey = rangeKey
                        };
                        exportGroups.Add(existingGroup);
                    }

                    // Counts the issue as anchored as soon as it joins a group; the count is
                    // decremented below for any group whose comment cannot be written.
                    existingGroup.Issues.Add(issue);
                    result.AnchoredIssueCount++;
                }

                foreach (CommentAnchorGroup group in exportGroups)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The ID is consumed even if the group fails, leaving a gap in the numbering;
                    // validation only requires IDs to be unique.
                    string currentCommentId = commentId.ToString();
                    commentId++;

                    // False means a character range was required but could not be built; in that
                    // case no Comment element is appended for this ID.
                    bool added = AddCommentToParagraph(comments, group.Paragraph, group.Issues, currentCommentId, options);
                    if (added)
                    {
                        result.AddedCommentCount++;
                        generatedCommentIds.Add(currentCommentId);
                        // The first issue of a group owns the comment (Commented) and the rest
                        // point to it (MergedIntoComment). This keeps CommentedIssueCount equal to
                        // the number of comments added, which ValidateIssueMappings checks.
                        for (int issueIndex = 0; issueIndex < group.Issues.Count; issueIndex++)
                        {
                            AuditIssue mappedIssue = group.Issues[issueIndex];
                            mappedIssue.WasCommentExported = true;
                            IssueExportMapping mapping = mappingByIssue[mappedIssue];
                            if (issueIndex == 0)
                            {
                                mapping.ExportDisposition = IssueExportDisposition.Commented;
                                mapping.CommentId = currentCommentId;
                            }
                            else
                            {
                                mapping.ExportDisposition = IssueExportDisposition.MergedIntoComment;
                                mapping.MergedCommentId = currentCommentId;
                            }

                            mapping.FailureReason = string.Empty;
                        }
                        continue;
                    }

                    // Issues in a group that could not be anchored are downgraded to unlocated and
                    // sent to the appendix, undoing their earlier count as anchored.
                    foreach (AuditIssue issue in group.Issues)
                    {
                        issue.Confidence = LocationConfidence.NotLocated;
                        issue.IsPreciselyLocated = false;
                        issue.LocationFailureReason = "目标段落已找到，但无法在不破坏复杂 Word 结构的前提下建立精确字符范围。";
                        unlocatedIssues.Add(issue);
                        result.SkippedIssueCount++;
                        result.AnchoredIssueCount--;
                        MarkAsUnlocated(mappingByIssue[issue], issue.LocationFailureReason);
                    }
                }

                // 未定位问题写入文末附录，并将每条附录映射回 IssueId。
                if (unlocatedIssues.Count > 0)
                {
                    // Numbering follows the order of unlocatedIssues, which is also the order in
                    // which AppendUnlocatedIssueSummary numbers its entries, so UNLOCATED-1 names
                    // the first appendix entry. Locator failures come first, then group failures
                    // in group order.
                    for (int ordinal = 0; ordinal < unlocatedIssues.Count; ordinal++)
                    {
                        mappingByIssue[unlocatedIssues[ordinal]].AppendixEntryId = $"UNLOCATED-{ordinal + 1}";
                    }

                    AppendUnlocatedIssueSummary(body, unlocatedIssues);
                }

                // Both parts are saved before the using block disposes the package; the temporary
                // file is then reopened read-only for validation.
                comments.Save();
                mainPart.Document.Save();
            }

            result.SanitizedCharacterCount = sanitizationSession.ReplacementCount;
            // Recomputes every disposition count from the mappings, replacing the running
            // SkippedIssueCount, before validation compares the counts.
            CompleteMappingStatistics(result);
            ValidateIssueMappings(result);
            // Validation reads the saved temporary file. If it throws, the finally block deletes
            // that file and nothing is committed.
            ValidateCommentDocument(temporaryOutputFilePath, result, generatedCommentIds);

            string sourceHashAfterBytes = ComputeSha256(sourceFullPath);
            // A mismatch aborts without committing; the temporary copy is discarded by the finally
            // block.
            if (!string.Equals(sourceHashBeforeBytes, sourceHashAfterBytes, StringComparison.Ordinal))
            {
                throw new IOException("导出期间原始Word文件发生变化，已停止生成。请关闭正在编辑该文件的程序后重试。");
            }

            // May return a different, numbered path if the requested name was taken in the
            // meantime; the result reports the returned path.
            finalOutputFilePath = CommitTemporaryWordFile(temporaryOutputFilePath, requestedFinalFullPath);
            if (!File.Exists(finalOutputFilePath))
            {
                throw new IOException("批注版未能提交为最终Word文件。");
            }
            result.OutputFilePath = finalOutputFilePath;
            result.SourceHashBefore = sourceHashBeforeBytes;
            result.SourceHashAfter = sourceHashAfterBytes;
            AppLogService.WriteInfo(
                $"Word批注输出完整：审核问题{result.TotalIssueCount}；" +
                $"批注气泡{result.AddedCommentCount}；" +
                $"合并问题{result.MergedIssueCount}；" +
                $"未定位附录{result.UnlocatedAppendixCount}；" +
                $"失败{result.FailedIssueCount}；" +
                $"XML非法字符清理{result.SanitizedCharacterCount}。");
            return result;
        }
        catch
        {
            // Only a committed output is deleted here; the temporary file is handled by the
            // finally block on every path.
            if (!string.IsNullOrWhiteSpace(finalOutputFilePath))
            {
                TryDeleteFailedOutput(finalOutputFilePath);
            }
            throw;
        }
        finally
        {
            // After a successful commit the temporary path no longer exists, so this does nothing;
            // after a failure it removes the partial copy.
            TryDeleteFailedOutput(temporaryOutputFilePath);
        }
    }

    /// <summary>
    /// Appends to the end of the body a page break, a centered bold title, an intro line with the
    /// count, and five paragraphs per issue: metadata, message, expected, actual and reason.
    /// Entries are numbered from 1 in list order, and blank fields become a dash or a default
    /// phrase.
    /// </summary>
    private static void AppendUnlocatedIssueSummary(Body body, IReadOnlyList<AuditIssue> issues)
    {
        body.Append(new Paragraph(
            new Run(new Break { Type = BreakValues.Page })));

        // All three font slots are set so that Chinese and Latin characters in the title use the
        // same face.
        body.Append(new Paragraph(
            new ParagraphProperties(
                new Justification { Val = JustificationValues.Center }),
            new Run(
                new RunProperties(
                    new Bold(),
                    new FontSize { Val = "32" },  // 16磅
                    new RunFonts
                    {
                        EastAsia = "宋体",
                        Ascii = "宋体",
                        HighAnsi = "宋体"
                    }),
                new Text(XmlTextSanitizer.Sanitize("未定位问题汇总")))));

        body.Append(new Paragraph(
            new Run(
                new Text(XmlTextSanitizer.Sanitize($"以下{issues.Count}项问题无法可靠绑定到原文具体文字，系统未随意挂到其他位置。"))
                { Space = SpaceProcessingModeValues.Preserve })));

        int ordinal = 0;
        foreach (AuditIssue issue in issues)
        {
            ordinal++;
            // A missing page number, location or failure reason is replaced by a fixed phrase, so
            // every entry has all five lines.
            string pageText = issue.PageNumber.HasValue ? $"第{issue.PageNumber.Value}页" : "页码未知";
            string inferredLocation = string.IsNullOrWhiteSpace(issue.Location) ? "无法推测具体位置" : issue.Location;
            string failureReason = string.IsNullOrWhiteSpace(issue.LocationFailureReason) ? "没有足够信息建立可靠文字锚点。" : issue.LocationFailureReason;
            string metadataLine = $"{ordinal}. 分类：{issue.Category}；页码：{pageText}；推测位置：{inferredLocation}";

            body.Append(CreateCommentParagraph(metadataLine));
            body.Append(CreateCommentParagraph($"   问题说明：{issue.Message}"));
            body.Append(CreateCommentParagraph($"   正确要求：{(string.IsNullOrWhiteSpace(issue.Expected) ? "—" : issue.Expected)}"));
            body.Append(CreateCommentParagraph($"   当前情况：{(string.IsNullOrWhiteSpace(issue.Actual) ? "—" : issue.Actual)}"));
            body.Append(CreateCommentParagraph($"   未定位原因：{failureReason}"));
        }
    }

    /// <summary>
    /// Character offsets take precedence over highlight offsets, field by field. A negative
    /// CharacterStart falls back to HighlightStart, and a non-positive CharacterLength falls back
    /// to HighlightLength. Example: CharacterStart -1, HighlightStart 4, CharacterLength 0 and
    /// HighlightLength 6 give start 4 and length 6; the recorded length is clamped to zero or more.
    /// </summary>
    private static IssueExportMapping CreateIssueExportMapping(AuditIssue issue)
    {
        int start = issue.CharacterStart >= 0 ? issue.CharacterStart : issue.HighlightStart;
        int length = issue.CharacterLength > 0 ? issue.CharacterLength : issue.HighlightLength;
        return new IssueExportMapping
        {
            IssueId = issue.IssueId,
            RuleId = issue.RuleId,
            IssueCode = issue.IssueCode,
            SourcePart = issue.SourcePart,
            NodeId = issue.NodeId,
            CharacterStart = start,
            CharacterLength = Math.Max(0, length),
            ExportDisposition = IssueExportDisposition.Failed,
            FailureReason = "问题尚未写入输出文件。"
        };
    }

    /// <summary>
    /// Clears any comment IDs so validation expects no comment for this issue. AppendixEntryId is
    /// filled later, just before the appendix is written.
    /// </summary>
    private static void MarkAsUnlocated(IssueExportMapping mapping, string reason)
    {
        mapping.ExportDisposition = IssueExportDisposition.AppendedAsUnlocated;
        mapping.CommentId = string.Empty;
        mapping.MergedCommentId = string.Empty;
        mapping.FailureReason = reason;
    }

    /// <summary>
    /// Counts each disposition once. SkippedIssueCount is derived as appendix plus skipped-by-rule
    /// plus failed, so merged issues are not counted as skipped.
    /// </summary>
    private static void CompleteMappingStatistics(WordCommentExportResult result)
    {
        result.CommentedIssueCount = result.Mappings.Count(mapping => mapping.ExportDisposition == IssueExportDisposition.Commented);
        result.MergedIssueCount = result.Mappings.Count(mapping => mapping.ExportDisposition == IssueExportDisposition.MergedIntoComment);
        result.UnlocatedAppendixCount = result.Mappings.Count(mapping => mapping.ExportDisposition == IssueExportDisposition.AppendedAsUnlocated);
        result.SkippedByRuleCount = result.Mappings.Count(mapping => mapping.ExportDisposition == IssueExportDisposition.SkippedByRule);
        result.FailedIssueCount = result.Mappings.Count(mapping => mapping.ExportDisposition == IssueExportDisposition.Failed);
        result.SkippedIssueCount = result.UnlocatedAppendixCount + result.SkippedByRuleCount + result.FailedIssueCount;
    }

    /// <summary>
    /// Throws InvalidDataException on the first broken rule. The rules are: one mapping per issue;
    /// non-blank, unique IssueIds; dispositions summing to the total; no Failed mapping; one
    /// Commented mapping per added comment; anchored equal to commented plus merged; and an ID for
    /// each commented, merged or appendix disposition. It reads counts filled by
    /// CompleteMappingStatistics, so that must run first.
    /// </summary>
    internal static void ValidateIssueMappings(WordCommentExportResult result)
    {
        if (result.Mappings.Count != result.TotalIssueCount)
        {
            throw new InvalidDataException($"问题输出映射不完整：问题{result.TotalIssueCount}，映射{result.Mappings.Count}。");
        }

        if (result.Mappings.Any(mapping => string.IsNullOrWhiteSpace(mapping.IssueId))
            || result.Mappings.Select(mapping => mapping.IssueId).Distinct(StringComparer.Ordinal).Count() != result.Mappings.Count)
        {
            throw new InvalidDataException("问题输出映射中的IssueId缺失或重复。");
        }

        // Example: 10 issues with 4 commented, 3 merged and 3 appendix sum to 10 and pass this
        // check. A mapping left Failed is still rejected by the next check even when the sum
        // balances.
        int accountedIssueCount = result.CommentedIssueCount
            + result.MergedIssueCount
            + result.UnlocatedAppendixCount
            + result.SkippedByRuleCount
            + result.FailedIssueCount;
        if (accountedIssueCount != result.TotalIssueCount)
        {
            throw new InvalidDataException($"问题输出数量不守恒：问题{result.TotalIssueCount}，已核对{accountedIssueCount}。");
        }

        if (result.FailedIssueCount > 0)
        {
            throw new InvalidDataException($"有{result.FailedIssueCount}项问题未完成输出，批注版不完整。");
        }

        if (result.CommentedIssueCount != result.AddedCommentCount
            || result.AnchoredIssueCount != result.CommentedIssueCount + result.MergedIssueCount)
        {
            throw new InvalidDataException("问题映射与Word批注气泡数量不一致。");
        }

        if (result.Mappings.Any(mapping => mapping.ExportDisposition == IssueExportDisposition.Commented
                && string.IsNullOrWhiteSpace(mapping.CommentId))
            || result.Mappings.Any(mapping => mapping.ExportDisposition == IssueExportDisposition.MergedIntoComment
                && string.IsNullOrWhiteSpace(mapping.MergedCommentId))
            || result.Mappings.Any(mapping => mapping.ExportDisposition == IssueExportDisposition.AppendedAsUnlocated
                && string.IsNullOrWhiteSpace(mapping.AppendixEntryId)))
        {
            throw new InvalidDataException("问题输出映射缺少批注或附录标识。");
        }
    }

    /// <summary>
    /// Example: a final path "report.docx" gives "report.__tmp_&lt;32 hex digits&gt;.docx" in the
    /// same folder; any extension other than .docx or .docm throws.
    /// </summary>
    private static string BuildTemporaryWordPath(string finalPath)
    {
        string directory = Path.GetDirectoryName(finalPath) ?? Environment.CurrentDirectory;
        string baseName = Path.GetFileNameWithoutExtension(finalPath);
        string extension = Path.GetExtension(finalPath);
        if (!extension.Equals(".docx", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".docm", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Word批注版临时文件必须以.docx或.docm结尾。");
        }

        return Path.Combine(directory, $"{baseName}.__tmp_{Guid.NewGuid():N}{extension}");
    }

    /// <summary>
    /// Reopens the saved package read-only and checks its structure. There must be exactly one
    /// comments part and unique, non-blank Comment IDs. Each ID generated by this run needs exactly
    /// one Comment, CommentRangeStart, CommentRangeEnd and CommentReference in document.xml, and
    /// mappings may reference only generated IDs. Markers in headers, footers and notes are not
    /// counted here.
    /// </summary>
    internal static void ValidateCommentDocument(
        string filePath,
        WordCommentExportResult exportResult,
        IReadOnlyCollection<string> generatedCommentIds)
    {
        using WordprocessingDocument package = WordprocessingDocument.Open(filePath, false);
        MainDocumentPart mainPart = package.MainDocumentPart
            ?? throw new InvalidDataException("批注版缺少主文档部件。");
        // A package with no comments part, or more than one attached to the main part, is
        // rejected.
        int commentPartCount = mainPart.Parts.Count(part => part.OpenXmlPart is WordprocessingCommentsPart);
        if (commentPartCount != 1)
        {
            throw new InvalidDataException("批注部件数量异常，无法生成可靠的Word批注版。");
        }

        OpenXmlElement commentsRoot = (mainPart.WordprocessingCommentsPart
            ?? throw new InvalidDataException("批注版缺少comments.xml。")).Comments
            ?? throw new InvalidDataException("批注版缺少Comments根元素。");
        Document document = mainPart.Document
            ?? throw new InvalidDataException("批注版缺少正文根元素。");

        // A missing or blank ID, or two comments sharing an ID, fails validation; this includes
        // comments that came from the source document.
        List<string?> commentIdValues = [.. commentsRoot.Elements<Comment>().Select(comment => comment.Id?.Value)];
        if (commentIdValues.Any(string.IsNullOrWhiteSpace)
            || commentIdValues.Select(id => id!).Distinct(StringComparer.Ordinal).Count() != commentIdValues.Count)
        {
            throw new InvalidDataException("批注CommentId缺失或重复。");
        }
        List<string> commentIds = [.. commentIdValues.Select(id => id!)];

        // 必须数 Document.xml 中的标记，而不能把 WordprocessingCommentsPart 及其关系
        // 当作损坏：该 part 通过 document relationship 合法地从 document root 可达。
        List<string> rangeStartIds = [.. document.Descendants<CommentRangeStart>()
            .Select(marker => marker.Id?.Value)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!)];
        List<string> rangeEndIds = [.. document.Descendants<CommentRangeEnd>()
            .Select(marker => marker.Id?.Value)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!)];
        List<string> referenceIds = [.. document.Descendants<CommentReference>()
            .Select(marker => marker.Id?.Value)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!)];

        if (exportResult.AnchoredIssueCount > 0 && exportResult.AddedCommentCount == 0)
        {
            throw new InvalidDataException("存在可定位问题，但没有生成任何Word批注。");
        }

        if (generatedCommentIds.Count != exportResult.AddedCommentCount)
        {
            throw new InvalidDataException("批注计数与生成结果不一致。");
        }

        // Counts entries in comments.xml whose ID is one of ours; because IDs are unique, this
        // equals the number of generated IDs present.
        if (commentIds.Count(id => generatedCommentIds.Contains(id)) != exportResult.AddedCommentCount)
        {
            throw new InvalidDataException("comments.xml中的新增批注数量与生成结果不一致。");
        }

        foreach (string commentId in generatedCommentIds)
        {
            // Example: for generated ID "7", one Comment, one start and one end but zero
            // references fails, and the message lists all four counts.
            int commentCount = commentIds.Count(id => string.Equals(id, commentId, StringComparison.Ordinal));
            int startCount = rangeStartIds.Count(id => string.Equals(id, commentId, StringComparison.Ordinal));
            int endCount = rangeEndIds.Count(id => string.Equals(id, commentId, StringComparison.Ordinal));
            int referenceCount = referenceIds.Count(id => string.Equals(id, commentId, StringComparison.Ordinal));
            if (commentCount != 1 || startCount != 1 || endCount != 1 || referenceCount != 1)
            {
                throw new InvalidDataException(
                    $"批注{commentId}的Comment、RangeStart、RangeEnd或Reference不完整：" +
                    $"Comment={commentCount}，RangeStart={startCount}，" +
                    $"RangeEnd={endCount}，Reference={referenceCount}。");
            }
        }

        foreach (IssueExportMapping mapping in exportResult.Mappings)
        {
            // Appendix and other dispositions carry no comment ID; the empty string skips them.
            string mappedCommentId = mapping.ExportDisposition switch
            {
                IssueExportDisposition.Commented => mapping.CommentId,
                IssueExportDisposition.MergedIntoComment => mapping.MergedCommentId,
                _ => string.Empty
            };
            if (mappedCommentId.Length > 0 && !generatedCommentIds.Contains(mappedCommentId))
            {
                throw new InvalidDataException("问题输出映射引用了不存在的批注ID。");
            }
        }
    }

    /// <summary>
    /// Moves without overwriting. If the move throws an IOException and the target now exists, a
    /// free numbered name is chosen and the move is retried once. A second failure, or any other
    /// exception, propagates to Generate, whose finally block removes the temporary file.
    /// </summary>
    private static string CommitTemporaryWordFile(string temporaryPath, string requestedFinalPath)
    {
        string commitPath = requestedFinalPath;
        try
        {
            File.Move(temporaryPath, commitPath, overwrite: false);
        }
        catch (IOException) when (File.Exists(commitPath))
        {
            // 目标文件已存在时绝不覆盖它，
            // 而是在同目录生成一个当前未被占用的新编号文件。
            commitPath = PrepareOutputPath(commitPath);
            File.Move(temporaryPath, commitPath, overwrite: false);
        }

        return commitPath;
    }

    /// <summary>
    /// Example: "report.docx" gives "report_审核批注版.docx" in the same folder, or a numbered variant
    /// from PrepareOutputPath if that name exists.
    /// </summary>
    private static string BuildDefaultOutputPath(string sourceFilePath)
    {
        string sourceDirectory = Path.GetDirectoryName(sourceFilePath) ?? Environment.CurrentDirectory;
        string baseName = Path.GetFileNameWithoutExtension(sourceFilePath);
        string extension = Path.GetExtension(sourceFilePath);
        string requestedPath = Path.Combine(sourceDirectory, $"{baseName}_审核批注版{extension}");

        return PrepareOutputPath(requestedPath);
    }

    /// <summary>
    /// Returns the full path when it is free; otherwise it appends _2, _3 and so on before the
    /// extension until a name is free. Example: if report.docx and report_2.docx both exist, the
    /// result is report_3.docx. A file created after this check is handled by
    /// CommitTemporaryWordFile.
    /// </summary>
    private static string PrepareOutputPath(string requestedPath)
    {
        string requestedFullPath = Path.GetFullPath(requestedPath);

        if (!File.Exists(requestedFullPath))
        {
            return requestedFullPath;
        }

        string directory = Path.GetDirectoryName(requestedFullPath) ?? Environment.CurrentDirectory;
        string baseName = Path.GetFileNameWithoutExtension(requestedFullPath);
        string extension = Path.GetExtension(requestedFullPath);

        int index = 2;
        string newPath;

        do
        {
            newPath = Path.Combine(directory, $"{baseName}_{index}{extension}");
            index++;
        }
        while (File.Exists(newPath));

        return newPath;
    }

    /// <summary>
    /// Swallows every exception, so cleanup in the catch and finally blocks never replaces the
    /// exception being reported.
    /// </summary>
    private static void TryDeleteFailedOutput(string outputFilePath)
    {
        try
        {
            if (File.Exists(outputFilePath))
            {
                File.Delete(outputFilePath);
            }
        }
        catch
        {
            // 删除失败不影响主要错误信息，使用方可稍后手动删除。
        }
    }

    /// <summary>
    /// The new part is added under the main part, and it gets an empty Comments root so Generate
    /// can append to it at once.
    /// </summary>
    private static WordprocessingCommentsPart GetOrCreateCommentsPart(MainDocumentPart mainPart)
    {
        WordprocessingCommentsPart? commentsPart = mainPart.WordprocessingCommentsPart;

        if (commentsPart is not null)
        {
            return commentsPart;
        }

        commentsPart = mainPart.AddNewPart<WordprocessingCommentsPart>();
        commentsPart.Comments = new Comments();

        return commentsPart;
    }

    // 同时扫描正文、页眉、页脚、脚注和尾注中的批注标记。
    // 即使某些标记与 WordprocessingCommentsPart 没有直接关系，也不会复用已有编号。
    private static int GetNextCommentId(MainDocumentPart mainPart, Comments comments)
    {
        // The marker roots are enumerated three times, and each enumeration runs the iterator over
        // the parts again.
        List<string?> ids =
        [
            .. comments.Elements<Comment>().Select(comment => comment.Id?.Value),
            .. GetCommentMarkerRoots(mainPart).SelectMany(root => root.Descendants<CommentRangeStart>())
                .Select(marker => marker.Id?.Value),
            .. GetCommentMarkerRoots(mainPart).SelectMany(root => root.Descendants<CommentRangeEnd>())
                .Select(marker => marker.Id?.Value),
            .. GetCommentMarkerRoots(mainPart).SelectMany(root => root.Descendants<CommentReference>())
                .Select(marker => marker.Id?.Value)
        ];

        // Example: IDs "0", "3" and "x" give a maximum of 3, so numbering starts at 4. Non-numeric
        // or missing IDs are ignored, and a document with none starts at 0.
        int maximum = -1;
        foreach (string? id in ids)
        {
            if (int.TryParse(id, out int parsed))
            {
                maximum = Math.Max(maximum, parsed);
            }
        }

        return maximum + 1;
    }

    /// <summary>
    /// Lazily yields the main document root, every header and footer root, and the footnotes and
    /// endnotes roots, skipping any part whose root element is null.
    /// </summary>
    private static IEnumerable<OpenXmlElement> GetCommentMarkerRoots(MainDocumentPart mainPart)
    {
        if (mainPart.Document is not null)
        {
            yield return mainPart.Document;
        }

        foreach (HeaderPart header in mainPart.HeaderParts)
        {
            if (header.Header is not null)
            {
                yield return header.Header;
            }
        }

        foreach (FooterPart footer in mainPart.FooterParts)
        {
            if (footer.Footer is not null)
            {
                yield return footer.Footer;
            }
        }

        Footnotes? footnotes = mainPart.FootnotesPart?.Footnotes;
        if (footnotes is not null)
        {
            yield return footnotes;
        }

        Endnotes? endnotes = mainPart.EndnotesPart?.Endnotes;
        if (endnotes is not null)
        {
            yield return endnotes;
        }
    }

    /// <summary>
    /// Only nodes whose SourcePart is "MainDocument" (in any case) qualify, which covers body
    /// paragraphs and body tables but not headers, footers or notes. A null node gives false.
    /// </summary>
    private static bool SupportsWordCommentAnchor(DocumentIndexNode? paragraphNode)
    {
        return (paragraphNode?.SourcePart ?? string.Empty)
            .Equals("MainDocument", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves a paragraph from TargetType, TargetIndex and TargetSubIndex, falling back to text
    /// search with HighlightText, AnchorText and SourceText. Indices are one-based, and zero or
    /// negative means not given. Unknown target types search the non-empty paragraphs of
    /// bodyParagraphs by text, and null is returned when nothing matches.
    /// </summary>
    internal static Paragraph? FindTargetParagraph(
        MainDocumentPart mainPart,
        Body body,
        IReadOnlyList<Paragraph> bodyParagraphs,
        AuditIssue issue)
    {
        string targetType = issue.TargetType ?? string.Empty;

        // The table index counts every table in the body, nested ones included, in document order.
        // The sub-index counts only paragraphs in that table that have visible text.
        if (string.Equals(targetType, "TableParagraph", StringComparison.OrdinalIgnoreCase))
        {
            Table? table = GetOneBasedItem(body.Descendants<Table>(), issue.TargetIndex);
            if (table is null)
            {
                return null;
            }

            List<Paragraph> tableParagraphs = GetNonEmptyParagraphs(table.Descendants<Paragraph>());
            Paragraph? addressedParagraph = GetOneBasedItem(tableParagraphs, issue.TargetSubIndex);
            if (addressedParagraph is not null)
            {
                return addressedParagraph;
            }

            return FindByAnchorText(tableParagraphs, issue.HighlightText, issue.AnchorText, issue.SourceText);
        }

        // For whole-table issues, text search wins over the sub-index. The last resort is the
        // first table paragraph that has content besides its properties.
        if (string.Equals(targetType, "Table", StringComparison.OrdinalIgnoreCase))
        {
            Table? table = GetOneBasedItem(body.Descendants<Table>(), issue.TargetIndex);
            if (table is null)
            {
                return null;
            }

            List<Paragraph> tableParagraphs = GetNonEmptyParagraphs(table.Descendants<Paragraph>());
            Paragraph? anchoredTableParagraph = FindByAnchorText(
                tableParagraphs,
                issue.HighlightText,
                issue.AnchorText,
                issue.SourceText);
            if (anchoredTableParagraph is not null)
            {
                return anchoredTableParagraph;
            }

            if (issue.TargetSubIndex > 0)
            {
                Paragraph? addressedParagraph = GetOneBasedItem(tableParagraphs, issue.TargetSubIndex);
                if (addressedParagraph is not null)
                {
                    return addressedParagraph;
                }
            }

            return tableParagraphs.FirstOrDefault(CanAttachComment);
        }

        // Indexes every body paragraph, empty ones included, but accepts the hit only if it has
        // child content; otherwise it searches all paragraphs by text.
        if (string.Equals(targetType, "DocumentParagraph", StringComparison.OrdinalIgnoreCase))
        {
            List<Paragraph> allParagraphs = [.. body.Descendants<Paragraph>()];
            Paragraph? addressedParagraph = GetOneBasedItem(allParagraphs, issue.TargetIndex);
            if (addressedParagraph is not null && CanAttachComment(addressedParagraph))
            {
                return addressedParagraph;
            }

            return FindByAnchorText(allParagraphs, issue.HighlightText, issue.AnchorText, issue.SourceText);
        }

        if (string.Equals(targetType, "BlankParagraph", StringComparison.OrdinalIgnoreCase))
        {
            // 只用主 Body 的直接段落下标，
            // 否则嵌套容器内首个段落会被误写成正文批注、后续索引也会整体错位。
            List<Paragraph> directBodyParagraphs = [.. body.Elements<Paragraph>()];
            // Example: TargetIndex 3 returns the third direct child paragraph of Body. An index of
            // 0 or one past the end returns null, with no text fallback.
            int blankParagraphIndex = issue.TargetIndex - 1;
            if (blankParagraphIndex >= 0 && blankParagraphIndex < directBodyParagraphs.Count)
            {
                return directBodyParagraphs[blankParagraphIndex];
            }

            return null;
        }

        if (string.Equals(targetType, "BodyImage", StringComparison.OrdinalIgnoreCase))
        {
            // Picks paragraphs that contain a DrawingML drawing or a VML picture, keeping the
            // order of bodyParagraphs, and returns the TargetIndex-th of them.
            IEnumerable<Paragraph> imageParagraphs = bodyParagraphs.Where(paragraph =>
                paragraph.Descendants<Drawing>().Any()
                || paragraph.Descendants<DocumentFormat.OpenXml.Wordprocessing.Picture>().Any());

            return GetOneBasedItem(imageParagraphs, issue.TargetIndex);
        }

        if (string.Equals(targetType, "Paragraph", StringComparison.OrdinalIgnoreCase)
            || string.Equals(targetType, "ParagraphRange", StringComparison.OrdinalIgnoreCase))
        {
            // Auditable paragraphs exclude table content, paragraphs without visible text, and
            // heading or TOC lines, so TargetIndex counts ordinary body text only.
            List<Paragraph> auditableParagraphs = GetAuditableBodyParagraphs(mainPart, body);
            Paragraph? indexedParagraph = GetOneBasedItem(auditableParagraphs, issue.TargetIndex);
            if (indexedParagraph is not null)
            {
                return indexedParagraph;
            }

            // 段落下标无法命中时，退回到 HighlightText 的安全后备搜索。
            return FindByAnchorText(auditableParagraphs, issue.HighlightText, issue.AnchorText, issue.SourceText);
        }

        if (targetType.StartsWith("Heading", StringComparison.OrdinalIgnoreCase))
        {
            // "Heading2" asks for level 2; a plain "Heading" yields 0, which matches headings of
            // every level.
            int requestedHeadingLevel = TryReadHeadingLevel(targetType, out int level) ? level : 0;
            List<Paragraph> headingParagraphs = GetHeadingParagraphs(mainPart, body, requestedHeadingLevel);

            // Headings try AnchorText before SourceText and HighlightText, unlike the other
            // branches, and use the index only when text search fails.
            Paragraph? exactHeading = FindByAnchorText(headingParagraphs, issue.AnchorText, issue.SourceText, issue.HighlightText);
            if (exactHeading is not null)
            {
                return exactHeading;
            }

            return GetOneBasedItem(headingParagraphs, issue.TargetIndex);
        }

        return FindByAnchorText(GetNonEmptyParagraphs(bodyParagraphs), issue.HighlightText, issue.AnchorText, issue.SourceText);
    }

    private static List<Paragraph> GetAuditableBodyParagraphs(MainDocumentPart mainPart, Body body)
    {
        Styles? styles = mainPart.StyleDefinitionsPart?.Styles;
        return [.. body.Descendants<Paragraph>()
            .Where(paragraph => !paragraph.Ancestors<Table>().Any()
                && HasVisibleParagraphText(paragraph)
                && !IsHeadingParagraph(paragraph, styles))];
    }

    /// <summary>
    /// A paragraph qualifies when it is outside tables, has visible text and resolves to a heading
    /// level; a requestedLevel of 0 or less accepts any level.
    /// </summary>
    private static List<Paragraph> GetHeadingParagraphs(MainDocumentPart mainPart, Body body, int requestedLevel)
    {
        Styles? styles = mainPart.StyleDefinitionsPart?.Styles;
        return [.. body.Descendants<Paragraph>().Where(paragraph =>
        {
            if (paragraph.Ancestors<Table>().Any() || !HasVisibleParagraphText(paragraph))
            {
                return false;
            }

            int? headingLevel = ResolveHeadingLevel(paragraph, styles);
            return headingLevel.HasValue && (requestedLevel <= 0 || headingLevel.Value == requestedLevel);
        })];
    }

    /// <summary>
    /// 判断段落是否为标题或目录行，这类段落不作为正文目标段落。
    /// </summary>
    private static bool IsHeadingParagraph(Paragraph paragraph, Styles? styles)
    {
        // Any resolved heading level counts as a heading. Otherwise, style ID and style name are
        // joined so either can carry the TOC marker; for example, a style named "TOC 1" matches.
        if (ResolveHeadingLevel(paragraph, styles).HasValue)
        {
            return true;
        }

        string styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? string.Empty;
        Style? style = FindStyle(styles, styleId);
        string styleText = styleId + " " + (style?.StyleName?.Val?.Value ?? string.Empty);

        return styleText.Contains("目录", StringComparison.OrdinalIgnoreCase)
            || styleText.Contains("TOC", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks, in order: an outline level set directly on the paragraph; then, along the basedOn
    /// chain, each style's outline level or a level read from a heading-like ID or name; and
    /// finally a level read from the paragraph's own style ID text. Returns null for body text.
    /// </summary>
    private static int? ResolveHeadingLevel(Paragraph paragraph, Styles? styles)
    {
        int? directOutlineLevel = ConvertOutlineLevel(paragraph.ParagraphProperties?.OutlineLevel);
        if (directOutlineLevel.HasValue)
        {
            return directOutlineLevel;
        }

        string styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? string.Empty;
        HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);
        string currentStyleId = styleId;

        // 沿继承链读取真实大纲级别。
        for (int depth = 0; depth < 16 && !string.IsNullOrWhiteSpace(currentStyleId) && visited.Add(currentStyleId); depth++)
        {
            Style? style = FindStyle(styles, currentStyleId);
            if (style is null)
            {
                break;
            }

            int? outlineLevel = ConvertOutlineLevel(style.StyleParagraphProperties?.OutlineLevel);
            if (outlineLevel.HasValue)
            {
                return outlineLevel;
            }

            string styleText = currentStyleId + " " + (style.StyleName?.Val?.Value ?? string.Empty);
            // Example: a style named "标题 3" with no outline level resolves to 3.
            if ((styleText.Contains("Heading", StringComparison.OrdinalIgnoreCase)
                 || styleText.Contains("标题", StringComparison.OrdinalIgnoreCase))
                && TryReadHeadingLevel(styleText, out int level))
            {
                return level;
            }

            currentStyleId = style.BasedOn?.Val?.Value ?? string.Empty;
        }

        // Also covers a heading-like style ID whose definition is absent from the styles part.
        if ((styleId.Contains("Heading", StringComparison.OrdinalIgnoreCase)
             || styleId.Contains("标题", StringComparison.OrdinalIgnoreCase))
            && TryReadHeadingLevel(styleId, out int fallbackLevel))
        {
            return fallbackLevel;
        }

        return null;
    }

    /// <summary>
    /// Linear, case-insensitive match on StyleId. A null styles part or a blank ID returns null.
    /// </summary>
    private static Style? FindStyle(Styles? styles, string styleId)
    {
        if (styles is null || string.IsNullOrWhiteSpace(styleId))
        {
            return null;
        }

        return styles.Elements<Style>().FirstOrDefault(style =>
            string.Equals(style.StyleId?.Value, styleId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// OOXML outline levels are zero-based, so a stored 0 maps to display level 1. Stored values
    /// that map outside 1–9, including 9, return null.
    /// </summary>
    private static int? ConvertOutlineLevel(OutlineLevel? outlineLevel)
    {
        if (outlineLevel?.Val == null)
        {
            return null;
        }

        int displayLevel = outlineLevel.Val.Value + 1;
        return displayLevel is >= 1 and <= 9 ? displayLevel : null;
    }

    /// <summary>
    /// The first digit from 1 to 9 anywhere in the text wins; for example, "Heading 2" gives 2.
    /// With no such digit, a Chinese numeral from one to nine is looked for, and '0' is never read
    /// as a level.
    /// </summary>
    private static bool TryReadHeadingLevel(string text, out int level)
    {
        level = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        foreach (char item in text)
        {
            if (item is >= '1' and <= '9')
            {
                level = item - '0';
                return true;
            }
        }

        Dictionary<char, int> chineseNumbers = new()
        {
            ['一'] = 1,
            ['二'] = 2,
            ['三'] = 3,
            ['四'] = 4,
            ['五'] = 5,
            ['六'] = 6,
            ['七'] = 7,
            ['八'] = 8,
            ['九'] = 9
        };

        foreach (KeyValuePair<char, int> pair in chineseNumbers)
        {
            if (text.Contains(pair.Key))
            {
                level = pair.Value;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Candidates are tried in argument order, and the first one with any positive score returns
    /// its best paragraph; a later candidate is used only when every earlier one finds nothing. On
    /// a score tie, the earlier paragraph is kept.
    /// </summary>
    private static Paragraph? FindByAnchorText(IEnumerable<Paragraph> paragraphs, params string[] candidateTexts)
    {
        List<Paragraph> paragraphList = GetNonEmptyParagraphs(paragraphs);

        foreach (string candidate in candidateTexts)
        {
            // Trailing ellipsis characters are stripped, since a truncated anchor would otherwise
            // fail both equality and containment.
            string normalized = NormalizeSearchText(candidate).TrimEnd('…');
            if (normalized.Length < 2)
            {
                continue;
            }

            // The token is the first 80 normalized characters; it lets a long anchor match a
            // paragraph that holds only its beginning.
            string token = normalized.Length > 80 ? normalized[..80] : normalized;
            Paragraph? best = null;
            int bestScore = -1;

            foreach (Paragraph paragraph in paragraphList)
            {
                string paragraphText = NormalizeSearchText(GetParagraphText(paragraph));
                if (paragraphText.Length < 2)
                {
                    continue;
                }

                int score = GetAnchorMatchScore(paragraphText, normalized, token);
                // A paragraph with no content besides its properties is skipped even when it
                // scores best.
                if (score > bestScore && CanAttachComment(paragraph))
                {
                    best = paragraph;
                    bestScore = score;
                }
            }

            if (best is not null && bestScore > 0)
            {
                return best;
            }
        }

        return null;
    }

    /// <summary>
    /// 为文本匹配建立确定性优先级，避免“包含最长文本”直接击败“完整等值分片”。
    /// 较高分数表示更完整、更安全的锚点。
    /// </summary>
    private static int GetAnchorMatchScore(string paragraphText, string normalizedAnchor, string token)
    {
        // Example for anchor "abcdef": a paragraph "abcdef" scores 10000 and "xxabcdefxx" scores
        // 8006. When the anchor is longer than a 14-character paragraph it contains, that
        // paragraph scores 3014. Anything else scores -1 and is never picked.
        if (string.Equals(paragraphText, normalizedAnchor, StringComparison.OrdinalIgnoreCase))
        {
            return 10_000;
        }

        if (paragraphText.Contains(normalizedAnchor, StringComparison.OrdinalIgnoreCase))
        {
            return 8_000 + Math.Min(normalizedAnchor.Length, 1_000);
        }

        if (paragraphText.Contains(token, StringComparison.OrdinalIgnoreCase))
        {
            return 6_000 + Math.Min(token.Length, 1_000);
        }

        // 反向包含只适用于足够长的唯一文本；短标题、批注或目录词不参与反向匹配，
        // 以防抽象锚点把批注错误地挂到相邻短段落上。
        if (paragraphText.Length >= 12 && normalizedAnchor.Contains(paragraphText, StringComparison.OrdinalIgnoreCase))
        {
            return 3_000 + Math.Min(paragraphText.Length, 1_000);
        }

        return -1;
    }

    private static List<Paragraph> GetNonEmptyParagraphs(IEnumerable<Paragraph> paragraphs)
    {
        return [.. paragraphs.Where(HasVisibleParagraphText)];
    }

    private static bool HasVisibleParagraphText(Paragraph paragraph)
    {
        return !string.IsNullOrWhiteSpace(GetParagraphText(paragraph));
    }

    /// <summary>
    /// Uses the same offset precedence as the mappings. The key takes the OFFSET form when start
    /// and length are both valid, otherwise TEXT with the highlight text, otherwise PARAGRAPH.
    /// Example: "MainDocument|p12|OFFSET|4|3".
    /// </summary>
    private static string BuildCommentRangeKey(AuditIssue issue)
    {
        int start = issue.CharacterStart >= 0 ? issue.CharacterStart : issue.HighlightStart;
        int length = issue.CharacterLength > 0 ? issue.CharacterLength : issue.HighlightLength;

        string baseKey = start >= 0 && length > 0
            ? string.Join("|", issue.SourcePart, issue.NodeId, "OFFSET", start, length)
            : !string.IsNullOrEmpty(issue.HighlightText)
                ? string.Join("|", issue.SourcePart, issue.NodeId, "TEXT", issue.HighlightText)
                : string.Join("|", issue.SourcePart, issue.NodeId, "PARAGRAPH", start, length);

        // Table issues append rule, code, table coordinates and expected and actual values, so
        // they merge only when all of these match.
        if (!IsTableIssue(issue))
        {
            return baseKey;
        }

        // 表格问题必须在所有作用范围键上单独计数：同一空白段落可能同时出现
        // 多个表格格式问题，它们不能仅因为“段落和高亮文本相同”就压成一条批注。
        return string.Join("|",
            baseKey,
            "TABLE-RULE",
            issue.RuleId,
            issue.IssueCode,
            issue.TableIndex,
            issue.RowIndex,
            issue.CellIndex,
            issue.ParagraphIndex,
            issue.Expected,
            issue.Actual);
    }

    /// <summary>
    /// Any of three signals marks a table issue: a positive TableIndex, a TargetType starting with
    /// "Table", or a locator whose TableIndex is 0 or more.
    /// </summary>
    private static bool IsTableIssue(AuditIssue issue)
    {
        return issue.TableIndex > 0
            || issue.TargetType.StartsWith("Table", StringComparison.OrdinalIgnoreCase)
            || issue.Locator?.TableIndex >= 0;
    }

    /// <summary>
    /// Appends the Comment to comments.xml, wraps the chosen range in CommentRangeStart and
    /// CommentRangeEnd with the same ID, and appends a reference run at the end of the paragraph.
    /// It returns false, before touching comments.xml, when an issue carries offsets or highlight
    /// text but no precise range is found. Without such data, the range covers all non-property
    /// children.
    /// </summary>
    private static bool AddCommentToParagraph(
        Comments comments,
        Paragraph paragraph,
        IReadOnlyList<AuditIssue> issues,
        string commentId,
        WordCommentExportOptions options)
    {
        bool blankParagraphWithoutVisibleText = !HasVisibleParagraphText(paragraph);
        // The invisible anchor is created only for blank-line and table-cell-paragraph issues;
        // other issues on a paragraph without visible text use its existing children.
        bool allowBlankLineFallback = issues.Any(issue =>
            string.Equals(issue.TargetType, "BlankParagraph", StringComparison.OrdinalIgnoreCase)
            || string.Equals(issue.TargetType, "TableCellParagraph", StringComparison.OrdinalIgnoreCase));

        OpenXmlElement? blankParagraphAnchor = null;
        if (blankParagraphWithoutVisibleText && allowBlankLineFallback)
        {
            // 使用一个不可见但真实存在的文本 Run 承载批注范围。
            // 这样不会写入正文文字、不会改变既有 Run 的格式，也不会把相邻文字当作批注范围。
            blankParagraphAnchor = EnsureBlankParagraphCommentAnchor(paragraph);
        }

        List<OpenXmlElement> paragraphChildren = [.. paragraph.ChildElements
            .Where(element => element is not ParagraphProperties)];

        if (paragraphChildren.Count == 0)
        {
            // An empty paragraph that got no anchor throws here, which aborts the whole export
            // through Generate's catch block.
            throw new InvalidOperationException("目标段落没有可以添加批注的内容。");
        }

        // OOXML 批注范围不能跨段落结束。这里会优先切分精确命中的一段连续文本，
        // 使批注只包住高亮片段，而不是整个句子；若命中内容跨多个 Run，则使用最小闭合范围。
        CommentRangeTarget? preciseRange = blankParagraphAnchor is null
            ? FindPreciseCommentRange(paragraph, issues)
            : new CommentRangeTarget
            {
                StartElement = blankParagraphAnchor,
                EndElement = blankParagraphAnchor
            };
        // Operator precedence makes each issue test "valid character offsets OR valid highlight
        // offsets OR non-empty highlight text".
        bool requiresPreciseRange = blankParagraphAnchor is null
            && issues.Any(issue => issue.CharacterStart >= 0 && issue.CharacterLength > 0
                || issue.HighlightStart >= 0 && issue.HighlightLength > 0
                || !string.IsNullOrEmpty(issue.HighlightText));
        if (blankParagraphAnchor is null && requiresPreciseRange && preciseRange is null)
        {
            return false;
        }

        // The start marker goes before the first element and the end marker after the last, so
        // both sit at the same nesting level as those elements.
        OpenXmlElement firstChild = preciseRange?.StartElement ?? paragraphChildren.First();
        OpenXmlElement lastChild = preciseRange?.EndElement ?? paragraphChildren.Last();

        Comment comment = BuildComment(issues, commentId, options);
        comments.Append(comment);

        CommentRangeStart commentRangeStart = new()
        {
            Id = commentId
        };

        CommentRangeEnd commentRangeEnd = new()
        {
            Id = commentId
        };

        firstChild.InsertBeforeSelf(commentRangeStart);
        lastChild.InsertAfterSelf(commentRangeEnd);

        // The reference run is appended after all existing content, so it follows the range end
        // marker.
        paragraph.Append(new Run(
            new RunProperties(
                new RunStyle
                {
                    Val = "CommentReference"
                }),
            new CommentReference
            {
                Id = commentId
            }));

        return true;
    }

    /// <summary>
    /// The anchor is a zero-width space at 1-point size (sz is in half-points) with proofing off,
    /// appended after the existing content. It gives the range real text without adding visible
    /// characters.
    /// </summary>
    private static Run EnsureBlankParagraphCommentAnchor(Paragraph paragraph)
    {
        Run anchorRun = new(
            new RunProperties(
                new NoProof(),
                new FontSize { Val = "2" },
                new FontSizeComplexScript { Val = "2" }),
            new Text("\u200B")
            {
                Space = SpaceProcessingModeValues.Preserve
            });

        paragraph.Append(anchorRun);
        return anchorRun;
    }

    /// <summary>
    /// 在段落内部找到一组连续 Run，使其拼接文本包含所有问题要求精确批注的片段。
    ///
    /// 字符偏移优先于高亮文本匹配。这样短词即使出现多次，
    /// 也能绑定到真实命中的字符；只有问题缺少偏移时才退回到文本搜索。
    /// </summary>
    private static CommentRangeTarget? FindPreciseCommentRange(Paragraph paragraph, IEnumerable<AuditIssue> issues)
    {
        List<AuditIssue> issueList = [.. issues];
        // Only the first issue with usable offsets is tried by offset. If that exact split fails,
        // the method falls back to the highlight texts of every issue in the group.
        AuditIssue? offsetIssue = issueList.FirstOrDefault(issue =>
            issue.CharacterStart >= 0 && issue.CharacterLength > 0
            || issue.HighlightStart >= 0 && issue.HighlightLength > 0);

        if (offsetIssue is not null)
        {
            int offsetStart = offsetIssue.CharacterStart >= 0
                ? offsetIssue.CharacterStart
                : offsetIssue.HighlightStart;
            int offsetLength = offsetIssue.CharacterLength > 0
                ? offsetIssue.CharacterLength
                : offsetIssue.HighlightLength;

            CommentRangeTarget? offsetRange = TryCreateExactCommentRange(paragraph, offsetStart, offsetLength);
            if (offsetRange is not null)
            {
                return offsetRange;
            }
        }

        List<string> highlightTexts = issueList
            .Select(issue => issue.HighlightText)
            .Where(text => !string.IsNullOrEmpty(text))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (highlightTexts.Count == 0)
        {
            return null;
        }

        List<RunTextSegment> segments = [];
        StringBuilder paragraphText = new();

        // Builds the paragraph's logical text run by run, recording each run's span and the direct
        // paragraph child that holds it: the run itself, or for example a hyperlink around it.
        foreach (Run run in paragraph.Descendants<Run>())
        {
            string runText = GetRunText(run);
            if (string.IsNullOrEmpty(runText))
            {
                continue;
            }

            OpenXmlElement? directChild = GetDirectParagraphChild(paragraph, run);
            if (directChild is null)
            {
                continue;
            }

            int start = paragraphText.Length;
            paragraphText.Append(runText);

            segments.Add(new RunTextSegment
            {
                StartIndex = start,
                EndIndex = paragraphText.Length,
                ParagraphChild = directChild,
                Run = run,
                Text = runText
            });
        }

        if (segments.Count == 0)
        {
            return null;
        }

        string combinedText = paragraphText.ToString();
        int earliestStart = int.MaxValue;
        int latestEnd = -1;

        foreach (string highlightText in highlightTexts)
        {
            // Only the first occurrence of each highlight is used, and the span covers all
            // highlights. For example, "ab" at 2 and "x" at 7 give earliest 2 and latest 8, so six
            // characters from offset 2 are selected.
            int start = combinedText.IndexOf(highlightText, StringComparison.Ordinal);
            string matchedText = highlightText;

            // 若精确文本因跨格式边界没有匹配成功，则退回到已清理空白的匹配。
            if (start < 0 && !string.IsNullOrWhiteSpace(highlightText))
            {
                string trimmed = highlightText.Trim();
                start = combinedText.IndexOf(trimmed, StringComparison.OrdinalIgnoreCase);
                matchedText = trimmed;
            }

            if (start < 0 || matchedText.Length == 0)
            {
                continue;
            }

            earliestStart = Math.Min(earliestStart, start);
            latestEnd = Math.Max(latestEnd, start + matchedText.Length);
        }

        if (earliestStart == int.MaxValue || latestEnd <= earliestStart)
        {
            return null;
        }

        // Exact splitting is tried first. When it fails, the range widens to the whole direct
        // children that hold the first and last characters.
        CommentRangeTarget? exactHighlightRange = TryCreateExactCommentRange(
            paragraph,
            earliestStart,
            latestEnd - earliestStart);
        if (exactHighlightRange is not null)
        {
            return exactHighlightRange;
        }

        // The first segment ending after the start holds the first character; the first segment
        // ending at or after latestEnd holds the last.
        RunTextSegment? firstSegment = segments.FirstOrDefault(segment => segment.EndIndex > earliestStart);
        RunTextSegment? lastSegment = segments.FirstOrDefault(segment => segment.EndIndex >= latestEnd);

        if (firstSegment is null || lastSegment is null)
        {
            return null;
        }

        return new CommentRangeTarget
        {
            StartElement = firstSegment.ParagraphChild,
            EndElement = lastSegment.ParagraphChild
        };
    }

    /// <summary>
    /// Positions count the logical text of every run, including runs that cannot be split, so
    /// offsets stay aligned; only splittable runs can hold the range ends. Example: runs "Hello "
    /// (0–6) and "World" (6–11), with start 3 and length 5, give end 8. The first run splits at 3
    /// and the second at 2, so the range runs from the new "lo " run to the new "Wo" run.
    /// </summary>
    private static CommentRangeTarget? TryCreateExactCommentRange(
        Paragraph paragraph,
        int startIndex,
        int length)
    {
        if (startIndex < 0 || length <= 0)
        {
            return null;
        }

        List<RunTextSegment> segments = [];
        int paragraphPosition = 0;

        foreach (Run run in paragraph.Descendants<Run>())
        {
            if (!CanSplitTextRun(run))
            {
                paragraphPosition += GetRunText(run).Length;
                continue;
            }

            string runText = GetRunText(run);
            if (runText.Length == 0)
            {
                continue;
            }

            segments.Add(new RunTextSegment
            {
                StartIndex = paragraphPosition,
                EndIndex = paragraphPosition + runText.Length,
                ParagraphChild = run,
                Run = run,
                Text = runText
            });
            paragraphPosition += runText.Length;
        }

        // endIndex is exclusive, so the last segment is the one that starts before it and reaches
        // it.
        int endIndex = startIndex + length;
        RunTextSegment? firstSegment = segments
            .FirstOrDefault(segment => segment.StartIndex <= startIndex && segment.EndIndex > startIndex);
        RunTextSegment? lastSegment = segments
            .FirstOrDefault(segment => segment.StartIndex < endIndex && segment.EndIndex >= endIndex);

        // Null when either end falls inside an unsplittable run or beyond the text.
        if (firstSegment?.Run is null || lastSegment?.Run is null)
        {
            return null;
        }

        int firstOffset = startIndex - firstSegment.StartIndex;
        int lastOffset = endIndex - lastSegment.StartIndex;

        // When start and end lie in one run, it is split into up to three runs, and the middle one
        // is both ends.
        if (ReferenceEquals(firstSegment.Run, lastSegment.Run))
        {
            Run? selectedRun = ReplaceRunWithSelectedRange(
                firstSegment.Run,
                firstOffset,
                lastOffset);
            return selectedRun is null
                ? null
                : new CommentRangeTarget { StartElement = selectedRun, EndElement = selectedRun };
        }

        Run? startRun = ReplaceRunWithSelectedRange(firstSegment.Run, firstOffset, firstSegment.Text.Length);
        Run? endRun = ReplaceRunWithSelectedRange(lastSegment.Run, 0, lastOffset);
        return startRun is null || endRun is null
            ? null
            : new CommentRangeTarget { StartElement = startRun, EndElement = endRun };
    }

    /// <summary>
    /// Runs holding only text, tabs, breaks, carriage returns and hyphen elements besides their
    /// properties can be split; fields, drawings or other content make the run atomic.
    /// </summary>
    private static bool CanSplitTextRun(Run run)
    {
        return run.ChildElements
            .Where(element => element is not RunProperties)
            .All(element => element is Text or TabChar or Break or CarriageReturn
                or NoBreakHyphen or SoftHyphen);
    }

    /// <summary>
    /// Splits the run into before, selected and after runs that keep the source run's attributes
    /// and properties. These are inserted in that order in place of the source, and the selected
    /// run is returned. selectionEnd is exclusive and measured in the run's logical text; invalid
    /// bounds or a detached run return null with no changes.
    /// </summary>
    private static Run? ReplaceRunWithSelectedRange(Run sourceRun, int selectionStart, int selectionEnd)
    {
        string text = GetRunText(sourceRun);
        if (selectionStart < 0 || selectionEnd <= selectionStart || selectionEnd > text.Length || sourceRun.Parent is null)
        {
            return null;
        }

        Run beforeRun = CreateRunShell(sourceRun);
        Run selectedRun = CreateRunShell(sourceRun);
        Run afterRun = CreateRunShell(sourceRun);
        int logicalPosition = 0;

        foreach (OpenXmlElement child in sourceRun.ChildElements
            .Where(element => element is not RunProperties))
        {
            string childText = GetLogicalChildText(child);
            int childStart = logicalPosition;
            int childEnd = logicalPosition + childText.Length;

            AppendChildSlice(beforeRun, child, childText, childStart, 0, selectionStart);
            AppendChildSlice(selectedRun, child, childText, childStart, selectionStart, selectionEnd);
            AppendChildSlice(afterRun, child, childText, childStart, selectionEnd, text.Length);
            logicalPosition = childEnd;
        }

        // Empty before and after parts are not inserted, so a selection at the run's edge leaves
        // no empty runs.
        if (HasRunContent(beforeRun))
        {
            sourceRun.InsertBeforeSelf(beforeRun);
        }

        sourceRun.InsertBeforeSelf(selectedRun);
        if (HasRunContent(afterRun))
        {
            sourceRun.InsertBeforeSelf(afterRun);
        }
        sourceRun.Remove();
        return selectedRun;
    }

    /// <summary>
    /// Builds a run with a deep copy of the source properties and a single text element, marked
    /// whitespace-preserving when it starts or ends with whitespace.
    /// </summary>
    private static Run CloneTextRun(Run sourceRun, string text)
    {
        Run clone = new();
        if (sourceRun.RunProperties is not null)
        {
            clone.Append(sourceRun.RunProperties.CloneNode(true));
        }

        Text textElement = new(text);
        if (text.Length > 0 && (char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[^1])))
        {
            textElement.Space = SpaceProcessingModeValues.Preserve;
        }

        clone.Append(textElement);
        return clone;
    }

    /// <summary>
    /// Copies the attributes and a deep clone of the run properties but no content, so each split
    /// piece keeps the original formatting.
    /// </summary>
    private static Run CreateRunShell(Run sourceRun)
    {
        Run clone = new();
        clone.SetAttributes(sourceRun.GetAttributes());
        if (sourceRun.RunProperties is not null)
        {
            clone.Append(sourceRun.RunProperties.CloneNode(true));
        }

        return clone;
    }

    private static void AppendChildSlice(
        Run target,
        OpenXmlElement sourceChild,
        string childText,
        int childStart,
        int selectionStart,
        int selectionEnd)
    {
        // Converts the selection to child-local positions. Example: a text child "abcdef" starting
        // at logical position 4, with selection 6–8, gives local 2–4, so "cd" is copied.
        int localStart = Math.Max(0, selectionStart - childStart);
        int localEnd = Math.Min(childText.Length, selectionEnd - childStart);
        if (localEnd <= localStart)
        {
            return;
        }

        if (sourceChild is Text sourceText)
        {
            Text sliceText = (Text)sourceText.CloneNode(true);
            sliceText.Text = childText[localStart..localEnd];
            // The preserve flag is needed when a slice starts or ends with whitespace; otherwise
            // XML whitespace handling may drop those characters.
            if (sliceText.Text.Length > 0 && (char.IsWhiteSpace(sliceText.Text[0]) || char.IsWhiteSpace(sliceText.Text[^1])))
            {
                sliceText.Space = SpaceProcessingModeValues.Preserve;
            }

            target.Append(sliceText);
            return;
        }

        // 制表符、换行和软连字不是可拆分的可见文字。仅当完整选中它们时原样保留，
        // 不在边界选择中复制或丢弃这些 OOXML 结构字符。
        if (localStart == 0 && localEnd == childText.Length)
        {
            target.Append(sourceChild.CloneNode(true));
        }
    }

    private static bool HasRunContent(Run run)
    {
        return run.ChildElements.Any(element => element is not RunProperties);
    }

    private static string GetLogicalChildText(OpenXmlElement element)
    {
        // Each non-text element maps to exactly one character, and unknown elements to none.
        // GetRunText and the splitting code share this mapping, so their offsets agree.
        return element switch
        {
            Text text => text.Text ?? string.Empty,
            TabChar => "\t",
            Break => "\n",
            CarriageReturn => "\n",
            NoBreakHyphen => "‑",
            SoftHyphen => "\u00AD",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Climbs from the element to the ancestor whose parent is the paragraph, and returns null if
    /// the element is not inside it.
    /// </summary>
    private static OpenXmlElement? GetDirectParagraphChild(Paragraph paragraph, OpenXmlElement element)
    {
        OpenXmlElement? current = element;
        while (current?.Parent is not null && !ReferenceEquals(current.Parent, paragraph))
        {
            current = current.Parent;
        }

        return ReferenceEquals(current?.Parent, paragraph) ? current : null;
    }

    private static string GetRunText(Run run)
    {
        StringBuilder builder = new();

        foreach (OpenXmlElement child in run.ChildElements)
        {
            if (child is RunProperties)
            {
                continue;
            }

            builder.Append(GetLogicalChildText(child));
        }

        return builder.ToString();
    }

    /// <summary>
    /// The comment opens with a count line, then gives each issue either a detailed block or one
    /// numbered summary line. The rule's display name comes from RuleDefinitionCatalog when RuleId
    /// is known, and from the category otherwise.
    /// </summary>
    private static Comment BuildComment(IReadOnlyList<AuditIssue> issues, string commentId, WordCommentExportOptions options)
    {
        string author = NormalizeCommentAuthor(options.Author);
        // Initials are the first two characters of the normalized author; Date is local time.
        Comment comment = new()
        {
            Id = commentId,
            Author = author,
            Initials = author.Length <= 2 ? author : author[..2],
            Date = DateTime.Now
        };

        comment.Append(CreateCommentParagraph(issues.Count == 1 ? "标客审核：此处发现1项问题" : $"标客审核：此处发现{issues.Count}项问题"));

        for (int i = 0; i < issues.Count; i++)
        {
            AuditIssue issue = issues[i];
            string ruleName = RuleDefinitionCatalog.ById.TryGetValue(issue.RuleId, out Audit.RuleDefinition rule)
                ? rule.ChineseName
                : issue.Category;

            if (options.UseDetailedMode)
            {
                comment.Append(CreateCommentParagraph($"{i + 1}. 【{ruleName}】{issue.Message}"));
                comment.Append(CreateCommentParagraph($"问题类别：{issue.Category}"));
                comment.Append(CreateCommentParagraph($"正确要求：{EmptyAsDash(issue.Expected)}"));
                comment.Append(CreateCommentParagraph($"当前情况：{EmptyAsDash(issue.Actual)}"));
                comment.Append(CreateCommentParagraph($"页码：{issue.PageNumber?.ToString() ?? "—"}"));
                comment.Append(CreateCommentParagraph($"问题位置：{EmptyAsDash(issue.Location)}"));
                comment.Append(CreateCommentParagraph($"RuleId：{EmptyAsDash(issue.RuleId)}"));
            }
            else
            {
                string simpleText = BuildSimpleIssueText(issue, ruleName);
                comment.Append(CreateCommentParagraph($"{i + 1}. 【{ruleName}】{simpleText}"));
            }

            // 单个空格问题需在批注气泡中显式写出字符位置。
            if (string.Equals(issue.RuleId, "OTHER_SINGLE_SPACE", StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(issue.SourceText))
            {
                comment.Append(CreateCommentParagraph($"字符位置：{issue.SourceText}"));
            }

            // This line appears only when more than one identical issue was folded into this
            // issue.
            if (issue.DuplicateCount > 1)
            {
                comment.Append(CreateCommentParagraph($"相同问题合并数量：{issue.DuplicateCount}"));
            }
        }

        return comment;
    }

    /// <summary>
    /// Example: Expected "宋体。" and Actual "黑体" give "要求宋体，当前为黑体。". Without both values, the message
    /// is used instead, ending in "。" if it does not already.
    /// </summary>
    private static string BuildSimpleIssueText(AuditIssue issue, string ruleName)
    {
        if (!string.IsNullOrWhiteSpace(issue.Expected) && !string.IsNullOrWhiteSpace(issue.Actual))
        {
            return $"要求{TrimSentenceEnd(issue.Expected)}，当前为{TrimSentenceEnd(issue.Actual)}。";
        }

        string message = string.IsNullOrWhiteSpace(issue.Message)
            ? "发现" + ruleName + "问题。"
            : issue.Message.Trim();

        return message.EndsWith('。') ? message : message + "。";
    }

    private static string TrimSentenceEnd(string value)
    {
        // Trims whitespace, then any trailing full-width or ASCII period, semicolon and comma
        // characters.
        return value.Trim().TrimEnd('。', '；', ';', '，', ',');
    }

    private static string EmptyAsDash(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
    }

    /// <summary>
    /// The result is sanitized, trimmed, free of path and address-like characters, and at most 32
    /// characters long; anything rejected becomes the default author.
    /// </summary>
    private static string NormalizeCommentAuthor(string? value)
    {
        // 写入 comments.xml 前先清理 XML 1.0 非法字符：
        // 即使批注作者是用户可编辑选项，也不能把 &#1; 等非法字符写入包内。
        string sanitized = XmlTextSanitizer.Sanitize(value);
        string author = string.IsNullOrWhiteSpace(sanitized) ? DefaultCommentAuthor : sanitized.Trim();

        // 不把真实用户名或电脑名写入报告。
        if (author.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase)
            || author.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            || author.IndexOfAny(['\\', '/', ':', '<', '>', '|', '@']) >= 0)
        {
            return DefaultCommentAuthor;
        }

        return author.Length <= 32 ? author : author[..32];
    }

    /// <summary>
    /// Opens the file with read, write and delete sharing, so hashing works while another program
    /// holds it, and returns the digest as uppercase hex.
    /// </summary>
    private static string ComputeSha256(string filePath)
    {
        using FileStream stream = new(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);

        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Text is sanitized and marked whitespace-preserving, so the leading spaces of indented lines
    /// survive.
    /// </summary>
    private static Paragraph CreateCommentParagraph(string text)
    {
        Run run = new(new Text(XmlTextSanitizer.Sanitize(text))
        {
            Space = SpaceProcessingModeValues.Preserve
        });

        return new Paragraph(run);
    }

    private static string GetSeverityText(AuditIssueSeverity severity)
    {
        // Maps each known severity to its label; any other value gets the generic label.
        return severity switch
        {
            AuditIssueSeverity.Serious => "严重问题",
            AuditIssueSeverity.Format => "格式问题",
            AuditIssueSeverity.Tip => "提示问题",
            _ => "审核问题"
        };
    }

    private static bool CanAttachComment(Paragraph paragraph)
    {
        // True when the paragraph has any child besides its properties, which is the minimum
        // needed to place range markers around something.
        return paragraph.ChildElements.Any(element => element is not ParagraphProperties);
    }

    private static string GetParagraphText(Paragraph paragraph)
    {
        // Joins only Text elements, so tabs and breaks add nothing; this differs from the logical
        // text used for splitting.
        return string.Concat(paragraph.Descendants<Text>().Select(text => text.Text));
    }

    private static string NormalizeSearchText(string? value)
    {
        // Example: " A b\tC " becomes "abc"; blank or null input gives an empty string.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        StringBuilder builder = new();

        foreach (char item in value)
        {
            if (!char.IsWhiteSpace(item))
            {
                builder.Append(char.ToLowerInvariant(item));
            }
        }

        return builder.ToString();
    }

    private static T? GetOneBasedItem<T>(IEnumerable<T> source, int oneBasedIndex) where T : class
    {
        // Example: index 1 returns the first item; 0 or less, or an index past the end, returns
        // null.
        if (oneBasedIndex <= 0)
        {
            return null;
        }

        return source.Skip(oneBasedIndex - 1).FirstOrDefault();
    }

    /// <summary>
    /// The range start is placed before StartElement and the range end after EndElement; both may
    /// be the same element.
    /// </summary>
    private sealed class CommentRangeTarget
    {
        public required OpenXmlElement StartElement { get; init; }

        public required OpenXmlElement EndElement { get; init; }
    }

    /// <summary>
    /// Issues that share one comment: the same Paragraph object and the same range key, kept in
    /// input order.
    /// </summary>
    private sealed class CommentAnchorGroup
    {
        public required Paragraph Paragraph { get; init; }
        public required string RangeKey { get; init; }
        public List<AuditIssue> Issues { get; } = [];
    }

    /// <summary>
    /// One run's half-open span [StartIndex, EndIndex) in the paragraph's logical text, plus the
    /// direct paragraph child used when the range falls back to whole elements.
    /// </summary>
    private sealed class RunTextSegment
    {
        public int StartIndex { get; init; }
        public int EndIndex { get; init; }
        public required OpenXmlElement ParagraphChild { get; init; }
        public required Run Run { get; init; }
        public string Text { get; init; } = string.Empty;
    }

    /// <summary>
    /// Equality is identity, and the hash is the runtime identity hash, independent of any Equals
    /// or GetHashCode override on T.
    /// </summary>
    private sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
    {
        public static ReferenceComparer<T> Instance { get; } = new();

        public bool Equals(T? left, T? right)
        {
            return ReferenceEquals(left, right);
        }

        public int GetHashCode(T value)
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
        }
    }
}
