/*
 * Runs a full audit of a Word technical-proposal file on a worker thread and returns an
 * AuditRunResult holding the issues, statistics, rule execution records and hashes. RunCore opens
 * the document read-only and builds an index, a character scan and a document model from it. It
 * then starts entity and identity detection tasks in the background while ten format handlers run
 * in parallel, each writing into its own isolated result that is merged back through the registry.
 * Afterwards it turns detection results into issues, deduplicates, assigns page numbers from
 * layout analysis and computes locator statistics. Finally it rechecks the source file hash, and
 * cancellation or any failure becomes a flagged result rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ZenviRix.AuditSystem.Audit;
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

public sealed class WordAuditEngine
{
    /// <summary>
    /// Denominator of every progress report; intermediate reports use steps 0 to 14, and only the
    /// final report uses this value itself as the completed count.
    /// </summary>
    private const int TotalAuditSteps = 15;
    /// <summary>
    /// Optional OCR source for image text; it reaches the document model only when the image OCR
    /// identity rule is enabled.
    /// </summary>
    private readonly IEntityImageOcrTextProvider? _imageOcrTextProvider;

    /// <summary>
    /// Passing no provider is allowed; an enabled image OCR identity rule then only logs a notice
    /// and raises no image identity issues.
    /// </summary>
    public WordAuditEngine(IEntityImageOcrTextProvider? imageOcrTextProvider = null)
    {
        _imageOcrTextProvider = imageOcrTextProvider;
    }

    /// <summary>
    /// Normalization runs on the calling thread before the work is queued, so anything it throws
    /// surfaces from RunAsync itself. Failures inside RunCore are instead reported through
    /// ErrorMessage or IsCancelled on the returned result.
    /// </summary>
    public Task<AuditRunResult> RunAsync(
        string filePath,
        AuditRuleSet rules,
        IProgress<AuditProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        RuleSettingsNormalizer.Normalize(rules);
        return Task.Run(() => RunCore(filePath, rules, progress, cancellationToken));
    }

    private AuditRunResult RunCore(
        string filePath,
        AuditRuleSet rules,
        IProgress<AuditProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        // Created before the try block so both catch blocks can fill in and return it; StartedAt
        // is provisional and is replaced by the run context's start time once the context exists.
        var result = new AuditRunResult
        {
            SourceFilePath = filePath,
            StartedAt = DateTimeOffset.Now
        };
        // Stays null when validation fails before the context is created, which is why the catch
        // blocks and the finally block test or tolerate null.
        AuditRunContext? runContext = null;

        try
        {
            // Step 0 is reported before the path is checked, so a caller always sees at least one
            // progress report even for a missing file.
            ReportProgress(progress, 0, "正在验证技术方案文件", result.Issues.Count);
            cancellationToken.ThrowIfCancellationRequested();
            // An empty path and a nonexistent file both become FileNotFoundException, which the
            // general catch turns into ErrorMessage.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                throw new FileNotFoundException("技术方案文件不存在。", filePath);
            }

            // The file hash captured here is the baseline that the final hash is compared against
            // at the end of the run.
            runContext = AuditRunContext.Create(filePath, rules, cancellationToken);
            result.AuditRunId = runContext.AuditRunId;
            result.SourceFileHash = runContext.SourceFileHash;
            result.RuleProfileHash = runContext.RuleProfileHash;
            result.StartedAt = runContext.StartTime;
            // Issues and Statistics now reference the context's own collections, so issues added
            // through result are the same ones the context holds.
            result.Issues = runContext.IssueList;
            result.Statistics = runContext.Statistics;
            // Records the outcome of each handler id it executes into result.RuleExecutions;
            // Complete is called near the end before those records are read.
            var executionRegistry = new RuleExecutionRegistry(rules, result);

            ReportProgress(progress, 1, "正在读取Word文档结构", result.Issues.Count);
            // Opened read-only and disposed when the try block exits, which happens before the
            // finally block clears the formatting resolver.
            using var document = WordprocessingDocument.Open(filePath, false);
            // Each missing layer of the package raises InvalidDataException, which ends up as the
            // result's ErrorMessage.
            var mainPart = document.MainDocumentPart
                ?? throw new InvalidDataException("Word文档缺少正文结构。");
            var body = (mainPart.Document ?? throw new InvalidDataException("Word文档缺少主文档内容。")).Body
                ?? throw new InvalidDataException("Word文档正文为空。");

            // The resolver is per main part and must be cleared in the finally block.
            runContext.EffectiveFormattingResolver = EffectiveFormattingResolver.GetOrCreate(mainPart);
            // The index comes first because the character scan, the document model and the locator
            // service all read it.
            var documentIndex = DocumentAuditIndexBuilder.Build(document, cancellationToken);
            runContext.DocumentAuditIndex = documentIndex;
            runContext.CharacterScanResult = new CharacterClassificationService().Scan(
                documentIndex,
                rules.Other,
                cancellationToken);
            // Times only DocumentModel.Create; index build time and scan time are recorded
            // separately from their own durations.
            var documentModelSw = System.Diagnostics.Stopwatch.StartNew();
            var documentModel = DocumentModel.Create(
                filePath,
                document,
                mainPart,
                body,
                documentIndex,
                runContext.EffectiveFormattingResolver,
                runContext.CharacterScanResult,
                cancellationToken,
                rules.Entity.EnableV2ImageOcrIdentityIssue ? _imageOcrTextProvider : null);
            documentModelSw.Stop();
            runContext.DocumentModel = documentModel;
            // Rounded to whole milliseconds, so a 12.6 ms scan is stored as 13.
            result.Statistics.CharacterScanMilliseconds = (long)Math.Round(
                runContext.CharacterScanResult.ScanDuration.TotalMilliseconds);
            result.Statistics.VisibleCharacterCount = runContext.CharacterScanResult.VisibleCharacterCount;

            // One locator over the index is reused for legacy enrichment, layout issues and final
            // placement.
            var locatorService = new IssueLocatorService(documentIndex);
            ApplyIndexStatistics(documentIndex, result.Statistics);
            ApplyDocumentModelStatistics(documentModel, documentModelSw.Elapsed, result.Statistics);

            // Image-sourced segments are materialized once so their count gates the image
            // detection tasks and appears in the final OCR log.
            var imagePersonSegments = documentModel.EntityTextSegments
                .Where(segment => segment.SourceType == EntityTextSourceType.Image)
                .ToArray();
            // Only logged; the run continues and treats the absent provider as no image findings
            // rather than a failure.
            if (rules.Entity.EnableV2ImageOcrIdentityIssue && _imageOcrTextProvider == null)
            {
                AppLogService.WriteInfo("图片 OCR 身份审核已启用，但未注入 OCR 文本提供方；本次不生成图片身份问题。OCRFailureIsNotAuditFailure=True。");
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Raw element counts taken directly from the Open XML tree, independent of the index
            // and the model.
            CollectStatistics(mainPart, body, result.Statistics);

            // Each identity rule is asked for when its own switch or the image OCR switch is on;
            // the final answer comes from RuleEnablementService for that rule id.
            bool roleIdentityRuleEnabled = RuleEnablementService.IsEnabled("IDENTITY_ROLE", rules.Entity.EnableV2RoleIdentityIssue || rules.Entity.EnableV2ImageOcrIdentityIssue);
            bool contactIdentityRuleEnabled = RuleEnablementService.IsEnabled("IDENTITY_CONTACT", rules.Entity.EnableV2ContactIdentityIssue || rules.Entity.EnableV2ImageOcrIdentityIssue);
            bool companyIdentityRuleEnabled = RuleEnablementService.IsEnabled("IDENTITY_COMPANY", rules.Entity.EnableV2CompanyIdentityIssue || rules.Entity.EnableV2ImageOcrIdentityIssue);
            // Detection tasks start here and run alongside the parallel format phase; they are
            // awaited only at step 11, and a null task means that detection was not requested.
            var entityTask = rules.Entity.EnableEntityDetection
                ? StartEntityDetection(documentModel.CharacterScan, rules.Entity, cancellationToken)
                : null;
            var enterpriseTask = rules.Entity.EnableV2EnterpriseDetection
                ? StartEnterpriseDetection(documentModel.EntityTextSegments, cancellationToken)
                : null;
            var personTask = rules.Entity.EnableV2PersonDetection
                ? StartPersonDetection(documentModel.EntityTextSegments, cancellationToken)
                : null;
            // Role detection also runs when only the role identity rule is enabled, because that
            // rule needs the person-role relations.
            var roleTask = (rules.Entity.EnableV2RoleDetection || roleIdentityRuleEnabled)
                ? StartRoleDetection(documentModel.EntityTextSegments, cancellationToken)
                : null;
            var contactTask = contactIdentityRuleEnabled
                ? StartContactDetection(documentModel.EntityTextSegments, cancellationToken)
                : null;
            var companyIdentityTask = companyIdentityRuleEnabled
                ? StartCompanyIdentityDetection(documentModel.EntityTextSegments, cancellationToken)
                : null;
            // The image tasks run only with image OCR enabled and at least one image segment;
            // role, contact and company tasks also need their identity rule enabled.
            var imagePersonTask = rules.Entity.EnableV2ImageOcrIdentityIssue && imagePersonSegments.Length > 0
                ? StartPersonDetection(imagePersonSegments, cancellationToken)
                : null;
            var imageRoleTask = (rules.Entity.EnableV2ImageOcrIdentityIssue && roleIdentityRuleEnabled && imagePersonSegments.Length > 0)
                ? StartRoleDetection(imagePersonSegments, cancellationToken)
                : null;
            var imageContactTask = (rules.Entity.EnableV2ImageOcrIdentityIssue && contactIdentityRuleEnabled && imagePersonSegments.Length > 0)
                ? StartContactDetection(imagePersonSegments, cancellationToken)
                : null;
            var imageCompanyTask = (rules.Entity.EnableV2ImageOcrIdentityIssue && companyIdentityRuleEnabled && imagePersonSegments.Length > 0)
                ? StartCompanyIdentityDetection(imagePersonSegments, cancellationToken)
                : null;

            // Steps 2 to 10 are all reported before the handlers start because they run together,
            // so these reports do not track individual handler progress.
            ReportProgress(progress, 2, "正在检查页面设置", result.Issues.Count);
            ReportProgress(progress, 3, "正在检查正文格式", result.Issues.Count);
            ReportProgress(progress, 4, "正在检查标题格式", result.Issues.Count);
            ReportProgress(progress, 5, "正在检查表格格式", result.Issues.Count);
            ReportProgress(progress, 6, "正在检查禁止格式", result.Issues.Count);
            ReportProgress(progress, 7, "正在检查图片使用规则", result.Issues.Count);
            ReportProgress(progress, 8, "正在检查空行、空格和空白页", result.Issues.Count);
            ReportProgress(progress, 9, "正在检查其他暗标痕迹", result.Issues.Count);
            ReportProgress(progress, 10, "正在检查页眉、页脚和页码格式", result.Issues.Count);
            // Each work item receives its own isolated result as local, so handlers never add to
            // the shared issue list concurrently. The near-black flag passed to several handlers
            // is true only when strict black is off and near-black is explicitly allowed.
            ExecuteParallelAuditPhase(
                rules,
                result,
                executionRegistry,
                cancellationToken,
                new ParallelRuleWorkItem(
                    "PAGE_LAYOUT",
                    local => PageLayoutAuditService.Audit(
                        documentModel.Body,
                        rules.Page,
                        local,
                        documentModel.AuditIndex)),
                new ParallelRuleWorkItem(
                    "BODY_FORMAT",
                    local => BodyFormatAuditService.Audit(
                        documentModel,
                        rules.Body,
                        local,
                        cancellationToken,
                        !rules.Other.UseStrictBlackTextColor && rules.Other.AllowNearBlackTextColor,
                        rules.Heading)),
                new ParallelRuleWorkItem(
                    "HEADING_FORMAT",
                    local => HeadingFormatAuditService.Audit(
                        documentModel.MainDocumentPart,
                        documentModel.Body,
                        rules.Heading,
                        local,
                        cancellationToken,
                        documentModel.AuditIndex,
                        !rules.Other.UseStrictBlackTextColor && rules.Other.AllowNearBlackTextColor)),
                new ParallelRuleWorkItem(
                    "TABLE_FORMAT",
                    local => TableFormatAuditService.Audit(
                        documentModel.MainDocumentPart,
                        documentModel.Body,
                        rules.Table,
                        local,
                        cancellationToken,
                        documentModel.AuditIndex,
                        !rules.Other.UseStrictBlackTextColor && rules.Other.AllowNearBlackTextColor,
                        rules.Basic.GlobalFormattingProhibitions)),
                new ParallelRuleWorkItem(
                    "FORMATTING_PROHIBITION",
                    local => FormattingProhibitionAuditService.Audit(
                        documentModel.MainDocumentPart,
                        documentModel.Body,
                        rules,
                        local,
                        cancellationToken,
                        documentModel.AuditIndex)),
                new ParallelRuleWorkItem(
                    "IMAGE",
                    local => ImageAuditService.Audit(
                        documentModel.MainDocumentPart,
                        documentModel.Body,
                        rules.Image,
                        local,
                        cancellationToken,
                        documentModel.AuditIndex)),
                new ParallelRuleWorkItem(
                    "BASIC_REQUIREMENT",
                    local => BasicRequirementAuditService.Audit(
                        documentModel.Body,
                        rules.Basic,
                        local,
                        cancellationToken,
                        documentModel.AuditIndex)),
                new ParallelRuleWorkItem(
                    "OTHER_REQUIREMENT",
                    local => OtherRequirementAuditService.Audit(
                        documentModel.Document,
                        documentModel.MainDocumentPart,
                        documentModel.Body,
                        rules.Other,
                        local,
                        cancellationToken,
                        documentModel.AuditIndex,
                        documentModel.CharacterScan)),
                new ParallelRuleWorkItem(
                    "HEADER_FOOTER",
                    local => CheckHeaderFooterAndPageNumber(
                        documentModel.MainDocumentPart,
                        rules,
                        local,
                        documentModel.AuditIndex)),
                new ParallelRuleWorkItem(
                    "PAGE_NUMBER",
                    local => PageNumberAuditService.Audit(
                        documentModel.MainDocumentPart,
                        documentModel.Body,
                        rules.Basic,
                        local,
                        documentModel.AuditIndex)));
            // Checked after the parallel phase so a cancellation during it stops the run before
            // identity results are collected.
            cancellationToken.ThrowIfCancellationRequested();

            ReportProgress(progress, 11, "正在检查保留的身份实体规则", result.Issues.Count);
            // Declared outside the collector so the summary logs below can read whatever it
            // gathered; each stays null when its task was not run.
            RoleDetectionResult? roleCandidates = null;
            ContactDetectionResult? contactCandidates = null;
            CompanyIdentityDetectionResult? companyIdentityCandidates = null;
            PersonDetectionResult? imagePersonCandidates = null;
            RoleDetectionResult? imageRoleCandidates = null;
            ContactDetectionResult? imageContactCandidates = null;
            CompanyIdentityDetectionResult? imageCompanyCandidates = null;

            // Blocks on each started task in a fixed order. The role result is stored even when
            // the role identity rule is off, but issues are appended only when it is on. Image
            // role results are collected before image person results because person issues use
            // those relations.
            void CollectEnabledIdentityResults()
            {
                if (roleTask != null)
                {
                    roleCandidates = roleTask.GetAwaiter().GetResult();
                    runContext.RoleDetectionResult = roleCandidates;
                    if (roleIdentityRuleEnabled)
                    {
                        PersonRoleIdentityAuditService.AppendIssues(roleCandidates.PersonRoleEntities, result);
                    }
                }
                if (contactTask != null && contactIdentityRuleEnabled)
                {
                    contactCandidates = contactTask.GetAwaiter().GetResult();
                    runContext.ContactDetectionResult = contactCandidates;
                    ContactIdentityAuditService.AppendIssues(contactCandidates.CandidateEntities, result);
                }
                if (companyIdentityTask != null && companyIdentityRuleEnabled)
                {
                    companyIdentityCandidates = companyIdentityTask.GetAwaiter().GetResult();
                    runContext.CompanyIdentityDetectionResult = companyIdentityCandidates;
                    CompanyIdentityAuditService.AppendIssues(companyIdentityCandidates.CandidateEntities, result);
                }
                if (imageRoleTask != null)
                {
                    imageRoleCandidates = imageRoleTask.GetAwaiter().GetResult();
                    PersonRoleIdentityAuditService.AppendIssues(imageRoleCandidates.PersonRoleEntities, result);
                }
                if (imagePersonTask != null)
                {
                    imagePersonCandidates = imagePersonTask.GetAwaiter().GetResult();
                    // When no image role task ran, an empty relation list is passed so person
                    // issues are still produced.
                    PersonIdentityAuditService.AppendIssues(
                        imagePersonCandidates.CandidateEntities,
                        imagePersonCandidates.ManualReviewEntities,
                        imageRoleCandidates?.PersonRoleEntities ?? Array.Empty<PersonRoleEntity>(),
                        result);
                }
                if (imageContactTask != null)
                {
                    imageContactCandidates = imageContactTask.GetAwaiter().GetResult();
                    // Image contact candidates pass through an eligibility filter before becoming
                    // issues; text contact candidates are appended unfiltered.
                    ContactIdentityAuditService.AppendIssues(
                        ImageOcrContactCandidateFilter.KeepEligible(imageContactCandidates.CandidateEntities),
                        result);
                }
                if (imageCompanyTask != null)
                {
                    imageCompanyCandidates = imageCompanyTask.GetAwaiter().GetResult();
                    CompanyIdentityAuditService.AppendIssues(imageCompanyCandidates.CandidateEntities, result);
                }
            }

            // The identity results are still collected under the same handler id when entity
            // detection is off, so identity rules keep running without the entity model.
            if (!rules.Entity.EnableEntityDetection)
            {
                AppLogService.WriteInfo("实体名称核查：未启用，已跳过。EntityRecognition Enabled=False;Skipped=True;ModelLoaded=False;DictionaryLoaded=False");
                ReportProgress(progress, 11, $"实体名称核查：未启用，已跳过", result.Issues.Count);
                executionRegistry.Execute("IDENTITY_ENTITY", CollectEnabledIdentityResults);
            }
            else
            {
                ReportProgress(progress, 11, $"正在加载实体名称识别资料", result.Issues.Count);
                // The entity task is non-null here because EnableEntityDetection was true when the
                // tasks were started.
                executionRegistry.Execute("IDENTITY_ENTITY", () =>
                {
                    ReportProgress(progress, 11, $"正在识别人员、机构、行政区划和地点", result.Issues.Count);
                    var entityResult = entityTask!.GetAwaiter().GetResult();
                    ReportProgress(progress, 11, $"正在过滤实体识别结果", result.Issues.Count);
                    runContext.EntityDetectionResult = entityResult;
                    EntityDetectionService.AppendIssues(entityResult, result, rules.Entity);
                    CollectEnabledIdentityResults();
                    ReportProgress(progress, 11, $"实体名称核查完成", result.Issues.Count);
                });
            }
            // Enterprise and person text results are stored and logged only; no issues are
            // appended for them, which the fixed AuditIssueAdded=0 reflects.
            if (enterpriseTask != null)
            {
                var enterpriseResult = enterpriseTask.GetAwaiter().GetResult();
                runContext.EnterpriseDetectionResult = enterpriseResult;
                AppLogService.WriteInfo(
                    $"Entity V2 企业候选完成：Segments={enterpriseResult.ScannedSegmentCount};" +
                    $"Candidates={enterpriseResult.CandidateEntities.Count};" +
                    $"Filtered={enterpriseResult.FilteredEntities.Count};" +
                    "AuditIssueAdded=0。");
            }
            if (personTask != null)
            {
                var personResult = personTask.GetAwaiter().GetResult();
                runContext.PersonDetectionResult = personResult;
                AppLogService.WriteInfo(
                    $"Entity V2 人员候选完成：Segments={personResult.ScannedSegmentCount};" +
                    $"Candidates={personResult.CandidateEntities.Count};" +
                    $"Filtered={personResult.FilteredEntities.Count};" +
                    $"ManualReview={personResult.ManualReviewEntities.Count};" +
                    "RoleEntitiesAdded=0;AuditIssueAdded=0。");
            }
            // Set only inside the collector, so this log appears only when role results were
            // gathered. Its issue count covers IDENTITY_ROLE issues and is forced to 0 when the
            // role identity switch itself is off, even if image OCR added role issues.
            if (roleCandidates != null)
            {
                AppLogService.WriteInfo(
                    $"Entity V2 岗位候选完成：Segments={roleCandidates.ScannedSegmentCount};" +
                    $"Candidates={roleCandidates.CandidateEntities.Count};" +
                    $"Filtered={roleCandidates.FilteredEntities.Count};" +
                    $"PersonRoleRelations={roleCandidates.PersonRoleEntities.Count};" +
                    $"AuditIssueAdded={(rules.Entity.EnableV2RoleIdentityIssue ? result.Issues.Count(issue => issue.RuleId == "IDENTITY_ROLE") : 0)}。");
            }
            if (contactCandidates != null)
            {
                AppLogService.WriteInfo($"Entity V2 联系方式候选完成：Segments={contactCandidates.ScannedSegmentCount};" +
                    $"Candidates={contactCandidates.CandidateEntities.Count};" +
                    $"Filtered={contactCandidates.FilteredEntities.Count};" +
                    $"AuditIssueAdded={result.Issues.Count(issue => issue.RuleId == "IDENTITY_CONTACT")}。");
            }
            if (companyIdentityCandidates != null)
            {
                AppLogService.WriteInfo($"Entity V2 企业身份候选完成：Segments={companyIdentityCandidates.ScannedSegmentCount};" +
                    $"Candidates={companyIdentityCandidates.CandidateEntities.Count};" +
                    $"Filtered={companyIdentityCandidates.FilteredEntities.Count};" +
                    $"AuditIssueAdded={result.Issues.Count(issue => issue.RuleId == "IDENTITY_COMPANY")}。");
            }
            // Counts every issue whose SourceType is Image, whatever rule produced it.
            if (rules.Entity.EnableV2ImageOcrIdentityIssue)
            {
                AppLogService.WriteInfo("图片 OCR 身份审核完成：Segments=" + imagePersonSegments.Length + ";" +
                    $"PersonCandidates={imagePersonCandidates?.CandidateEntities.Count ?? 0};" +
                    $"PersonRoleRelations={imageRoleCandidates?.PersonRoleEntities.Count ?? 0};" +
                    $"ContactCandidates={imageContactCandidates?.CandidateEntities.Count ?? 0};" +
                    $"CompanyCandidates={imageCompanyCandidates?.CandidateEntities.Count ?? 0};" +
                    $"AuditIssueAdded={result.Issues.Count(issue => issue.SourceType == "Image")}。");
            }

            cancellationToken.ThrowIfCancellationRequested();
            ReportProgress(progress, 12, "正在整理审核问题", result.Issues.Count);
            // Runs before and after legacy enrichment with the same deduplication set, so issues
            // whose locations were filled in are deduplicated again.
            AuditResultPostProcessor.Process(result, runContext.DeduplicationSet);
            locatorService.EnrichLegacyIssues(result.Issues);
            AuditResultPostProcessor.Process(result, runContext.DeduplicationSet);

            cancellationToken.ThrowIfCancellationRequested();
            ReportProgress(progress, 13, "正在计算页数和问题页码", result.Issues.Count);
            // Only issues appended by layout analysis, from layoutStartIssueIndex onward, are
            // located here. Document-level issues and the length and blank-page categories attach
            // to the whole document; others are enriched one at a time.
            executionRegistry.Execute("LAYOUT_ANALYSIS", () =>
            {
                int layoutStartIssueIndex = result.Issues.Count;
                WordLayoutAnalysisService.AnalyzeAndApply(
                    documentModel,
                    rules.Basic,
                    result,
                    cancellationToken);
                // Layout analysis may overwrite page numbers, so image issues take back the page
                // number held in their own locator.
                RestoreImageOcrPageNumbers(result.Issues);
                for (int issueIndex = layoutStartIssueIndex; issueIndex < result.Issues.Count; issueIndex++)
                {
                    var issue = result.Issues[issueIndex];
                    if (issue.TargetType == "Document" || issue.Category is "篇幅检查" or "空白页")
                    {
                        locatorService.AttachDocumentLevel(issue, "Document", 0, "MainDocument");
                    }
                    else
                    {
                        locatorService.EnrichLegacyIssues(new[] { issue });
                    }
                }
            });
            // The Open XML fallback runs outside the registry and may also set page numbers, so
            // the image page numbers are restored a second time.
            WordLayoutAnalysisService.ApplyOpenXmlPageNumberFallback(body, result);
            RestoreImageOcrPageNumbers(result.Issues);

            cancellationToken.ThrowIfCancellationRequested();
            ReportProgress(progress, 14, "正在完成最终排序和定位", result.Issues.Count);
            // Final enrichment, rule identity assignment and deduplication run before locator
            // statistics so the statistics describe the final issue list.
            locatorService.EnrichLegacyIssues(result.Issues);
            RuleDefinitionCatalog.AssignIdentities(result.Issues, rules);
            AuditResultPostProcessor.Process(result, runContext.DeduplicationSet);
            ApplyLocatorStatistics(result);
            // The registry is completed before RuleExecutions is read, so every executed handler
            // has a record.
            executionRegistry.Complete();
            foreach (var record in result.RuleExecutions)
            {
                // A rule counts as fine when it either succeeded or was skipped, so only failed
                // executions are stored as false.
                runContext.RuleExecutionStates[record.RuleId] = record.WasSkipped || record.Succeeded;
            }

            // Recomputed at the very end; a mismatch throws IOException, the general catch records
            // it, and IsCompleted stays false.
            var finalSourceHash = AuditRunContext.ComputeFileHash(filePath);
            if (!string.Equals(runContext.SourceFileHash, finalSourceHash, StringComparison.Ordinal))
            {
                throw new IOException("审核期间原始Word文件发生变化，本次结果已作废。请重新审核。");
            }

            // Computed after the final deduplication so the hash covers exactly the issues
            // returned.
            runContext.IssueSetHash = AuditRunContext.ComputeIssueSetHash(result.Issues);
            result.IssueSetHash = runContext.IssueSetHash;
            result.IsCompleted = true;
            result.CompletedAt = DateTimeOffset.Now;
            runContext.EndTime = result.CompletedAt;
            // The final report uses TotalAuditSteps as the completed count, so a consumer sees 15
            // of 15.
            ReportProgress(progress, TotalAuditSteps, "审核完成", result.Issues.Count);
            return result;
        }
        catch (OperationCanceledException)
        {
            // Issues gathered before cancellation stay in the returned result, with IsCompleted
            // left false.
            result.IsCancelled = true;
            result.CompletedAt = DateTimeOffset.Now;
            if (runContext != null)
            {
                runContext.EndTime = result.CompletedAt;
            }
            return result;
        }
        catch (Exception ex)
        {
            // Only the message is kept; the exception type and stack are not stored on the result.
            result.ErrorMessage = ex.Message;
            result.CompletedAt = DateTimeOffset.Now;
            if (runContext != null)
            {
                runContext.EndTime = result.CompletedAt;
            }
            return result;
        }
        finally
        {
            // Runs on every path; when the context was never created this receives null.
            EffectiveFormattingResolver.ClearCurrent(runContext?.EffectiveFormattingResolver);
        }
    }

    /// <summary>
    /// The service is created and disposed inside the task, so its lifetime ends when detection
    /// finishes. The token is also given to Task.Run, so an already cancelled token yields a
    /// cancelled task without running detection.
    /// </summary>
    private static Task<EntityDetectionResult> StartEntityDetection(
        CharacterScanResult scan,
        EntityRuleSettings settings,
        CancellationToken cancellationToken)
    {
        return Task.Run(async () =>
        {
            using var service = new EntityDetectionService();
            return await service.DetectAsync(scan, settings, null, cancellationToken).ConfigureAwait(false);
        }, cancellationToken);
    }

    /// <summary>
    /// Only issues with SourceType exactly Image and a locator page above 0 change; a locator page
    /// of 0 or none leaves the current page number as it is.
    /// </summary>
    private static void RestoreImageOcrPageNumbers(IEnumerable<AuditIssue> issues)
    {
        foreach (var issue in issues)
        {
            if (!string.Equals(issue.SourceType, "Image", StringComparison.Ordinal))
            {
                continue;
            }

            if (issue.Locator?.PageNumber > 0)
            {
                issue.PageNumber = issue.Locator.PageNumber;
            }
        }
    }

    /// <summary>
    /// Each detection starter builds a fresh detector inside its own task, so no detector instance
    /// is shared between concurrent runs.
    /// </summary>
    private static Task<EnterpriseDetectionResult> StartEnterpriseDetection(
        IReadOnlyList<EntityTextSegment> segments,
        CancellationToken cancellationToken)
    {
        return Task.Run(() => new EnterpriseDetector().Detect(segments, cancellationToken), cancellationToken);
    }

    private static Task<PersonDetectionResult> StartPersonDetection(
        IReadOnlyList<EntityTextSegment> segments,
        CancellationToken cancellationToken)
    {
        return Task.Run(() => new PersonDetector().Detect(segments, cancellationToken), cancellationToken);
    }

    private static Task<RoleDetectionResult> StartRoleDetection(
        IReadOnlyList<EntityTextSegment> segments,
        CancellationToken cancellationToken)
    {
        return Task.Run(() => new RoleDetector().Detect(segments, cancellationToken), cancellationToken);
    }

    private static Task<ContactDetectionResult> StartContactDetection(
        IReadOnlyList<EntityTextSegment> segments,
        CancellationToken cancellationToken)
    {
        return Task.Run(() => new ContactDetector().Detect(segments, cancellationToken), cancellationToken);
    }

    private static Task<CompanyIdentityDetectionResult> StartCompanyIdentityDetection(
        IReadOnlyList<EntityTextSegment> segments,
        CancellationToken cancellationToken)
    {
        return Task.Run(() => new CompanyIdentityDetector().Detect(segments, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Starts one task per work item and waits for all of them. Results are merged in the order the
    /// items were passed, not completion order, so the merged issue order does not depend on
    /// timing. The stopwatch covers only the wait.
    /// </summary>
    private static void ExecuteParallelAuditPhase(
        AuditRuleSet rules,
        AuditRunResult result,
        RuleExecutionRegistry executionRegistry,
        CancellationToken cancellationToken,
        params ParallelRuleWorkItem[] workItems)
    {
        var parallelStopwatch = System.Diagnostics.Stopwatch.StartNew();
        var runningTasks = workItems
            .Select(workItem => Task.Run(
                () => ExecuteIsolatedRule(workItem, rules, result, cancellationToken),
                cancellationToken))
            .ToArray();
        try
        {
            Task.WaitAll(runningTasks);
        }
        catch (AggregateException ex)
        {
            // Rethrows the first inner exception so an OperationCanceledException reaches the
            // cancellation catch in RunCore rather than arriving wrapped in an AggregateException;
            // any further inner exceptions are dropped.
            throw ex.Flatten().InnerExceptions.FirstOrDefault() ?? ex;
        }
        finally
        {
            parallelStopwatch.Stop();
        }

        // All tasks completed without fault at this point, so GetResult returns immediately.
        for (var index = 0; index < runningTasks.Length; index++)
        {
            var isolated = runningTasks[index].GetAwaiter().GetResult();
            executionRegistry.MergeIsolated(isolated.HandlerId, isolated.Result);
        }

        result.Statistics.ParallelRuleExecutionMilliseconds = parallelStopwatch.ElapsedMilliseconds;
    }

    /// <summary>
    /// Pairs a registry handler id with an action that writes issues into the result it is given.
    /// </summary>
    private sealed record ParallelRuleWorkItem(
        string HandlerId,
        Action<AuditRunResult> Execute);

    private sealed record IsolatedRuleExecution(
        string HandlerId,
        AuditRunResult Result);

    /// <summary>
    /// Builds an empty result that copies only the run's identity fields from the parent, not its
    /// issues. A private registry runs the handler, so its success or failure is recorded in the
    /// isolated result and merged later under the same handler id.
    /// </summary>
    private static IsolatedRuleExecution ExecuteIsolatedRule(
        ParallelRuleWorkItem workItem,
        AuditRuleSet rules,
        AuditRunResult parentResult,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var isolatedResult = new AuditRunResult
        {
            AuditRunId = parentResult.AuditRunId,
            SourceFilePath = parentResult.SourceFilePath,
            SourceFileHash = parentResult.SourceFileHash,
            RuleProfileHash = parentResult.RuleProfileHash,
            StartedAt = parentResult.StartedAt
        };
        var isolatedRegistry = new RuleExecutionRegistry(rules, isolatedResult);
        isolatedRegistry.Execute(workItem.HandlerId, () => workItem.Execute(isolatedResult));
        return new IsolatedRuleExecution(workItem.HandlerId, isolatedResult);
    }

    /// <summary>
    /// Build time is rounded to milliseconds, the same way as the scan duration; the counts come
    /// from the model's index collections.
    /// </summary>
    private static void ApplyDocumentModelStatistics(
        DocumentModel model,
        TimeSpan buildDuration,
        DocumentStatistics statistics)
    {
        statistics.DocumentModelBuildMilliseconds = (long)Math.Round(buildDuration.TotalMilliseconds);
        statistics.DocumentModelTextIndexCount = model.TextIndex.Count;
        statistics.DocumentModelFontIndexCount = model.FontIndex.Count;
        statistics.DocumentModelTableIndexCount = model.TableIndex.Count;
        statistics.DocumentModelLocationIndexCount = model.ObjectLocations.Count;
    }

    /// <summary>
    /// Section count is at least 1 because a body without any section properties still counts as
    /// one section. Images count image parts on the main part only, and revisions are inserted plus
    /// deleted runs found in the body only.
    /// </summary>
    private static void CollectStatistics(
        MainDocumentPart mainPart,
        Body body,
        DocumentStatistics statistics)
    {
        var sectionPropertiesCount = body.Descendants<SectionProperties>().Count();
        statistics.SectionCount = Math.Max(1, sectionPropertiesCount);
        statistics.ParagraphCount = body.Descendants<Paragraph>().Count();
        statistics.TableCount = body.Descendants<Table>().Count();
        statistics.ImageCount = mainPart.ImageParts.Count();
        statistics.HeaderCount = mainPart.HeaderParts.Count();
        statistics.FooterCount = mainPart.FooterParts.Count();
        // A document without a comments part yields null here and is stored as 0.
        var commentCount = mainPart.WordprocessingCommentsPart?.Comments?.Elements<Comment>().Count();
        statistics.CommentCount = commentCount ?? 0;
        statistics.RevisionCount = body.Descendants<InsertedRun>().Count()
            + body.Descendants<DeletedRun>().Count();
    }

    /// <summary>
    /// Copies timing and count figures from the prebuilt index into the statistics.
    /// </summary>
    private static void ApplyIndexStatistics(
        DocumentAuditIndex index,
        DocumentStatistics statistics)
    {
        statistics.DocumentIndexBuildMilliseconds = (long)Math.Round(index.BuildDuration.TotalMilliseconds);
        statistics.DocumentIndexNodeCount = index.Nodes.Count;
        statistics.DocumentIndexTextNodeCount = index.TextNodes.Count;
        statistics.DocumentIndexHeadingCount = index.HeadingCount;
        statistics.DocumentIndexBlankParagraphCount = index.BlankParagraphCount;
    }

    /// <summary>
    /// With 8 issues of which 7 are Exact or High, the rate is 87.5; with no issues at all it is
    /// reported as 100 rather than dividing by zero. NotLocated and Unlocated receive the same
    /// value.
    /// </summary>
    private static void ApplyLocatorStatistics(AuditRunResult result)
    {
        // Only exact and high-confidence matches count as located. Every other confidence level
        // counts as not located.
        var located = result.Issues.Count(issue =>
            issue.Confidence is LocationConfidence.Exact
                or LocationConfidence.High);
        var notLocated = result.Issues.Count - located;
        result.Statistics.LocatedIssueCount = located;
        result.Statistics.NotLocatedIssueCount = notLocated;
        result.Statistics.UnlocatedIssueCount = notLocated;
        result.Statistics.LocatorSuccessRate = result.Issues.Count == 0
            ? 100
            : Math.Round(located * 100.0 / result.Issues.Count, 2);
        AppLogService.WriteInfo(
            $"问题定位完成：成功{located}/{result.Issues.Count}，" +
            $"成功率{result.Statistics.LocatorSuccessRate:0.00}%，未定位{notLocated}。");
    }

    /// <summary>
    /// Writes into whatever result it is given, which in the parallel phase is an isolated one.
    /// Presence is decided per part, while the paragraph to point at is searched separately; when
    /// no paragraph is found the issue attaches at document level.
    /// </summary>
    private static void CheckHeaderFooterAndPageNumber(
        MainDocumentPart mainPart,
        AuditRuleSet rules,
        AuditRunResult result,
        DocumentAuditIndex documentIndex)
    {
        var locatorService = new IssueLocatorService(documentIndex);
        // Picks the first paragraph across header parts, in HeaderParts order, that has visible
        // text, a drawing or a page field; the footer search below uses the same test.
        var firstHeaderParagraph = mainPart.HeaderParts
            .SelectMany(part => part.Header?.Descendants<Paragraph>() ?? Enumerable.Empty<Paragraph>())
            .FirstOrDefault(paragraph =>
                !string.IsNullOrWhiteSpace(paragraph.InnerText)
                || paragraph.Descendants<Drawing>().Any()
                || ContainsPageField(paragraph));
        var firstFooterParagraph = mainPart.FooterParts
            .SelectMany(part => part.Footer?.Descendants<Paragraph>() ?? Enumerable.Empty<Paragraph>())
            .FirstOrDefault(paragraph =>
                !string.IsNullOrWhiteSpace(paragraph.InnerText)
                || paragraph.Descendants<Drawing>().Any()
                || ContainsPageField(paragraph));
        // Headers are searched before footers, so a page field in both places is attributed to the
        // header.
        var firstPageFieldParagraph = mainPart.HeaderParts
            .SelectMany(part => part.Header?.Descendants<Paragraph>() ?? Enumerable.Empty<Paragraph>())
            .Concat(mainPart.FooterParts
                .SelectMany(part => part.Footer?.Descendants<Paragraph>() ?? Enumerable.Empty<Paragraph>()))
            .FirstOrDefault(ContainsPageField);

        // These part-level tests differ from the paragraph search: text comes from Text elements
        // and images from image part relationships, so a part can count as having content while no
        // matching paragraph is found.
        var hasHeaderContent = mainPart.HeaderParts.Any(HasMeaningfulHeaderContent);
        var hasFooterContent = mainPart.FooterParts.Any(HasMeaningfulFooterContent);
        var hasPageNumber =
            mainPart.HeaderParts.Any(part => part.Header != null && ContainsPageField(part.Header))
            || mainPart.FooterParts.Any(part => part.Footer != null && ContainsPageField(part.Footer));

        if (rules.Basic.DisallowHeader && hasHeaderContent)
        {
            result.Issues.Add(new AuditIssue
            {
                Severity = AuditIssueSeverity.Serious,
                Category = "页眉页脚",
                Location = "文档页眉",
                Message = "要求无页眉，当前存在页眉。",
                Expected = "无页眉",
                Actual = "存在页眉内容",
                TargetType = "HeaderParagraph"
            });
            // Index ^1 is the issue added just above.
            AttachToParagraphOrDocument(locatorService, result.Issues[^1], firstHeaderParagraph);
        }

        if (rules.Basic.DisallowFooter && hasFooterContent)
        {
            result.Issues.Add(new AuditIssue
            {
                Severity = AuditIssueSeverity.Serious,
                Category = "页眉页脚",
                Location = "文档页脚",
                Message = "要求无页脚，当前存在页脚。",
                Expected = "无页脚",
                Actual = "存在页脚内容",
                TargetType = "FooterParagraph"
            });
            AttachToParagraphOrDocument(locatorService, result.Issues[^1], firstFooterParagraph);
        }

        if (rules.Basic.DisallowPageNumber && hasPageNumber)
        {
            result.Issues.Add(new AuditIssue
            {
                Severity = AuditIssueSeverity.Serious,
                Category = "页眉页脚",
                Location = "页眉或页脚",
                Message = "要求无页码，当前存在页码。",
                Expected = "无页码",
                Actual = "存在PAGE页码域",
                TargetType = firstPageFieldParagraph?.Ancestors<Header>().Any() == true
                    ? "HeaderParagraph"
                    : "FooterParagraph"
            });
            AttachToParagraphOrDocument(locatorService, result.Issues[^1], firstPageFieldParagraph);
        }
    }

    /// <summary>
    /// A null paragraph falls back to a document-level attachment using the same arguments as
    /// layout issues.
    /// </summary>
    private static void AttachToParagraphOrDocument(
        IssueLocatorService locatorService,
        AuditIssue issue,
        Paragraph? paragraph)
    {
        if (paragraph != null)
        {
            locatorService.AttachToElement(issue, paragraph, -1, 0);
            return;
        }

        locatorService.AttachDocumentLevel(issue, "Document", 0, "MainDocument");
    }

    /// <summary>
    /// A header part without a Header element counts as empty. Any non-whitespace text, any image
    /// part related to the header, or any page field makes it meaningful; the footer check below
    /// applies the same three tests.
    /// </summary>
    private static bool HasMeaningfulHeaderContent(HeaderPart headerPart)
    {
        if (headerPart.Header == null)
        {
            return false;
        }

        var hasText = headerPart.Header.Descendants<Text>()
            .Any(text => !string.IsNullOrWhiteSpace(text.Text));
        var hasImage = headerPart.Parts.Any(item => item.OpenXmlPart is ImagePart);
        var hasPageField = ContainsPageField(headerPart.Header);

        return hasText || hasImage || hasPageField;
    }

    private static bool HasMeaningfulFooterContent(FooterPart footerPart)
    {
        if (footerPart.Footer == null)
        {
            return false;
        }

        var hasText = footerPart.Footer.Descendants<Text>()
            .Any(text => !string.IsNullOrWhiteSpace(text.Text));
        var hasImage = footerPart.Parts.Any(item => item.OpenXmlPart is ImagePart);
        var hasPageField = ContainsPageField(footerPart.Footer);

        return hasText || hasImage || hasPageField;
    }

    /// <summary>
    /// Case-insensitive substring test over complex field codes and simple field instructions, so
    /// NUMPAGES and PAGEREF instructions also count as page fields. A simple field without an
    /// instruction is treated as an empty string.
    /// </summary>
    private static bool ContainsPageField(OpenXmlElement rootElement)
    {
        var fieldCodeHasPage = rootElement.Descendants<FieldCode>()
            .Any(field => field.Text.Contains("PAGE", StringComparison.OrdinalIgnoreCase));
        if (fieldCodeHasPage)
        {
            return true;
        }

        var simpleFieldHasPage = rootElement.Descendants<SimpleField>()
            .Any(field => (field.Instruction?.Value ?? string.Empty)
                .Contains("PAGE", StringComparison.OrdinalIgnoreCase));
        return simpleFieldHasPage;
    }

    /// <summary>
    /// Does nothing when no progress sink was supplied; issueCount is a snapshot taken at the time
    /// of the call.
    /// </summary>
    private static void ReportProgress(
        IProgress<AuditProgressInfo>? progress,
        int completedSteps,
        string currentStep,
        int issueCount)
    {
        progress?.Report(new AuditProgressInfo
        {
            TotalSteps = TotalAuditSteps,
            CompletedSteps = completedSteps,
            CurrentStep = currentStep,
            IssueCount = issueCount
        });
    }
}
