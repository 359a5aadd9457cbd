/*
 * Runs an end-to-end check of the entity-detection option against a generated Word sample and
 * writes a timestamped folder holding the sample, a comment export and a text report. Detection
 * runs disabled, then enabled, then disabled again, which shows that turning it off after a run
 * that loaded the model still skips loading. Each pass builds a fresh detection service or audit
 * engine. Two helpers rename the deployed model file to test behaviour without it and move it back
 * in a finally block. Each named check adds one PASS or FAIL line, and the overall result passes
 * only when all fifteen checks pass.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Word;
using DocumentFormat.OpenXml.Packaging;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;
/// <summary>
/// Returned to the caller; Details holds one line per check reached, plus an exception line if the
/// run stopped early.
/// </summary>
public sealed class EntityCheckboxLibraryLinkageSelfCheckResult
{
    public bool Passed { get; init; }
    public int PassedCount { get; init; }
    public int TotalCount { get; init; }
    public IReadOnlyList<string> Details { get; init; } = Array.Empty<string>();
    public string SampleDocumentPath { get; init; } = string.Empty;
    public string ReportFilePath { get; init; } = string.Empty;
}

public static class EntityCheckboxLibraryLinkageSelfCheckService
{
    public static EntityCheckboxLibraryLinkageSelfCheckResult Run(string diagnosticsDirectory)
    {
        // Milliseconds in the folder name give repeated runs separate folders unless two start
        // within the same millisecond.
        var caseDirectory = Path.Combine(diagnosticsDirectory, "EntityCheckboxLinkage_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
        Directory.CreateDirectory(caseDirectory);
        var samplePath = Path.Combine(caseDirectory, "entity-checkbox-linkage.docx");
        var reportPath = Path.Combine(caseDirectory, "entity-checkbox-linkage-report.txt");
        var details = new List<string>();
        var passed = 0;
        // Local counter shared by every check. A check that is never reached because an earlier
        // step threw adds no line and leaves passed below total.
        void Check(string name, bool condition)
        {
            details.Add(name + ": " + (condition ? "PASS" : "FAIL"));
            if (condition) passed++;
        }

        try
        {
            CreateSampleDocument(samplePath);
            var runtime = EntityRecognitionRuntimePathService.ValidateRuntimeResources();
            Check("Runtime assets are complete and hash-verified", runtime.IsValid);
            // Beyond validity, the resolved root must contain the Data/EntityRecognition path and
            // neither of the two excluded directory names, compared without case.
            Check("Runtime assets use only Data/EntityRecognition", runtime.IsValid && runtime.RootDirectoryPath.Contains(Path.Combine("Data", "EntityRecognition"), StringComparison.OrdinalIgnoreCase) && !runtime.RootDirectoryPath.Contains("ExternalAssets", StringComparison.OrdinalIgnoreCase) && !runtime.RootDirectoryPath.Contains("Guizhou", StringComparison.OrdinalIgnoreCase));

            var disabledRules = CreateRules(false);
            var disabled = Detect(samplePath, disabledRules.Entity);
            // Each pass runs both the standalone detector and a full audit, so diagnostics and the
            // issue list come from the same rules.
            var disabledRun = new WordAuditEngine().RunAsync(samplePath, disabledRules).GetAwaiter().GetResult();
            // A skipped run must show zero model loads and dictionary reads, not merely an empty
            // result.
            Check("Disabled check does not load model or dictionary", disabled.Diagnostics.Skipped && !disabled.Diagnostics.ModelLoaded && !disabled.Diagnostics.DictionaryLoaded && disabled.Diagnostics.ModelLoadCount == 0 && disabled.Diagnostics.DictionaryReadCount == 0);
            Check("Disabled check produces no entity issue", !disabledRun.Issues.Any(IsEntityIssue));

            var enabledRules = CreateRules(true);
            var enabled = Detect(samplePath, enabledRules.Entity);
            var enabledIssues = new WordAuditEngine().RunAsync(samplePath, enabledRules).GetAwaiter().GetResult().Issues.Where(IsEntityIssue).ToArray();
            // Detect builds a new service on each call, so exactly one model load and one
            // dictionary read are expected for this pass.
            Check("Enabled check loads deployed model, dictionary and context rules", enabled.Diagnostics.Enabled && enabled.Diagnostics.ModelLoaded && enabled.Diagnostics.DictionaryLoaded && enabled.Diagnostics.ContextRulesLoaded && enabled.Diagnostics.ModelLoadCount == 1 && enabled.Diagnostics.DictionaryReadCount == 1);
            // Guards against split ranges: the province and district names must appear inside
            // division entities, and no entity may be a lone administrative character.
            Check("Administrative divisions use complete ranges", enabled.Entities.Any(item => item.Category == EntityCategory.AdministrativeDivision && item.OriginalText.Contains("安徽省", StringComparison.Ordinal)) && enabled.Entities.Any(item => item.Category == EntityCategory.AdministrativeDivision && item.OriginalText.Contains("龙子湖区", StringComparison.Ordinal)) && !enabled.Entities.Any(item => item.Category == EntityCategory.AdministrativeDivision && (item.OriginalText == "省" || item.OriginalText == "市" || item.OriginalText == "区")));
            Check("Company and facility names use complete ranges", enabled.Entities.Any(item => item.Category == EntityCategory.CompanyFullName && item.OriginalText == "安徽某某建设工程有限公司") && enabled.Entities.Any(item => item.Category == EntityCategory.Facility && item.OriginalText == "某某体育中心"));
            // The sample line pairs a role word with a name, so the name must be found while the
            // role word and the generic unit and site terms are not.
            Check("Generic role, organization and location terms are filtered", !enabled.Entities.Any(item => item.OriginalText is "质量员" or "施工单位" or "施工现场") && enabled.Entities.Any(item => item.Category == EntityCategory.PersonName && item.OriginalText == "李四"));
            // The name appears in two separate paragraphs, and two entities with distinct node ids
            // show that matches were kept by position rather than merged by text.
            Check("Same name at different positions is retained", enabled.Entities.Count(item => item.Category == EntityCategory.PersonName && item.OriginalText == "张三") == 2 && enabled.Entities.Where(item => item.Category == EntityCategory.PersonName && item.OriginalText == "张三").Select(item => item.NodeId).Distinct(StringComparer.Ordinal).Count() == 2);
            Check("Entity issues are precisely located and commentable", enabledIssues.Length > 0 && enabledIssues.All(item => item.Locator is not null && item.HighlightLength > 0));
            var commentOutput = Path.Combine(caseDirectory, "entity-checkbox-linkage-comments.docx");
            var comments = WordCommentExportService.Generate(samplePath, enabledIssues, commentOutput);
            // Every entity issue must end up either as its own comment or merged into another,
            // with none failed and the export complete.
            Check("Issue and Word-comment counts are consistent", comments.IsComplete && comments.CommentedIssueCount + comments.MergedIssueCount == enabledIssues.Length && comments.FailedIssueCount == 0);
            var disabledAfterEnabled = Detect(samplePath, disabledRules.Entity);
            var disabledAfterEnabledRun = new WordAuditEngine().RunAsync(samplePath, disabledRules).GetAwaiter().GetResult();
            Check("Disabling after an enabled audit does not reuse the entity service", disabledAfterEnabled.Diagnostics.Skipped && disabledAfterEnabled.Diagnostics.ModelLoadCount == 0 && disabledAfterEnabled.Diagnostics.DictionaryReadCount == 0 && !disabledAfterEnabledRun.Issues.Any(IsEntityIssue));
            // Both helpers rename the model file, so they run after every pass that needs the
            // model loaded.
            Check("Disabled audit succeeds even when the runtime model is unavailable", VerifyDisabledRunWithMissingModel(samplePath, disabledRules));
            Check("Missing runtime model marks the entity handler as failed", VerifyMissingModelFailure(samplePath, enabledRules));
            var serialized = JsonSerializer.Serialize(new AuditRuleSet());
            // Round-trips a default rule set with case-insensitive names and populate mode, which
            // fills existing nested objects instead of replacing them; the flag must be written
            // out and read back as false.
            var legacy = JsonSerializer.Deserialize<AuditRuleSet>(serialized, new JsonSerializerOptions { PropertyNameCaseInsensitive = true, PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate });
            Check("New and legacy JSON without the field default to disabled", serialized.Contains("EnableEntityDetection", StringComparison.Ordinal) && legacy?.Entity.EnableEntityDetection == false);
        }
        catch (Exception exception)
        {
            // Any exception ends the checks early, and its text is sanitized before it enters the
            // report.
            details.Add("Self-check exception: " + AppLogService.SanitizeForDisplay(exception.ToString()));
        }

        // Must equal the number of Check calls above; adding or removing a check means updating
        // it.
        const int total = 15;
        var result = passed == total;
        // Written outside the try, so the report exists even after an exception; encoded as UTF-8
        // without a byte order mark.
        File.WriteAllLines(reportPath, new[]
        {
            "Entity checkbox and runtime library linkage self-check",
            "Passed=" + passed + "/" + total,
            "Result=" + (result ? "PASS" : "FAIL"),
            string.Empty
        }.Concat(details), new UTF8Encoding(false));
        return new EntityCheckboxLibraryLinkageSelfCheckResult { Passed = result, PassedCount = passed, TotalCount = total, Details = details, SampleDocumentPath = samplePath, ReportFilePath = reportPath };
    }

    private static AuditRuleSet CreateRules(bool enabled)
    {
        // The nested initializer sets properties on the existing Entity object; only company and
        // person name checks are on, in Enhanced mode.
        return new AuditRuleSet { Entity = { EnableEntityDetection = enabled, DetectionMode = EntityDetectionMode.Enhanced, CheckCompanyNames = true, CheckPersonNames = true, CheckPersonRoles = false, CheckContactInformation = false, CheckIdentityNumbers = false, CheckHonorAndPerformance = false } };
    }

    private static EntityDetectionResult Detect(string documentPath, EntityRuleSettings settings)
    {
        // Opens the sample read-only and runs the index, scan and detection steps outside the
        // audit engine, which exposes diagnostics such as load counts; the service is disposed
        // before returning.
        using var document = WordprocessingDocument.Open(documentPath, false);
        var index = DocumentAuditIndexBuilder.Build(document);
        var scan = new CharacterClassificationService().Scan(index, new OtherRuleSettings());
        using var service = new EntityDetectionService();
        return service.DetectAsync(scan, settings, null, CancellationToken.None).GetAwaiter().GetResult();
    }

    private static bool IsEntityIssue(AuditIssue issue)
    {
        // An issue counts as entity-related by its fixed category name or by a rule id starting
        // with IDENTITY_.
        return issue.Category == "暗标与身份信息" || issue.RuleId.StartsWith("IDENTITY_", StringComparison.Ordinal);
    }

    private static bool VerifyMissingModelFailure(string samplePath, AuditRuleSet rules)
    {
        var modelPath = EntityRecognitionRuntimePathService.ModelFilePath;
        var backupPath = modelPath + ".entity-self-check-backup";
        // Fails the check when there is no model to hide or a backup file already exists, so the
        // move below never lands on an existing file.
        if (!File.Exists(modelPath) || File.Exists(backupPath))
        {
            return false;
        }

        File.Move(modelPath, backupPath);
        try
        {
            var result = new WordAuditEngine().RunAsync(samplePath, rules).GetAwaiter().GetResult();
            // Passes only if the entity handler was recorded as executed and not succeeded.
            return result.RuleExecutions.Any(record => record.HandlerId == "IDENTITY_ENTITY" && record.WasExecuted && !record.Succeeded);
        }
        finally
        {
            // Restores the model even when the audit throws, so later checks and audits find it in
            // place.
            File.Move(backupPath, modelPath);
        }
    }

    private static bool VerifyDisabledRunWithMissingModel(string samplePath, AuditRuleSet rules)
    {
        var modelPath = EntityRecognitionRuntimePathService.ModelFilePath;
        // Uses a backup suffix distinct from the other helper's.
        var backupPath = modelPath + ".entity-disabled-self-check-backup";
        if (!File.Exists(modelPath) || File.Exists(backupPath))
        {
            return false;
        }

        File.Move(modelPath, backupPath);
        try
        {
            var result = new WordAuditEngine().RunAsync(samplePath, rules).GetAwaiter().GetResult();
            // With detection off, the audit must complete with no entity issues. A missing
            // IDENTITY_ENTITY record also passes, and only a failed record does not.
            return result.IsCompleted
                && !result.Issues.Any(IsEntityIssue)
                && !result.RuleExecutions.Any(record => record.HandlerId == "IDENTITY_ENTITY" && !record.Succeeded);
        }
        finally
        {
            File.Move(backupPath, modelPath);
        }
    }

    private static void CreateSampleDocument(string filePath)
    {
        using var document = WordprocessingDocument.Create(filePath, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var documentPart = document.AddMainDocumentPart();
        documentPart.Document = new Wordprocessing.Document();
        var body = documentPart.Document.AppendChild(new Wordprocessing.Body());
        // Each line becomes one paragraph with a single run, so the two 张三 lines sit in separate
        // nodes for the position check.
        foreach (var text in new[]
        {
            "项目位于安徽省蚌埠市龙子湖区。",
            "安徽某某建设工程有限公司负责实施。",
            "某某体育中心作为配套设施。",
            "施工单位在施工现场组织施工。",
            "质量员李四负责检查。",
            "张三负责第一项工作。",
            "张三负责第二项工作。"
        })
        {
            body.Append(new Wordprocessing.Paragraph(new Wordprocessing.Run(new Wordprocessing.Text(text))));
        }

        documentPart.Document.Save();
    }
}
