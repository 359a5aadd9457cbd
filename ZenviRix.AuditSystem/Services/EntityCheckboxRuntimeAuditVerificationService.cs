/*
 * Checks, against a real Word document, that the entity-detection checkbox controls entity
 * recognition at runtime. Run first audits and detects with detection off. It then repeats the
 * enabled audit up to five times and fingerprints each run's entity issues, exports comments for
 * the first run's issues, and audits once more with detection off. Finally it moves the model file
 * aside for a while to see whether the failure is reported explicitly. Results go to a UTF-8 log
 * without a byte-order mark in the diagnostics directory, and SHA-256 hashes taken before and
 * after show whether the source document changed.
 */
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Word;
using DocumentFormat.OpenXml.Packaging;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZenviRix.AuditSystem.Services;

public static class EntityCheckboxRuntimeAuditVerificationService
{
    public static EntityCheckboxRuntimeAuditVerificationResult Run(
        string documentPath,
        string diagnosticsDirectory,
        int enabledRepeatCount = 5)
    {
        if (string.IsNullOrWhiteSpace(documentPath) || !File.Exists(documentPath))
        {
            throw new FileNotFoundException("Entity checkbox verification Word document was not found.", documentPath);
        }

        Directory.CreateDirectory(diagnosticsDirectory);
        // A requested count of 0 becomes 1, and 10 becomes 5, so at least one enabled run always
        // happens.
        enabledRepeatCount = Math.Clamp(enabledRepeatCount, 1, 5);
        var sourceInfo = new FileInfo(documentPath);
        var sourceHashBefore = HashFile(documentPath);

        // Validation happens before any audit, so a missing resource stops Run with
        // EntityRecognitionResourceException instead of appearing only as handler failures. The
        // later missing-resource check moves the model only after this point.
        var runtimeResources = EntityRecognitionRuntimePathService.ValidateRuntimeResources();
        if (!runtimeResources.IsValid)
        {
            throw new EntityRecognitionResourceException(runtimeResources);
        }

        // The same disabled rule set feeds the direct detection call and the full audit, so its
        // diagnostics and its issue count describe identical settings.
        var disabled = CreateRules(false);
        var disabledDetection = Detect(documentPath, disabled.Entity);
        var disabledRun = new WordAuditEngine().RunAsync(
            documentPath,
            disabled,
            null,
            CancellationToken.None).GetAwaiter().GetResult();
        var disabledEntityIssues = disabledRun.Issues.Count(IsEntityIssue);

        var enabled = CreateRules(true);
        var enabledDetection = Detect(documentPath, enabled.Entity);
        var enabledCounts = new List<int>();
        var enabledHashes = new List<string>();
        var handlerFailures = new List<string>();
        AuditIssue[] capturedIssues = Array.Empty<AuditIssue>();
        // Each iteration builds a new engine and new rules, so runs share no state through these
        // objects. Comparing counts and hashes across them shows whether results repeat.
        for (var i = 1; i <= enabledRepeatCount; i++)
        {
            var run = new WordAuditEngine().RunAsync(
                documentPath,
                CreateRules(true),
                null,
                CancellationToken.None).GetAwaiter().GetResult();
            var issues = run.Issues.Where(IsEntityIssue).ToArray();
            // Only the first run's issues are kept for the comment export; later runs only
            // contribute counts, hashes and failures.
            if (i == 1)
            {
                capturedIssues = issues;
            }

            enabledCounts.Add(issues.Length);
            // Fingerprint: issues are sorted by locator global order, with locator-less issues
            // last via int.MaxValue, then by highlight start. They are joined as
            // RuleId:LocationKey:Actual with '|' and hashed. Sorting makes the hash independent of
            // the order in which the engine emits issues.
            enabledHashes.Add(HashText(string.Join(
                "|",
                issues.OrderBy(static issue => issue.Locator?.GlobalOrder ?? int.MaxValue)
                    .ThenBy(static issue => issue.HighlightStart)
                    .Select(static issue => issue.RuleId + ":" + issue.LocationKey + ":" + issue.Actual))));
            // Error messages from every failed IDENTITY_ENTITY handler record across all runs are
            // collected here; empty messages are dropped only when written to the log.
            handlerFailures.AddRange(run.RuleExecutions
                .Where(static record => record.HandlerId == "IDENTITY_ENTITY" && !record.Succeeded)
                .Select(static record => record.ErrorMessage));
        }

        var commentPath = string.Empty;
        Word.WordCommentExportResult? commentResult = null;
        // The comment document is produced only when the first enabled run found entity issues.
        // Otherwise commentPath stays empty and all comment counts report as 0.
        if (capturedIssues.Length > 0)
        {
            commentPath = Path.Combine(
                diagnosticsDirectory,
                "EntityCheckboxRuntime_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff") + "_comments.docx");
            commentResult = WordCommentExportService.Generate(documentPath, capturedIssues, commentPath);
        }

        // A second disabled pass after the enabled runs checks that enabling detection left
        // nothing behind that makes disabled mode load the model or dictionary or report issues.
        var disabledAfter = Detect(documentPath, disabled.Entity);
        var disabledAfterIssues = new WordAuditEngine().RunAsync(
            documentPath,
            disabled,
            null,
            CancellationToken.None).GetAwaiter().GetResult().Issues.Count(IsEntityIssue);
        var sourceHashAfter = HashFile(documentPath);
        // The log name takes a fresh timestamp, so it can differ from the comment file's by a few
        // milliseconds.
        var logPath = Path.Combine(
            diagnosticsDirectory,
            "EntityCheckboxRuntime_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff") + ".txt");
        File.WriteAllLines(logPath, new[]
        {
            "实体名称复选框真实 Word 审核验证",
            $"SourceFile={sourceInfo.Name}",
            $"SourceFullPath={sourceInfo.FullName}",
            $"SourceSize={sourceInfo.Length}",
            $"SourceModifiedTime={sourceInfo.LastWriteTime:yyyy-MM-dd HH:mm:ss}",
            $"SourceSha256Before={sourceHashBefore}",
            $"SourceSha256After={sourceHashAfter}",
            $"RuntimeResourceDirectory={EntityRecognitionRuntimePathService.RootDirectoryPath}",
            $"ModelFile={EntityRecognitionRuntimePathService.ModelFilePath}",
            $"DictionaryFile={EntityRecognitionRuntimePathService.DictionaryFilePath}",
            $"ContextRulesFile={EntityRecognitionRuntimePathService.ConfigurationFilePath}",
            $"DisabledEntityIssueCount={disabledEntityIssues}",
            $"DisabledDiagnostics={Describe(disabledDetection.Diagnostics)}",
            $"EnabledDiagnostics={Describe(enabledDetection.Diagnostics)}",
            $"EnabledEntityIssueCounts={string.Join(',', enabledCounts)}",
            $"EnabledIssueSetHashes={string.Join(',', enabledHashes)}",
            $"EnabledHandlerFailures={string.Join(" | ", handlerFailures.Where(static value => value.Length > 0))}",
            $"DisabledAfterEnabledEntityIssueCount={disabledAfterIssues}",
            $"DisabledAfterEnabledDiagnostics={Describe(disabledAfter.Diagnostics)}",
            $"CommentedIssueCount={commentResult?.CommentedIssueCount ?? 0}",
            $"MergedIssueCount={commentResult?.MergedIssueCount ?? 0}",
            $"FailedIssueCount={commentResult?.FailedIssueCount ?? 0}",
            $"CommentOutputPath={commentPath}",
            $"Stable={enabledCounts.Distinct().Count() == 1 && enabledHashes.Distinct(StringComparer.Ordinal).Count() == 1}",
            $"SourceHashUnchanged={string.Equals(sourceHashBefore, sourceHashAfter, StringComparison.Ordinal)}",
            string.Empty
        }, new UTF8Encoding(false));

        // This check runs only after the main log is written because it temporarily moves the
        // model file; its outcome and the overall verdict are appended to the same log.
        var missingResourceExplicit = VerifyMissingResourceFailure(documentPath);
        File.AppendAllLines(logPath, new[]
        {
            $"MissingResourceFailureIsExplicit={missingResourceExplicit}",
            $"Passed={disabledEntityIssues == 0 && disabledDetection.Diagnostics.Skipped && disabledDetection.Diagnostics.ModelLoadCount == 0 && disabledDetection.Diagnostics.DictionaryReadCount == 0 && enabledDetection.Diagnostics.Enabled && enabledDetection.Diagnostics.ModelLoaded && enabledDetection.Diagnostics.DictionaryLoaded && enabledDetection.Diagnostics.ContextRulesLoaded && disabledAfterIssues == 0 && disabledAfter.Diagnostics.Skipped && disabledAfter.Diagnostics.ModelLoadCount == 0 && disabledAfter.Diagnostics.DictionaryReadCount == 0 && (commentResult == null || (commentResult.IsComplete && commentResult.FailedIssueCount == 0 && commentResult.CommentedIssueCount + commentResult.MergedIssueCount == capturedIssues.Length)) && missingResourceExplicit && string.Equals(sourceHashBefore, sourceHashAfter, StringComparison.Ordinal) && enabledCounts.Distinct().Count() == 1 && enabledHashes.Distinct(StringComparer.Ordinal).Count() == 1}"
        }, new UTF8Encoding(false));

        return new EntityCheckboxRuntimeAuditVerificationResult(
            sourceInfo.Name,
            sourceHashBefore,
            sourceInfo.Length,
            sourceInfo.LastWriteTime,
            disabledEntityIssues,
            disabledDetection.Diagnostics,
            enabledDetection.Diagnostics,
            enabledCounts,
            enabledHashes,
            disabledAfterIssues,
            disabledAfter.Diagnostics,
            commentResult?.CommentedIssueCount ?? 0,
            commentResult?.MergedIssueCount ?? 0,
            commentResult?.FailedIssueCount ?? 0,
            commentPath,
            missingResourceExplicit,
            string.Equals(sourceHashBefore, sourceHashAfter, StringComparison.Ordinal),
            logPath);
    }

    /// <summary>
    /// Both rule sets use Enhanced mode and check only company and person names, so
    /// EnableEntityDetection is the only difference between the disabled and enabled runs.
    /// </summary>
    private static AuditRuleSet CreateRules(bool enabled)
        => new()
        {
            Entity =
            {
                EnableEntityDetection = enabled,
                DetectionMode = EntityDetectionMode.Enhanced,
                CheckCompanyNames = true,
                CheckPersonNames = true,
                CheckPersonRoles = false,
                CheckContactInformation = false,
                CheckIdentityNumbers = false,
                CheckHonorAndPerformance = false
            }
        };

    /// <summary>
    /// The document is opened read-only, then indexed and character-scanned with default
    /// OtherRuleSettings, and entity detection is called directly. The returned diagnostics supply
    /// flags such as Skipped and ModelLoadCount that the audit issues alone do not show.
    /// </summary>
    private static EntityDetectionResult Detect(string documentPath, EntityRuleSettings settings)
    {
        using var document = WordprocessingDocument.Open(documentPath, false);
        var index = DocumentAuditIndexBuilder.Build(document, CancellationToken.None);
        var scan = new CharacterClassificationService().Scan(index, new OtherRuleSettings(), CancellationToken.None);
        using var service = new EntityDetectionService();
        return service.DetectAsync(scan, settings, null, CancellationToken.None).GetAwaiter().GetResult();
    }

    private static bool VerifyMissingResourceFailure(string documentPath)
    {
        var modelPath = EntityRecognitionRuntimePathService.ModelFilePath;
        var backupPath = modelPath + ".runtime-audit-backup";
        // If the model is absent, or a file already holds the backup name, the check returns false
        // without touching anything, so an existing backup is never overwritten.
        if (!File.Exists(modelPath) || File.Exists(backupPath))
        {
            return false;
        }

        // The finally block renames the model back even if the audit throws. If the process stops
        // between the two moves, the model stays under the backup name and the next call returns
        // false.
        File.Move(modelPath, backupPath);
        try
        {
            var rules = CreateRules(true);
            var run = new WordAuditEngine().RunAsync(
                documentPath,
                rules,
                null,
                CancellationToken.None).GetAwaiter().GetResult();
            // True only when an IDENTITY_ENTITY handler record failed and its message contains the
            // expected not-installed text, compared ordinally.
            return run.RuleExecutions.Any(record =>
                record.HandlerId == "IDENTITY_ENTITY"
                && !record.Succeeded
                && record.ErrorMessage.Contains("实体名称识别资料未安装或加载失败", StringComparison.Ordinal));
        }
        finally
        {
            File.Move(backupPath, modelPath);
        }
    }

    /// <summary>
    /// An issue counts as an entity issue if its category matches the identity category text or its
    /// rule id starts with IDENTITY_.
    /// </summary>
    private static bool IsEntityIssue(AuditIssue issue)
        => issue.Category == "暗标与身份信息"
            || issue.RuleId.StartsWith("IDENTITY_", StringComparison.Ordinal);

    /// <summary>
    /// Produces one semicolon-separated key=value line so a full diagnostics record fits on a
    /// single log line.
    /// </summary>
    private static string Describe(EntityRecognitionDiagnostics diagnostics)
        => "Enabled=" + diagnostics.Enabled +
           ";Skipped=" + diagnostics.Skipped +
           ";ModelLoaded=" + diagnostics.ModelLoaded +
           ";DictionaryLoaded=" + diagnostics.DictionaryLoaded +
           ";ContextRulesLoaded=" + diagnostics.ContextRulesLoaded +
           ";ModelLoadCount=" + diagnostics.ModelLoadCount +
           ";DictionaryReadCount=" + diagnostics.DictionaryReadCount +
           ";ScannedSegmentCount=" + diagnostics.ScannedSegmentCount +
           ";CandidateCount=" + diagnostics.CandidateCount +
           ";AcceptedEntityCount=" + diagnostics.AcceptedEntityCount +
           ";ReviewEntityCount=" + diagnostics.ReviewEntityCount +
           ";FilteredGenericCount=" + diagnostics.FilteredGenericCount +
           ";ElapsedMilliseconds=" + diagnostics.ElapsedMilliseconds;

    /// <summary>
    /// Convert.ToHexString yields uppercase hex, so the before and after hashes are compared
    /// ordinally as exact strings.
    /// </summary>
    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// The text is hashed as UTF-8 bytes, so identical issue lists always give the same
    /// fingerprint.
    /// </summary>
    private static string HashText(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
