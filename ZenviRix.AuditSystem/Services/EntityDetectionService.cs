/*
 * Finds spans in an indexed document that could reveal a bidder's identity, and turns them into
 * audit issues. DetectAsync walks each paragraph node and builds a whitespace-free compact copy
 * that maps every UTF-16 unit back into the paragraph. It runs the dictionary, regex, suffix and
 * person-name rules over that copy, and every hit goes through AddMatch and AddEntity, which map
 * the span back, apply whitelists and deduplicate. An optional local model adds more entities.
 * EntityPostProcessor then sorts all candidates into accepted, manual-review and rejected sets,
 * which AppendIssues later turns into AuditIssue records. After Dispose, which also disposes a
 * disposable model provider, DetectAsync throws.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ZenviRix.AuditSystem.Models;
using ZenviRix.EntityRecognition.Core;

namespace ZenviRix.AuditSystem.Services;

public sealed class EntityDetectionService : IDisposable
{
    /// <summary>
    /// Shared with the default dictionary service built in the constructor, so terms, whitelists
    /// and paragraph text are all normalized by the same instance.
    /// </summary>
    private readonly TextNormalizationService _normalizer;
    private readonly SensitiveTermDictionaryService _dictionaryService;
    /// <summary>
    /// Supplies both the model status and model-based detection; Dispose disposes it when it
    /// implements IDisposable, including an instance passed in by the caller.
    /// </summary>
    private readonly ILocalNerModelProvider _modelProvider;
    /// <summary>
    /// Set only by Dispose and checked only at the start of DetectAsync; the static helpers do not
    /// depend on it.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Each dependency is optional, and a null argument creates the default implementation.
    /// </summary>
    public EntityDetectionService(
        TextNormalizationService? normalizer = null,
        SensitiveTermDictionaryService? dictionaryService = null,
        ILocalNerModelProvider? modelProvider = null)
    {
        _normalizer = normalizer ?? new TextNormalizationService();
        // Built from the already resolved normalizer, so a caller-supplied normalizer also drives
        // dictionary normalization.
        _dictionaryService = dictionaryService ?? new SensitiveTermDictionaryService(_normalizer);
        _modelProvider = modelProvider ?? new LocalNerModelProvider();
    }

    /// <summary>
    /// Runs in a fixed order: guards and the skip check, resource validation, loading the rules and
    /// dictionary, per-paragraph rule matching, the optional model, then post-processing into the
    /// result lists. Failures while loading resources or the model surface as
    /// EntityRecognitionResourceException, cancellation surfaces as OperationCanceledException, and
    /// use after Dispose throws ObjectDisposedException.
    /// </summary>
    public async Task<EntityDetectionResult> DetectAsync(
        CharacterScanResult scan,
        EntityRuleSettings settings,
        string? legacySensitiveTerms,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scan);
        ArgumentNullException.ThrowIfNull(settings);
        ThrowIfDisposed();

        // The stopwatch is stopped before post-processing, so the reported duration covers rule
        // matching and the model but not EntityPostProcessor.
        var stopwatch = Stopwatch.StartNew();
        // A disabled run or a scan without a document index returns an empty result at once;
        // resource validation is not reached, so a disabled run cannot fail on missing resources.
        if (!settings.EnableEntityDetection || scan.DocumentIndex is null)
        {
            AppLogService.WriteInfo(
                $"实体名称核查：未启用，已跳过。EntityRecognition Enabled=False;Skipped=True;ModelLoaded=False;DictionaryLoaded=False");
            return new EntityDetectionResult
            {
                Mode = settings.DetectionMode,
                Diagnostics = new EntityRecognitionDiagnostics
                {
                    Enabled = false,
                    Skipped = true,
                    ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
                }
            };
        }

        // Validation runs before anything is loaded. On failure it logs a warning and throws with
        // the full validation result, so callers see which paths failed.
        var resourceValidation = EntityRecognitionRuntimePathService.ValidateRuntimeResources();
        if (!resourceValidation.IsValid)
        {
            AppLogService.WriteWarning(
                resourceValidation.FailureMessage,
                new InvalidOperationException(
                    "ENTITY_RECOGNITION_RESOURCES_INVALID"));
            throw new EntityRecognitionResourceException(resourceValidation);
        }

        EntityRecognitionRuntimeRules runtimeRules;
        SensitiveTermDictionary dictionary;
        // Only I/O, access, JSON and invalid-data exceptions are wrapped. Both file paths are
        // reported because either of the two loads may be the one that threw, and any other
        // exception type propagates unchanged.
        try
        {
            runtimeRules = new EntityRecognitionRuleLibraryService().Load();
            dictionary = _dictionaryService.BuildFromSettings(settings, legacySensitiveTerms);
        }
        catch (Exception exception) when (
            exception is IOException or
            UnauthorizedAccessException or
            System.Text.Json.JsonException or
            InvalidDataException)
        {
            throw CreateResourceException(
                exception,
                EntityRecognitionRuntimePathService.ConfigurationFilePath,
                EntityRecognitionRuntimePathService.DictionaryFilePath);
        }

        // User whitelist entries are normalized the same way as matched text and compared
        // case-insensitively. Entries that normalize to nothing are dropped, so they cannot
        // whitelist anything.
        var userWhiteList = dictionary.WhiteList
            .Select(NormalizeForComparison)
            .Where(value => value.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The built-in list passes through the same normalization so that its entries compare
        // equal to compact-text substrings.
        var defaultWhiteList = DefaultWhiteList
            .Select(NormalizeForComparison)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Built once per run from the blacklist. Terms of categories disabled in settings are
        // dropped, as are person-name terms that fail the surname check and terms that normalize
        // to empty. Patterns are normalized terms, so a dictionary entry written with spaces still
        // matches the whitespace-free compact paragraph.
        var matcher = new AhoCorasickMatcher<DictionaryTerm>(
            dictionary.EnumerateBlacklist()
                .Where(item => IsCategoryEnabled(item.Category, settings))
                .Where(item => item.Category != EntityCategory.PersonName ||
                               IsPlausibleChineseName(item.Term))
                .Select(item => new DictionaryTerm(
                    item.Category,
                    NormalizeForComparison(item.Term)))
                .Where(item => item.NormalizedTerm.Length > 0)
                .ToArray()
                .Select(item => new AhoCorasickPattern<DictionaryTerm>(
                    item,
                    item.NormalizedTerm)));

        // Keyed by the composite key built in AddEntity and compared case-insensitively, so
        // repeated hits of one rule on one span collapse into a single candidate.
        var entities = new Dictionary<string, DetectedEntity>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in scan.DocumentIndex.ParagraphNodes)
        {
            // Cancellation is checked once per paragraph, so a single long paragraph is always
            // matched to the end before a cancellation is observed.
            cancellationToken.ThrowIfCancellationRequested();
            if (node.OriginalText.Length == 0)
            {
                continue;
            }

            // Reuses the normalization the scan already cached for this node id and normalizes
            // again only when there is no cache entry.
            var normalized = scan.NormalizedParagraphs.TryGetValue(node.NodeId, out var cached)
                ? cached
                : _normalizer.NormalizeWithMapping(node.OriginalText);
            // Every rule below runs on the compact text; the indices they report are compact
            // indices, which AddMatch maps back to the original paragraph.
            var compact = BuildCompactText(normalized);

            // Dictionary hits are flagged as explicit blacklist matches: AddMatch never whitelists
            // them, and AddEntity lets them replace an equal-key hit that lacks the flag.
            foreach (var match in matcher.FindMatches(compact.Value))
            {
                AddMatch(
                    entities,
                    node,
                    compact,
                    match.Index,
                    match.Length,
                    match.Value.Category,
                    EntityConfidence.High,
                    "UserSensitiveDictionary",
                    explicitBlacklist: true,
                    userWhiteList,
                    defaultWhiteList,
                    scan.DocumentIndex);
            }

            // Full company names and organizations are High confidence; short names are Medium,
            // which AddMatch turns into RequiresManualReview.
            if (settings.CheckCompanyNames)
            {
                AddRegexMatches(entities, node, compact, CompanyRegex,
                    EntityCategory.CompanyFullName, EntityConfidence.High,
                    "CompanySuffixRule", userWhiteList, defaultWhiteList, scan.DocumentIndex);
                AddRegexMatches(entities, node, compact, CompanyShortRegex,
                    EntityCategory.CompanyShortName, EntityConfidence.Medium,
                    "CompanyShortNameRule", userWhiteList, defaultWhiteList, scan.DocumentIndex);
                AddRegexMatches(entities, node, compact, OrganizationRegex,
                    EntityCategory.Organization, EntityConfidence.High,
                    "OrganizationSuffixRule", userWhiteList, defaultWhiteList, scan.DocumentIndex);
            }

            // The three suffix rules run whatever the settings say. Their categories never raise
            // issues, but they still become candidates and go through post-processing.
            AddSuffixEntityMatches(
                entities,
                node,
                compact,
                runtimeRules.AdministrativeDivisionSuffixes,
                EntityCategory.AdministrativeDivision,
                EntityConfidence.High,
                "AdministrativeDivisionRule",
                userWhiteList,
                defaultWhiteList,
                scan.DocumentIndex);
            AddSuffixEntityMatches(
                entities,
                node,
                compact,
                runtimeRules.LocationSuffixes,
                EntityCategory.Location,
                EntityConfidence.Medium,
                "LocationSuffixRule",
                userWhiteList,
                defaultWhiteList,
                scan.DocumentIndex);
            AddSuffixEntityMatches(
                entities,
                node,
                compact,
                runtimeRules.FacilitySuffixes,
                EntityCategory.Facility,
                EntityConfidence.Medium,
                "FacilitySuffixRule",
                userWhiteList,
                defaultWhiteList,
                scan.DocumentIndex);

            // Person names come from labelled fields, role context and assignment phrasing; see
            // AddPersonNameMatches.
            if (settings.CheckPersonNames)
            {
                AddPersonNameMatches(entities, node, compact, userWhiteList, defaultWhiteList, scan.DocumentIndex);
            }

            // Each role dictionary hit becomes a PersonRole entity, which AppendIssues reports
            // only as a tip.
            if (settings.CheckPersonRoles)
            {
                AddPersonRoleTips(entities, node, compact, userWhiteList, defaultWhiteList, scan.DocumentIndex);
            }

            // Contact rules share one source name for phone, email and website; addresses use
            // their own so that the post-processor can tell them apart.
            if (settings.CheckContactInformation)
            {
                AddRegexMatches(entities, node, compact, PhoneRegex,
                    EntityCategory.PhoneNumber, EntityConfidence.High,
                    "ContactRule", userWhiteList, defaultWhiteList, scan.DocumentIndex);
                AddRegexMatches(entities, node, compact, EmailRegex,
                    EntityCategory.EmailAddress, EntityConfidence.High,
                    "ContactRule", userWhiteList, defaultWhiteList, scan.DocumentIndex);
                AddRegexMatches(entities, node, compact, WebsiteRegex,
                    EntityCategory.Website, EntityConfidence.High,
                    "ContactRule", userWhiteList, defaultWhiteList, scan.DocumentIndex);
                AddRegexMatches(entities, node, compact, AddressRegex,
                    EntityCategory.PostalAddress, EntityConfidence.High,
                    "AddressContextRule", userWhiteList, defaultWhiteList, scan.DocumentIndex);
            }

            // Identity-card hits are marked sensitive, so their display text is masked here and
            // again after post-processing.
            if (settings.CheckIdentityNumbers)
            {
                // Post-processing keeps the first of two hits on the same span, so the identity-card
                // reading goes before the credit code that any 18-digit number also matches.
                AddRegexMatches(entities, node, compact, IdentityCardRegex,
                    EntityCategory.IdentityCard, EntityConfidence.High,
                    "IdentityCardRule", userWhiteList, defaultWhiteList, scan.DocumentIndex, sensitive: true);
                AddRegexMatches(entities, node, compact, CreditCodeRegex,
                    EntityCategory.CreditCode, EntityConfidence.High,
                    "CreditCodeRule", userWhiteList, defaultWhiteList, scan.DocumentIndex);
                AddRegexMatches(entities, node, compact, CertificateRegex,
                    EntityCategory.CertificateNumber, EntityConfidence.High,
                    "CertificateContextRule", userWhiteList, defaultWhiteList, scan.DocumentIndex);
            }

            // The project-target rule is Low confidence, so its hits always start as manual-review
            // candidates.
            if (settings.CheckHonorAndPerformance)
            {
                // Performance wording also matches the honour pattern; going first, it keeps its own
                // category when both hit the same span.
                AddRegexMatches(entities, node, compact, PerformanceRegex,
                    EntityCategory.EnterprisePerformance, EntityConfidence.High,
                    "PerformanceContextRule", userWhiteList, defaultWhiteList, scan.DocumentIndex);
                AddRegexMatches(entities, node, compact, HighHonorRegex,
                    EntityCategory.HonorAward, EntityConfidence.High,
                    "HonorContextRule", userWhiteList, defaultWhiteList, scan.DocumentIndex);
                AddRegexMatches(entities, node, compact, TargetHonorRegex,
                    EntityCategory.HonorAward, EntityConfidence.Low,
                    "ProjectTargetContextRule", userWhiteList, defaultWhiteList, scan.DocumentIndex);
            }
        }

        // Read even when the model is disabled, because the diagnostics and UsedDictionaryFallback
        // depend on it. A failing status call is replaced by a placeholder that carries the
        // exception type name, instead of ending the run.
        EntityModelInfo modelInfo;
        try
        {
            modelInfo = _modelProvider.GetModelInfo(settings);
        }
        catch (Exception exception)
        {
            modelInfo = new EntityModelInfo
            {
                Status = "状态读取失败",
                ErrorCode = exception.GetType().Name
            };
            AppLogService.WriteWarning(
                "本地实体模型状态读取失败，已使用安全回退。",
                new InvalidOperationException(exception.GetType().Name));
        }

        if (settings.EnableLocalModel)
        {
            IReadOnlyList<DetectedEntity> modelEntities;
            try
            {
                // An unavailable model or any error code, including the placeholder from a failed
                // status read above, becomes an InvalidDataException. The catch below turns that
                // into a resource exception, so enabling the model without a usable model fails
                // the whole run.
                if (!modelInfo.IsAvailable || modelInfo.ErrorCode.Length > 0)
                {
                    throw new InvalidDataException("实体名称模型不可用：" + modelInfo.Status);
                }

                modelEntities = await _modelProvider
                    .DetectAsync(scan, settings, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception) when (
                exception is IOException or
                UnauthorizedAccessException or
                System.Text.Json.JsonException or
                InvalidDataException)
            {
                throw CreateResourceException(
                    exception,
                    EntityRecognitionRuntimePathService.ModelFilePath);
            }

            // Model entities bypass AddMatch because they already carry their own span and
            // locator; they are filtered by settings, checked against both whitelists, and then
            // deduplicated with the rule hits.
            foreach (var entity in modelEntities)
            {
                var filtered = FilterPersonModelEntity(entity, settings);
                if (filtered is not null)
                {
                    AddEntity(entities, ApplyWhiteList(filtered, userWhiteList, defaultWhiteList));
                }
            }
            // Read again so the reported status reflects the provider's state after detection has
            // run.
            try
            {
                modelInfo = _modelProvider.GetModelInfo(settings);
            }
            catch (Exception exception)
            {
                modelInfo = new EntityModelInfo
                {
                    Status = "状态读取失败",
                    ErrorCode = exception.GetType().Name
                };
            }
            // When the model is available and returned at least one entity, the status is rebuilt
            // as loaded and executed; only the name, path, size and hash are carried over.
            if (modelInfo.IsAvailable && modelEntities.Count > 0)
            {
                modelInfo = new EntityModelInfo
                {
                    ModelName = modelInfo.ModelName,
                    ModelPath = modelInfo.ModelPath,
                    IsAvailable = true,
                    IsLoaded = true,
                    FileSize = modelInfo.FileSize,
                    Sha256 = modelInfo.Sha256,
                    Status = "已加载并执行"
                };
            }
            AppLogService.WriteInfo(
                $"实体模型状态：Available={modelInfo.IsAvailable};Loaded={modelInfo.IsLoaded};" +
                $"Status={modelInfo.Status};Fallback={!modelInfo.IsLoaded}");
        }
        stopwatch.Stop();
        // The array fixes the order in which ids are given out: candidate-0, candidate-1 and so
        // on, by position. That lets post-processor results be joined back to their
        // DetectedEntity.
        var candidateEntities = entities.Values.ToArray();
        var candidatesById = candidateEntities
            .Select((entity, index) => (Id: "candidate-" + index, Entity: entity))
            .ToDictionary(item => item.Id, item => item.Entity, StringComparer.Ordinal);
        // The post-processing policy comes from the same runtime rule library loaded at the start
        // of the run.
        var postProcessed = new EntityPostProcessor().Process(
            candidatesById.Select(item => ToPostProcessCandidate(item.Key, item.Value)),
            runtimeRules.CreatePostProcessingPolicy());
        // Takes every item the post-processor lists as accepted, whatever its decision, and
        // rebuilds each at its corrected span; the ContainsKey guard skips ids that were not
        // produced here.
        var acceptedEntities = postProcessed.Accepted
            .Where(item => candidatesById.ContainsKey(item.CandidateId))
            .Select(item => ApplyPostProcessing(candidatesById[item.CandidateId], item, scan.DocumentIndex))
            .ToArray();
        // Narrows the accepted list to the Accepted decision only; AppendIssues uses this list
        // whenever candidates exist.
        var effectiveEntities = postProcessed.Accepted
            .Where(item => item.Decision == EntityDecision.Accepted &&
                           candidatesById.ContainsKey(item.CandidateId))
            .Select(item => ApplyPostProcessing(candidatesById[item.CandidateId], item, scan.DocumentIndex))
            .ToArray();
        // Entities held for manual review come back with RequiresManualReview set by
        // ApplyPostProcessing.
        var manualReviewEntities = postProcessed.Accepted
            .Where(item => item.Decision == EntityDecision.ManualReview &&
                           candidatesById.ContainsKey(item.CandidateId))
            .Select(item => ApplyPostProcessing(candidatesById[item.CandidateId], item, scan.DocumentIndex))
            .ToArray();
        // Rejected items are read from the full processed list rather than the accepted one, each
        // kept together with the post-processor's reject reason.
        var filteredEntities = postProcessed.Processed
            .Where(item => item.Decision == EntityDecision.Rejected &&
                           candidatesById.ContainsKey(item.CandidateId))
            .Select(item => new FilteredEntity
            {
                Candidate = ApplyPostProcessing(candidatesById[item.CandidateId], item, scan.DocumentIndex),
                Reason = item.Diagnostic.RejectReason
            })
            .ToArray();
        var filteredGenericCount = filteredEntities.Length;
        var reviewEntityCount = manualReviewEntities.Length;
        // DictionaryReadCount is fixed at 1 and ModelLoadCount is 1 only when the final model
        // status reports loaded.
        var diagnostics = new EntityRecognitionDiagnostics
        {
            Enabled = true,
            ModelLoaded = modelInfo.IsLoaded,
            DictionaryLoaded = dictionary.IsRuntimeDictionaryLoaded,
            ContextRulesLoaded = true,
            ModelLoadCount = modelInfo.IsLoaded ? 1 : 0,
            DictionaryReadCount = 1,
            ScannedSegmentCount = scan.DocumentIndex.ParagraphNodes.Count,
            CandidateCount = candidateEntities.Length,
            AcceptedEntityCount = acceptedEntities.Length,
            EffectiveEntityCount = effectiveEntities.Length,
            ReviewEntityCount = reviewEntityCount,
            FilteredGenericCount = filteredGenericCount,
            ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
        };
        AppLogService.WriteInfo(
            $"EntityRecognition Enabled=True;Skipped=False;ModelLoaded={diagnostics.ModelLoaded};" +
            $"DictionaryLoaded={diagnostics.DictionaryLoaded};ScannedSegmentCount={diagnostics.ScannedSegmentCount};" +
            $"CandidateCount={diagnostics.CandidateCount};AcceptedEntityCount={diagnostics.AcceptedEntityCount};" +
            $"EffectiveEntityCount={diagnostics.EffectiveEntityCount};ReviewEntityCount={diagnostics.ReviewEntityCount};" +
            $"FilteredGenericCount={diagnostics.FilteredGenericCount};" +
            $"ElapsedMilliseconds={diagnostics.ElapsedMilliseconds}");

        // Every list is put into document order: nodes by GlobalOrder, with entities that have no
        // locator last, then by start offset, then by category.
        return new EntityDetectionResult
        {
            Entities = acceptedEntities
                .OrderBy(item => item.Locator?.GlobalOrder ?? int.MaxValue)
                .ThenBy(item => item.CharacterStart)
                .ThenBy(item => item.Category)
                .ToArray(),
            CandidateEntities = candidateEntities
                .OrderBy(item => item.Locator?.GlobalOrder ?? int.MaxValue)
                .ThenBy(item => item.CharacterStart)
                .ThenBy(item => item.Category)
                .ToArray(),
            EffectiveEntities = effectiveEntities
                .OrderBy(item => item.Locator?.GlobalOrder ?? int.MaxValue)
                .ThenBy(item => item.CharacterStart)
                .ThenBy(item => item.Category)
                .ToArray(),
            ManualReviewEntities = manualReviewEntities
                .OrderBy(item => item.Locator?.GlobalOrder ?? int.MaxValue)
                .ThenBy(item => item.CharacterStart)
                .ThenBy(item => item.Category)
                .ToArray(),
            FilteredEntities = filteredEntities
                .OrderBy(item => item.Candidate.Locator?.GlobalOrder ?? int.MaxValue)
                .ThenBy(item => item.Candidate.CharacterStart)
                .ThenBy(item => item.Candidate.Category)
                .ToArray(),
            ModelInfo = modelInfo,
            Mode = settings.DetectionMode,
            ScannedParagraphCount = scan.DocumentIndex.ParagraphNodes.Count,
            DetectionDuration = stopwatch.Elapsed,
            UsedDictionaryFallback = !modelInfo.IsLoaded,
            Diagnostics = diagnostics
        };
    }

    /// <summary>
    /// Safe to call more than once; only the first call disposes the provider.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        (_modelProvider as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Logs the failure and returns the exception without throwing it, so callers write throw
    /// CreateResourceException(...). Each path is suffixed with the exception type name, for
    /// example a path followed by (IOException).
    /// </summary>
    private static EntityRecognitionResourceException CreateResourceException(
        Exception exception,
        params string[] paths)
    {
        AppLogService.WriteWarning("实体名称识别资料加载失败。", exception);
        return new EntityRecognitionResourceException(
            new EntityRecognitionResourceValidationResult
            {
                RootDirectoryPath =
                    EntityRecognitionRuntimePathService.RootDirectoryPath,
                IsValid = false,
                FailedPaths = paths
                    .Select(path => path + " (" + exception.GetType().Name + ")")
                    .ToArray()
            });
    }

    /// <summary>
    /// Guards only DetectAsync; the static methods work on results and need no live instance.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(EntityDetectionService));
        }
    }

    /// <summary>
    /// Uses EffectiveEntities when the result has candidates, and Entities otherwise, which covers
    /// results that were built without post-processing. A skipped run has empty lists, so it adds
    /// no issues. Each entity must pass ShouldCreateIssue before an AuditIssue is appended to
    /// result.Issues.
    /// </summary>
    public static void AppendIssues(EntityDetectionResult detection, AuditRunResult result, EntityRuleSettings settings)
    {
        ArgumentNullException.ThrowIfNull(detection);
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(settings);
        var issueEntities = detection.CandidateEntities.Count > 0
            ? detection.EffectiveEntities
            : detection.Entities;
        foreach (var entity in issueEntities)
        {
            if (!IsIssueEligibleCategory(entity.Category) ||
                !ShouldCreateIssue(entity, settings))
            {
                continue;
            }

            // Role entities always become tips. Since ShouldCreateIssue already removes
            // manual-review entities, the other way to reach needsReview here is Medium
            // confidence, which only passes in Enhanced mode.
            var head = entity.Category == EntityCategory.PersonRole;
            var needsReview = head || entity.RequiresManualReview ||
                              entity.Confidence == EntityConfidence.Medium;
            var display = entity.DisplayText.Length > 0 ? entity.DisplayText : entity.OriginalText;
            var categoryName = GetCategoryName(entity.Category);
            if (entity.Category == EntityCategory.AdministrativeDivision)
            {
                categoryName = "行政区划";
            }
            else if (entity.Category == EntityCategory.Location)
            {
                categoryName = "地点";
            }
            else if (entity.Category == EntityCategory.Facility)
            {
                categoryName = "设施或场所";
            }
            // Roles, entities needing review, and confirmed identity entities each get their own
            // message wording.
            var message = head
                ? $"发现通用岗位名称“{display}”（岗位检查已启用）。"
                : needsReview
                    ? $"发现疑似{categoryName}“{display}”，建议人工核查。"
                    : $"发现可能暴露投标人身份的{categoryName}“{display}”。";

            // Severity is Tip when review is needed and Serious otherwise. For sensitive values
            // the source text shows only the masked display, not the paragraph, so the raw number
            // is not copied into the issue. The highlight uses the span in the original paragraph.
            result.Issues.Add(new AuditIssue
            {
                RuleId = entity.MatchedRuleId,
                IssueCode = entity.MatchedRuleId + "_DETECTED",
                Category = "暗标与身份信息",
                Severity = needsReview ? AuditIssueSeverity.Tip : AuditIssueSeverity.Serious,
                Location = BuildLocation(entity),
                Message = message,
                Expected = head ? "按需检查岗位名称" : "不包含可识别投标人身份的信息",
                Actual = display,
                SourceText = entity.IsSensitiveValue ? display : MakePreview(entity.ContextText),
                TargetType = entity.TargetType,
                AnchorText = entity.OriginalText,
                HighlightText = entity.OriginalText,
                HighlightStart = entity.CharacterStart,
                HighlightLength = entity.CharacterLength,
                Locator = entity.Locator,
                DetectionConfidence = entity.Confidence,
                DetectionSource = entity.DetectionSource
            });
        }
    }

    /// <summary>
    /// The checks run in order: category eligibility; whitelisting, which an explicit dictionary
    /// hit overrides; manual review; no confidence; Medium confidence outside Enhanced mode; and
    /// finally a locator or the Document target type. For example, a Medium short company name
    /// accepted by post-processing yields an issue only in Enhanced mode.
    /// </summary>
    internal static bool ShouldCreateIssue(
        DetectedEntity entity,
        EntityRuleSettings settings)
    {
        if (!IsIssueEligibleCategory(entity.Category))
        {
            return false;
        }
        if (entity.IsWhitelisted && !entity.IsExplicitBlacklistMatch)
        {
            return false;
        }
        if (entity.RequiresManualReview)
        {
            return false;
        }
        if (entity.Confidence == EntityConfidence.None)
        {
            return false;
        }
        if (entity.Confidence == EntityConfidence.Medium &&
            settings.DetectionMode != EntityDetectionMode.Enhanced)
        {
            return false;
        }
        return entity.Locator is not null ||
               entity.TargetType.Equals("Document", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Administrative divisions, locations and facilities are context, not bidder identity, so
    /// they never raise issues.
    /// </summary>
    private static bool IsIssueEligibleCategory(EntityCategory category)
        => category is not (EntityCategory.AdministrativeDivision or EntityCategory.Location or EntityCategory.Facility);

    /// <summary>
    /// primary.Entities and the additional entities are deduplicated through AddEntity. When
    /// primary had candidate or effective lists, the additional entities are appended to them
    /// without deduplication; when it did not, the merged set is used. Every other field is copied
    /// from primary unchanged.
    /// </summary>
    public static EntityDetectionResult Merge(EntityDetectionResult primary, IEnumerable<DetectedEntity> additional)
    {
        var secondary = additional.ToArray();
        var merged = new Dictionary<string, DetectedEntity>(StringComparer.OrdinalIgnoreCase);
        foreach (var entity in primary.Entities.Concat(secondary))
        {
            AddEntity(merged, entity);
        }

        return new EntityDetectionResult
        {
            Entities = merged.Values.ToArray(),
            CandidateEntities = primary.CandidateEntities.Count > 0
                ? primary.CandidateEntities.Concat(secondary).ToArray()
                : merged.Values.ToArray(),
            EffectiveEntities = primary.EffectiveEntities.Count > 0
                ? primary.EffectiveEntities.Concat(secondary).ToArray()
                : merged.Values.ToArray(),
            ManualReviewEntities = primary.ManualReviewEntities,
            FilteredEntities = primary.FilteredEntities,
            ModelInfo = primary.ModelInfo,
            Mode = primary.Mode,
            ScannedParagraphCount = primary.ScannedParagraphCount,
            DetectionDuration = primary.DetectionDuration,
            UsedDictionaryFallback = primary.UsedDictionaryFallback,
            Diagnostics = primary.Diagnostics
        };
    }

    /// <summary>
    /// Source-part prefixes are tested in order, case-insensitively. Anything that is not a header,
    /// footer, footnote or endnote counts as a table-cell or body paragraph depending on IsInTable.
    /// </summary>
    public static string GetTargetType(DocumentIndexNode node)
    {
        if (node.SourcePart.StartsWith("Header", StringComparison.OrdinalIgnoreCase)) return "HeaderParagraph";
        if (node.SourcePart.StartsWith("Footer", StringComparison.OrdinalIgnoreCase)) return "FooterParagraph";
        if (node.SourcePart.StartsWith("Footnotes", StringComparison.OrdinalIgnoreCase)) return "FootnoteParagraph";
        if (node.SourcePart.StartsWith("Endnotes", StringComparison.OrdinalIgnoreCase)) return "EndnoteParagraph";
        return node.IsInTable ? "TableCellParagraph" : "DocumentParagraph";
    }

    /// <summary>
    /// A 2–48 character run of ideographs, Latin letters, digits, brackets or middle dots, followed
    /// by a legal-entity suffix. The lookahead stops the run from crossing a conjunction that
    /// directly follows a 公司, 集团 or 院 ending, so AB工程公司和CD有限公司 gives two matches instead of one
    /// greedy span.
    /// </summary>
    private static readonly Regex CompanyRegex = new(
        @"(?:(?!(?<=公司|集团|院)[和与及])[\p{IsCJKUnifiedIdeographs}A-Za-z0-9（）()·]){2,48}(?:有限责任公司|股份有限公司|集团有限公司|有限公司|建设集团|建工集团|工程公司|设计院|研究院|监理公司)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Same shape with a shorter run and only group or institute suffixes. Such names also match
    /// CompanyRegex, but the two resolve to different rule ids, so AddEntity keeps both candidates.
    /// </summary>
    private static readonly Regex CompanyShortRegex = new(
        @"(?:(?!(?<=公司|集团|院)[和与及])[\p{IsCJKUnifiedIdeographs}A-Za-z0-9（）()·]){2,18}(?:建工集团|建设集团|设计院|研究院|监理公司)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Unlike the company patterns, this one has no conjunction guard.
    /// </summary>
    private static readonly Regex OrganizationRegex = new(
        @"[\p{IsCJKUnifiedIdeographs}A-Za-z0-9（）()·]{2,40}(?:建设部|交通运输部|委员会|管理局|管理中心|事业单位)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Only the 2–4 characters after the label and colon are captured; AddPersonNameMatches still
    /// applies the surname check.
    /// </summary>
    private static readonly Regex ExplicitNameFieldRegex = new(
        @"(?:人员姓名|姓名)[:：](?<name>[\p{IsCJKUnifiedIdeographs}·]{2,4})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The name may not follow another ideograph, and the parenthesized text, in either half- or
    /// full-width brackets, must be a dictionary role before the name is used.
    /// </summary>
    private static readonly Regex NameBeforeRoleRegex = new(
        @"(?<![\p{IsCJKUnifiedIdeographs}])(?<name>[\p{IsCJKUnifiedIdeographs}·]{2,4})[（(](?<role>[^）)]{2,12})[）)]",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures the name in phrasing that makes someone the responsible person; no role dictionary
    /// lookup is needed.
    /// </summary>
    private static readonly Regex ResponsibilityNameRegex = new(
        @"(?:以|由)(?<name>[\p{IsCJKUnifiedIdeographs}·]{2,4})(?:作为|担任|出任|任|为)(?:第一|主要|首要|总)?(?:责任人|负责人)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The captured role text only has to begin with a dictionary role, because the character class
    /// lets it run on into the following text.
    /// </summary>
    private static readonly Regex NameBeforeAssignedRoleRegex = new(
        @"(?<![\p{IsCJKUnifiedIdeographs}])(?<name>[\p{IsCJKUnifiedIdeographs}·]{2,4})(?:担任|出任|任)(?<role>[\p{IsCJKUnifiedIdeographs}]{2,12})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches an optional +86 prefix, then either an 11-digit mobile number starting 13–19 with
    /// optional single separators, or a landline of 0, a 2–3 digit area code and 7–8 digits. The
    /// lookarounds reject hits inside longer digit or letter runs.
    /// </summary>
    private static readonly Regex PhoneRegex = new(
        @"(?<![0-9A-Z])(?:\+?86[- ]?)?(?:1[3-9]\d(?:[- ]?\d){8}|0\d{2,3}[- ]?\d{7,8})(?![0-9A-Z])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// The boundaries keep a match from starting inside a word or dotted token, and from ending in
    /// the middle of a longer domain.
    /// </summary>
    private static readonly Regex EmailRegex = new(
        @"(?<![\w.])[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}(?!\w|\.[\w.])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex WebsiteRegex = new(
        @"(?<![\w])(?:https?://|www\.)[A-Z0-9\-._~:/?#\[\]@!$&'()*+,;=%]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Eighteen characters drawn from digits and letters other than I, O, S, V and Z, with no
    /// letter or digit on either side; IgnoreCase lets lowercase letters match as well.
    /// </summary>
    private static readonly Regex CreditCodeRegex = new(
        @"(?<![0-9A-Z])[0-9A-HJ-NPQRTUWXY]{18}(?![0-9A-Z])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Six digits, a year from 1800–2099, a valid month and day pattern, three digits and a check
    /// character of a digit or X; the checksum itself is not verified.
    /// </summary>
    private static readonly Regex IdentityCardRegex = new(
        @"(?<!\d)\d{6}(?:18|19|20)\d{2}(?:0[1-9]|1[0-2])(?:0[1-9]|[12]\d|3[01])\d{3}[0-9Xx](?!\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The lookbehind stops the 证号 alternative from firing inside the identity-number label 身份证号;
    /// the value after the optional colon is 4–40 letters, digits, hyphens or brackets.
    /// </summary>
    private static readonly Regex CertificateRegex = new(
        @"(?:注册编号|证书编号|(?<!身份)证号|专利号|资质证书编号|安全生产考核证编号|职称证书编号)[:：]?[A-Z0-9\-（）()]{4,40}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Takes 4–80 characters after the labelled colon, stopping at the first comma, full stop,
    /// semicolon or line break.
    /// </summary>
    private static readonly Regex AddressRegex = new(
        @"(?:地址|注册地址|企业地址|通信地址|所在地)[:：][^，。；;\r\n]{4,80}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A first-person company phrase, an honour or performance keyword within 30 characters, then
    /// up to 60 more characters; no part of the match crosses a full stop or semicolon.
    /// </summary>
    private static readonly Regex HighHonorRegex = new(
        @"(?:我公司|本公司|我单位|本单位|企业曾|公司曾)[^。；;]{0,30}(?:荣获|获得|获奖|荣誉|专利|软件著作权|企业业绩|类似项目业绩|中标项目|信用评价|企业排名)[^。；;]{0,60}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches project or quality targets that aim at an award or standard; these are reported at
    /// Low confidence.
    /// </summary>
    private static readonly Regex TargetHonorRegex = new(
        @"(?:本工程|本项目|质量目标)[^。；;]{0,20}(?:争创|达到)[^。；;]{0,30}(?:优质工程奖|鲁班奖|詹天佑奖|文明工地|优质工程标准)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex PerformanceRegex = new(
        @"(?:我公司|本公司|企业|公司)[^。；;]{0,20}(?:企业业绩|类似项目业绩|中标项目|合同金额|企业排名|行业评价|信用评价)[^。；;]{0,60}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Compared case-insensitively and normalized before use, so its entries match compact text
    /// whatever the spacing.
    /// </summary>
    private static readonly HashSet<string> DefaultWhiteList = new(StringComparer.OrdinalIgnoreCase)
    {
        "中华人民共和国", "国家", "住房和城乡建设部", "交通运输部", "Microsoft Word", "WPS Office",
        "施工方案", "质量保证", "安全管理", "材料采购", "三都县", "永发村", "钢筋", "混凝土"
    };

    /// <summary>
    /// Pairs the whitespace-free paragraph text with one mapping per UTF-16 unit of it, so any
    /// substring index also indexes the mapping list.
    /// </summary>
    private sealed class CompactText
    {
        private readonly IReadOnlyList<(int OriginalStart, int OriginalLength)> _mappings;

        public CompactText(string value, IReadOnlyList<(int OriginalStart, int OriginalLength)> mappings)
        {
            Value = value;
            _mappings = mappings;
        }

        public string Value { get; }

        /// <summary>
        /// Maps a compact span to the original range from the first unit's start to the last unit's
        /// end. For example, original "AB C" gives compact "ABC" with mappings (0,1),(1,1),(3,1),
        /// so span (1,2) maps to start 1, length 3, the text "B C". Out-of-range spans and negative
        /// mapped starts fail.
        /// </summary>
        public bool TryMap(int start, int length, out int originalStart, out int originalLength)
        {
            originalStart = -1;
            originalLength = 0;
            if (start < 0 || length <= 0 || start + length > _mappings.Count)
            {
                return false;
            }

            var first = _mappings[start];
            var last = _mappings[start + length - 1];
            if (first.OriginalStart < 0 || last.OriginalStart < 0)
            {
                return false;
            }

            originalStart = first.OriginalStart;
            originalLength = last.OriginalStart + last.OriginalLength - first.OriginalStart;
            return originalLength > 0;
        }
    }

    /// <summary>
    /// Carries the category with each Aho-Corasick pattern, so a hit knows which category to
    /// report.
    /// </summary>
    private readonly record struct DictionaryTerm(EntityCategory Category, string NormalizedTerm);
    /// <summary>
    /// Reports every regex match over its whole span; these hits are never explicit blacklist
    /// matches.
    /// </summary>
    private static void AddRegexMatches(
        IDictionary<string, DetectedEntity> entities,
        DocumentIndexNode node,
        CompactText compact,
        Regex regex,
        EntityCategory category,
        EntityConfidence confidence,
        string source,
        IReadOnlySet<string> userWhiteList,
        IReadOnlySet<string> defaultWhiteList,
        DocumentAuditIndex index,
        bool sensitive = false)
    {
        foreach (Match match in regex.Matches(compact.Value))
        {
            AddMatch(entities, node, compact, match.Index, match.Length, category, confidence, source,
                false, userWhiteList, defaultWhiteList, index, sensitive);
        }
    }

    /// <summary>
    /// Suffixes are tried longest first. For each occurrence the span grows left over adjacent
    /// ideographs, context words are trimmed, and the result must be 2–48 characters and longer
    /// than the suffix. For example, 工程位于丙丁镇 with suffix 镇 grows to the whole run, 位于 is trimmed,
    /// and 丙丁镇 is kept.
    /// </summary>
    private static void AddSuffixEntityMatches(
        IDictionary<string, DetectedEntity> entities,
        DocumentIndexNode node,
        CompactText compact,
        IEnumerable<string> suffixes,
        EntityCategory category,
        EntityConfidence confidence,
        string source,
        IReadOnlySet<string> userWhiteList,
        IReadOnlySet<string> defaultWhiteList,
        DocumentAuditIndex index)
    {
        // Empty suffixes are skipped, since IndexOf with an empty string would match at every
        // position.
        foreach (var suffix in suffixes.Where(value => value.Length > 0)
                     .OrderByDescending(value => value.Length))
        {
            var start = 0;
            while ((start = compact.Value.IndexOf(suffix, start, StringComparison.Ordinal)) >= 0)
            {
                var localStart = start;
                // IsCjk excludes full-width punctuation, so a comma or bracket stops the leftward
                // growth.
                while (localStart > 0 && IsCjk(compact.Value[localStart - 1]))
                {
                    localStart--;
                }

                var candidate = compact.Value.Substring(localStart, start + suffix.Length - localStart);
                var prefixLength = TrimContextPrefix(candidate);
                var matchLength = candidate.Length - prefixLength;
                if (matchLength > suffix.Length && matchLength >= 2 && matchLength <= 48)
                {
                    AddMatch(entities, node, compact, localStart + prefixLength, matchLength,
                        category, confidence, source, false, userWhiteList, defaultWhiteList,
                        index, false);
                }

                // The search continues after the suffix just found, so one occurrence is never
                // reported twice for the same suffix.
                start += Math.Max(1, suffix.Length);
            }
        }
    }

    /// <summary>
    /// Returns the end of the rightmost occurrence of any marker, so everything up to and including
    /// it is cut off; the result is 0 when no marker occurs.
    /// </summary>
    private static int TrimContextPrefix(string candidate)
    {
        var result = 0;
        foreach (var marker in new[] { "坐落于", "位于", "位在", "地址", "来自", "由", "在", "至", "到", "从" })
        {
            var index = candidate.LastIndexOf(marker, StringComparison.Ordinal);
            if (index >= 0)
            {
                result = Math.Max(result, index + marker.Length);
            }
        }

        return result;
    }

    /// <summary>
    /// Four passes all report PersonName under the same rule id. Because the AddEntity key includes
    /// the rule id, a name found on the same span by several passes stays a single candidate, and
    /// the first pass's source is kept.
    /// </summary>
    private static void AddPersonNameMatches(
        IDictionary<string, DetectedEntity> entities,
        DocumentIndexNode node,
        CompactText compact,
        IReadOnlySet<string> userWhiteList,
        IReadOnlySet<string> defaultWhiteList,
        DocumentAuditIndex index)
    {
        foreach (Match match in ExplicitNameFieldRegex.Matches(compact.Value))
        {
            var group = match.Groups["name"];
            if (IsPlausibleChineseName(group.Value))
            {
                AddMatch(entities, node, compact, group.Index, group.Length,
                    EntityCategory.PersonName, EntityConfidence.High, "ExplicitNameFieldRule",
                    false, userWhiteList, defaultWhiteList, index);
            }
        }

        // Colons after a role are skipped so that the name is read from the character after the
        // label.
        foreach (var role in PersonnelRoleDictionary.FindMatches(compact.Value))
        {
            var start = role.RoleStart;
            var end = start + role.RoleLength;
            while (end < compact.Value.Length &&
                   (compact.Value[end] == ':' || compact.Value[end] == '：'))
            {
                end++;
            }

            if (TryReadContextPersonName(compact.Value, end, out var contextName))
            {
                AddMatch(entities, node, compact, end, contextName.Length,
                    EntityCategory.PersonName, EntityConfidence.High, "PersonRoleContextRule",
                    false, userWhiteList, defaultWhiteList, index);
            }
        }

        foreach (Match match in NameBeforeRoleRegex.Matches(compact.Value))
        {
            var name = match.Groups["name"];
            if (PersonnelRoleDictionary.IsRole(match.Groups["role"].Value) &&
                IsPlausibleChineseName(name.Value))
            {
                AddMatch(entities, node, compact, name.Index, name.Length,
                    EntityCategory.PersonName, EntityConfidence.High, "PersonRoleContextRule",
                    false, userWhiteList, defaultWhiteList, index);
            }
        }

        foreach (Match match in ResponsibilityNameRegex.Matches(compact.Value))
        {
            var name = match.Groups["name"];
            if (IsPlausibleChineseName(name.Value))
            {
                AddMatch(entities, node, compact, name.Index, name.Length,
                    EntityCategory.PersonName, EntityConfidence.High, "PersonResponsibilityContextRule",
                    false, userWhiteList, defaultWhiteList, index);
            }
        }

        // A hit counts only when a dictionary role starts at offset 0 of the captured text.
        foreach (Match match in NameBeforeAssignedRoleRegex.Matches(compact.Value))
        {
            var name = match.Groups["name"];
            if (PersonnelRoleDictionary.FindMatches(match.Groups["role"].Value)
                    .Any(role => role.RoleStart == 0) &&
                IsPlausibleChineseName(name.Value))
            {
                AddMatch(entities, node, compact, name.Index, name.Length,
                    EntityCategory.PersonName, EntityConfidence.High, "PersonRoleContextRule",
                    false, userWhiteList, defaultWhiteList, index);
            }
        }
    }

    /// <summary>
    /// Hits are tagged with the source PersonRoleDictionary, which ToPostProcessCandidate reports
    /// as an explicit role check.
    /// </summary>
    private static void AddPersonRoleTips(
        IDictionary<string, DetectedEntity> entities,
        DocumentIndexNode node,
        CompactText compact,
        IReadOnlySet<string> userWhiteList,
        IReadOnlySet<string> defaultWhiteList,
        DocumentAuditIndex index)
    {
        foreach (var match in PersonnelRoleDictionary.FindMatches(compact.Value))
        {
            var start = match.RoleStart;
            var length = match.RoleLength;
            AddMatch(entities, node, compact, start, length,
                EntityCategory.PersonRole, EntityConfidence.High, "PersonRoleDictionary",
                false, userWhiteList, defaultWhiteList, index);
        }
    }

    /// <summary>
    /// Reads up to 12 ideographs from start and keeps at most the first 4. A stop word at offset 0
    /// rejects the read, a stop word at offset 2 or later shortens it, and one at offset 1 changes
    /// nothing. For example, with the run 某某负责施工, 负责 at offset 2 limits the name to 2 characters
    /// before the surname check.
    /// </summary>
    private static bool TryReadContextPersonName(string text, int start, out string name)
    {
        name = string.Empty;
        if (start < 0 || start >= text.Length)
        {
            return false;
        }

        var length = 0;
        while (start + length < text.Length && length < 12 && IsCjk(text[start + length]))
        {
            length++;
        }

        if (length < 2)
        {
            return false;
        }

        var candidate = text.Substring(start, length);
        var limit = Math.Min(4, candidate.Length);
        foreach (var stop in new[] { "负责", "须", "应", "需", "持有", "签字", "确认", "到场", "进行" })
        {
            var index = candidate.IndexOf(stop, StringComparison.Ordinal);
            if (index == 0)
            {
                return false;
            }

            if (index >= 2)
            {
                limit = Math.Min(limit, index);
            }
        }

        if (limit < 2)
        {
            return false;
        }

        var normalized = text.Substring(start, limit);
        if (!IsPlausibleChineseName(normalized))
        {
            return false;
        }

        name = normalized;
        return true;
    }

    /// <summary>
    /// Covers U+3400–U+9FFF, CJK Extension A and the basic unified block; a single UTF-16 unit
    /// cannot hold supplementary-plane ideographs, so those never count.
    /// </summary>
    private static bool IsCjk(char value) => value >= 0x3400 && value <= 0x9FFF;

    /// <summary>
    /// Accepts 2–4 UTF-16 units that are not a listed common phrase or a blocked term and whose
    /// first character is a listed surname.
    /// </summary>
    private static bool IsPlausibleChineseName(string value)
    {
        if (value.Length is < 2 or > 4)
        {
            return false;
        }
        if (new[] { "施工方案", "质量保证", "安全管理", "材料采购", "三都县", "永发村", "安全生产", "质量管理", "人员准备", "岗位人员", "管理人员" }.Contains(value, StringComparer.OrdinalIgnoreCase) ||
            PersonnelRoleDictionary.IsBlockedPersonTerm(value))
        {
            return false;
        }

        // A string of single-character surnames; only the first character of the value is looked
        // up, so compound surnames count through their first character alone.
        var knownChineseSurnames = "赵钱孙李周吴郑王冯陈褚卫蒋沈韩杨朱秦尤许何吕施张孔曹严华金魏陶姜戚谢邹喻柏水窦章云苏潘葛奚范彭郎鲁韦昌马苗凤花方俞任袁柳唐罗薛伍余米贝姚孟顾尹江钟徐邱骆高夏蔡田樊胡凌霍虞万支柯管卢莫经房裘缪干解应宗丁宣贲邓郁单杭洪包诸左石崔吉龚程嵇邢滑裴陆荣翁荀羊於惠甄曲家封芮储靳汲邴糜松井段富巫乌焦巴弓牧隗山谷车侯宓蓬全郗班仰秋仲伊宫宁仇栾暴甘厉戎祖武符刘景詹束龙叶幸司韶郜黎蓟薄印宿白怀蒲邰从鄂索咸籍赖卓蔺屠蒙池乔阴郁胥能苍双闻莘党翟谭贡劳逄姬申扶堵冉宰郦雍璩桑桂濮牛寿通边扈燕冀浦尚农温别庄晏柴瞿阎充慕连茹习艾鱼容向古易慎戈廖庾终暨居衡步都耿满弘匡国文寇广禄阙东欧殳沃利蔚越隆师巩厍聂晁勾敖融冷訾辛阚那简饶空曾毋沙乜养鞠须丰巢关蒯相查后荆红游竺权逯盖益桓公";
        return knownChineseSurnames.Contains(value[0]);
    }

    /// <summary>
    /// Name and role entities are gated by their own flags; any other category goes through
    /// IsCategoryEnabled.
    /// </summary>
    private static DetectedEntity? FilterPersonModelEntity(
        DetectedEntity entity,
        EntityRuleSettings settings)
    {
        if (entity.Category == EntityCategory.PersonRole)
        {
            return settings.CheckPersonRoles ? entity : null;
        }

        if (entity.Category == EntityCategory.PersonName)
        {
            return settings.CheckPersonNames ? entity : null;
        }

        if (!IsCategoryEnabled(entity.Category, settings))
        {
            return null;
        }

        return entity;
    }

    /// <summary>
    /// Categories with no candidate type map to Other, and any confidence other than Medium or High
    /// maps to Low. A role counts as an explicit role check only when it came from the role
    /// dictionary pass.
    /// </summary>
    private static EntityCandidate ToPostProcessCandidate(string id, DetectedEntity entity)
        => new()
        {
            Id = id,
            RawText = entity.OriginalText,
            Type = entity.Category switch
            {
                EntityCategory.Organization => EntityCandidateType.Organization,
                EntityCategory.CompanyFullName => EntityCandidateType.CompanyFullName,
                EntityCategory.CompanyShortName => EntityCandidateType.CompanyShortName,
                EntityCategory.PersonName => EntityCandidateType.PersonName,
                EntityCategory.PersonRole => EntityCandidateType.PersonRole,
                EntityCategory.AdministrativeDivision =>
                    EntityCandidateType.AdministrativeDivision,
                EntityCategory.Location => EntityCandidateType.Location,
                EntityCategory.Facility => EntityCandidateType.Facility,
                _ => EntityCandidateType.Other
            },
            Confidence = entity.Confidence switch
            {
                EntityConfidence.Medium => EntityCandidateConfidence.Medium,
                EntityConfidence.High => EntityCandidateConfidence.High,
                _ => EntityCandidateConfidence.Low
            },
            CharacterStart = entity.CharacterStart,
            CharacterLength = entity.CharacterLength,
            SourcePart = entity.SourcePart,
            NodeId = entity.NodeId,
            ContextText = entity.ContextText,
            DetectionSource = entity.DetectionSource,
            DictionaryMatched = entity.IsExplicitBlacklistMatch,
            IsExplicitRoleCheck = entity.Category == EntityCategory.PersonRole &&
                                  entity.DetectionSource == "PersonRoleDictionary"
        };

    /// <summary>
    /// Rebuilds the entity at the post-processor's corrected span and text. When the node can be
    /// found, the locator is recreated at that span; otherwise the old one is kept. Confidence
    /// comes from the final confidence, manual review from the decision, and sensitive values are
    /// masked again.
    /// </summary>
    private DetectedEntity ApplyPostProcessing(
        DetectedEntity entity,
        ProcessedEntityCandidate processed,
        DocumentAuditIndex? documentIndex)
    {
        var confidence = processed.FinalConfidence switch
        {
            EntityFinalConfidence.High => EntityConfidence.High,
            EntityFinalConfidence.Medium => EntityConfidence.Medium,
            _ => EntityConfidence.Low
        };
        var originalNode = documentIndex?.FindByNodeId(entity.NodeId);
        var locator = originalNode is null
            ? entity.Locator
            : documentIndex!.CreateLocator(
                originalNode,
                processed.CorrectedStart,
                processed.CorrectedLength,
                entity.MatchedRuleId,
                entity.MatchedRuleId + "_DETECTED",
                LocationConfidence.Exact);
        var displayText = entity.IsSensitiveValue
            ? MaskSensitive(processed.CorrectedText)
            : processed.CorrectedText;
        return new DetectedEntity
        {
            Category = entity.Category,
            OriginalText = processed.CorrectedText,
            NormalizedText = NormalizeForComparison(processed.CorrectedText),
            CharacterStart = processed.CorrectedStart,
            CharacterLength = processed.CorrectedLength,
            SourcePart = entity.SourcePart,
            NodeId = entity.NodeId,
            Locator = locator,
            Confidence = confidence,
            DetectionSource = entity.DetectionSource,
            MatchedRuleId = entity.MatchedRuleId,
            ContextText = entity.ContextText,
            IsWhitelisted = entity.IsWhitelisted,
            RequiresManualReview =
                processed.Decision == EntityDecision.ManualReview,
            IsExplicitBlacklistMatch = entity.IsExplicitBlacklistMatch,
            IsSensitiveValue = entity.IsSensitiveValue,
            DisplayText = displayText,
            TargetType = entity.TargetType
        };
    }

    /// <summary>
    /// Drops spans that cannot be mapped or that fall outside the paragraph. Otherwise it takes the
    /// original substring, whitelists non-dictionary hits whose normalized text is listed, flags
    /// any non-High confidence for manual review, and hands the entity to AddEntity with the whole
    /// paragraph as context.
    /// </summary>
    private static void AddMatch(
        IDictionary<string, DetectedEntity> entities,
        DocumentIndexNode node,
        CompactText compact,
        int compactStart,
        int compactLength,
        EntityCategory category,
        EntityConfidence confidence,
        string source,
        bool explicitBlacklist,
        IReadOnlySet<string> userWhiteList,
        IReadOnlySet<string> defaultWhiteList,
        DocumentAuditIndex index,
        bool sensitive = false)
    {
        if (!compact.TryMap(compactStart, compactLength, out var start, out var length))
        {
            return;
        }

        if (start < 0 || length <= 0 || start + length > node.OriginalText.Length)
        {
            return;
        }

        var text = node.OriginalText.Substring(start, length);
        var normalized = compact.Value.Substring(compactStart, compactLength);
        // The compact substring has no whitespace already; NormalizeComparable keeps the key in
        // the same form the whitelist sets were built with.
        var normalizedKey = NormalizeComparable(normalized);
        var whitelisted = !explicitBlacklist &&
            (userWhiteList.Contains(normalizedKey) || defaultWhiteList.Contains(normalizedKey));
        var ruleId = ResolveRuleId(category);
        AddEntity(entities, new DetectedEntity
        {
            Category = category,
            OriginalText = text,
            NormalizedText = normalized,
            CharacterStart = start,
            CharacterLength = length,
            SourcePart = node.SourcePart,
            NodeId = node.NodeId,
            Locator = index.CreateLocator(node, start, length, ruleId, ruleId + "_DETECTED",
                LocationConfidence.Exact),
            Confidence = confidence,
            DetectionSource = source,
            MatchedRuleId = ruleId,
            ContextText = node.OriginalText,
            IsWhitelisted = whitelisted,
            RequiresManualReview = confidence != EntityConfidence.High,
            IsExplicitBlacklistMatch = explicitBlacklist,
            IsSensitiveValue = sensitive,
            DisplayText = sensitive ? MaskSensitive(text) : text,
            TargetType = GetTargetType(node)
        });
    }

    /// <summary>
    /// Returns the same instance when neither whitelist contains the entity's normalized text;
    /// otherwise returns a copy with IsWhitelisted set.
    /// </summary>
    private static DetectedEntity ApplyWhiteList(
        DetectedEntity entity,
        IReadOnlySet<string> userWhiteList,
        IReadOnlySet<string> defaultWhiteList)
    {
        var normalized = NormalizeComparable(entity.NormalizedText);
        if (!userWhiteList.Contains(normalized) && !defaultWhiteList.Contains(normalized))
        {
            return entity;
        }

        return new DetectedEntity
        {
            Category = entity.Category,
            OriginalText = entity.OriginalText,
            NormalizedText = entity.NormalizedText,
            CharacterStart = entity.CharacterStart,
            CharacterLength = entity.CharacterLength,
            SourcePart = entity.SourcePart,
            NodeId = entity.NodeId,
            Locator = entity.Locator,
            Confidence = entity.Confidence,
            DetectionSource = entity.DetectionSource,
            MatchedRuleId = entity.MatchedRuleId,
            ContextText = entity.ContextText,
            IsWhitelisted = true,
            RequiresManualReview = entity.RequiresManualReview,
            TargetType = entity.TargetType
        };
    }

    /// <summary>
    /// Walks the normalized text rune by rune and skips whitespace, zero-width spaces and
    /// byte-order marks. A kept rune contributes one mapping per UTF-16 unit, so a surrogate pair
    /// adds two identical entries and compact indices stay aligned with the list.
    /// </summary>
    private CompactText BuildCompactText(NormalizedTextResult normalized)
    {
        var compact = new StringBuilder();
        var mappings = new List<(int OriginalStart, int OriginalLength)>();
        var normalizedIndex = 0;
        foreach (var rune in normalized.NormalizedText.EnumerateRunes())
        {
            var mapping = normalized.MapNormalizedRange(
                normalizedIndex,
                rune.Utf16SequenceLength);
            if (!Rune.IsWhiteSpace(rune) && rune.Value is not 0x200B and not 0xFEFF)
            {
                compact.Append(rune.ToString());
                for (var i = 0; i < rune.Utf16SequenceLength; i++)
                {
                    mappings.Add((mapping.OriginalStart, mapping.OriginalLength));
                }
            }
            // Advances for skipped runes too, so later runes still look up their own position in
            // the normalized text.
            normalizedIndex += rune.Utf16SequenceLength;
        }

        return new CompactText(compact.ToString(), mappings);
    }

    /// <summary>
    /// Same pipeline as the compact paragraph text, so dictionary terms and whitelist entries
    /// compare equal to compact substrings.
    /// </summary>
    private string NormalizeForComparison(string value)
        => NormalizeComparable(_normalizer.NormalizeWithMapping(value).NormalizedText);

    /// <summary>
    /// Strips the same characters BuildCompactText skips, working per UTF-16 unit rather than per
    /// rune.
    /// </summary>
    private static string NormalizeComparable(string value)
        => new(value.Where(character =>
                   !char.IsWhiteSpace(character) && character is not '\u200B' and not '\uFEFF')
               .ToArray());

    /// <summary>
    /// Categories not listed, such as divisions, locations, facilities and document metadata, are
    /// always enabled.
    /// </summary>
    private static bool IsCategoryEnabled(EntityCategory category, EntityRuleSettings settings) =>
        category switch
        {
            EntityCategory.Organization or EntityCategory.CompanyFullName or
            EntityCategory.CompanyShortName => settings.CheckCompanyNames,
            EntityCategory.PersonName => settings.CheckPersonNames,
            EntityCategory.PersonRole => settings.CheckPersonRoles,
            EntityCategory.PhoneNumber or EntityCategory.EmailAddress or
            EntityCategory.Website or EntityCategory.PostalAddress => settings.CheckContactInformation,
            EntityCategory.CreditCode or EntityCategory.IdentityCard or
            EntityCategory.CertificateNumber or EntityCategory.Patent => settings.CheckIdentityNumbers,
            EntityCategory.HonorAward or EntityCategory.EnterprisePerformance => settings.CheckHonorAndPerformance,
            _ => true
        };

    /// <summary>
    /// Certificate numbers and patents share one rule id; any unlisted category falls back to the
    /// suspected-entity id.
    /// </summary>
    internal static string ResolveRuleId(EntityCategory category) => category switch
    {
        EntityCategory.CompanyFullName => "IDENTITY_COMPANY_FULL_NAME",
        EntityCategory.CompanyShortName => "IDENTITY_COMPANY_SHORT_NAME",
        EntityCategory.Organization => "IDENTITY_ORGANIZATION_NAME",
        EntityCategory.PersonName => "IDENTITY_PERSON_NAME",
        EntityCategory.AdministrativeDivision => "IDENTITY_ENTITY_GPE",
        EntityCategory.Location => "IDENTITY_ENTITY_LOC",
        EntityCategory.Facility => "IDENTITY_ENTITY_FAC",
        EntityCategory.PersonRole => "IDENTITY_PERSON_ROLE",
        EntityCategory.PhoneNumber => "IDENTITY_PHONE_NUMBER",
        EntityCategory.EmailAddress => "IDENTITY_EMAIL_ADDRESS",
        EntityCategory.Website => "IDENTITY_WEBSITE",
        EntityCategory.PostalAddress => "IDENTITY_POSTAL_ADDRESS",
        EntityCategory.CreditCode => "IDENTITY_CREDIT_CODE",
        EntityCategory.IdentityCard => "IDENTITY_ID_CARD",
        EntityCategory.CertificateNumber or EntityCategory.Patent => "IDENTITY_CERTIFICATE_NUMBER",
        EntityCategory.HonorAward => "IDENTITY_HONOR_AWARD",
        EntityCategory.EnterprisePerformance => "IDENTITY_ENTERPRISE_PERFORMANCE",
        EntityCategory.DocumentAuthor => "IDENTITY_DOCUMENT_AUTHOR",
        EntityCategory.DocumentCompany => "IDENTITY_DOCUMENT_COMPANY",
        EntityCategory.LastSavedBy => "IDENTITY_LAST_SAVED_BY",
        EntityCategory.TemplatePath => "IDENTITY_TEMPLATE_PATH",
        EntityCategory.RevisionAuthor => "IDENTITY_REVISION_AUTHOR",
        EntityCategory.CommentAuthor => "IDENTITY_EXISTING_COMMENT",
        EntityCategory.LogoText => "IDENTITY_IMAGE_LOGO_KEYWORD",
        EntityCategory.CustomSensitiveTerm => "IDENTITY_CUSTOM_SENSITIVE_TERM",
        _ => "IDENTITY_SUSPECTED_ENTITY"
    };

    private static string GetCategoryName(EntityCategory category) => category switch
    {
        EntityCategory.CompanyFullName => "企业全称",
        EntityCategory.CompanyShortName => "企业简称",
        EntityCategory.Organization => "机构名称",
        EntityCategory.PersonName => "人员姓名",
        EntityCategory.PersonRole => "人员角色",
        EntityCategory.PhoneNumber => "联系电话",
        EntityCategory.EmailAddress => "邮箱",
        EntityCategory.Website => "网址",
        EntityCategory.PostalAddress => "地址",
        EntityCategory.CreditCode => "统一社会信用代码",
        EntityCategory.IdentityCard => "身份证号码",
        EntityCategory.CertificateNumber => "证书编号",
        EntityCategory.Patent => "专利信息",
        EntityCategory.HonorAward => "荣誉或奖项",
        EntityCategory.EnterprisePerformance => "企业业绩",
        EntityCategory.DocumentAuthor => "文档作者",
        EntityCategory.DocumentCompany => "文档公司",
        EntityCategory.LastSavedBy => "最后保存者",
        EntityCategory.TemplatePath => "模板路径",
        EntityCategory.RevisionAuthor => "修订作者",
        EntityCategory.CommentAuthor => "批注作者",
        EntityCategory.LogoText => "企业标识文字",
        EntityCategory.CustomSensitiveTerm => "自定义敏感词",
        _ => "身份实体"
    };

    /// <summary>
    /// Document-level entities use their source part, or a fixed label when it is empty. Table hits
    /// give 1-based table, row and column numbers; for example TableIndex 0, RowIndex 2, CellIndex
    /// 1 reads as table 1, row 3, column 2. Body hits give a 1-based paragraph number, or the
    /// source part when the index is negative.
    /// </summary>
    private static string BuildLocation(DetectedEntity entity)
    {
        if (entity.TargetType == "Document")
        {
            return entity.SourcePart.Length == 0 ? "文档" : entity.SourcePart;
        }

        var locator = entity.Locator;
        if (locator is null)
        {
            return entity.SourcePart;
        }

        if (locator.TableIndex >= 0)
        {
            return $"表格{locator.TableIndex + 1}第{locator.RowIndex + 1}行第{locator.CellIndex + 1}列";
        }

        if (locator.SourcePart.StartsWith("Header", StringComparison.OrdinalIgnoreCase)) return "页眉";
        if (locator.SourcePart.StartsWith("Footer", StringComparison.OrdinalIgnoreCase)) return "页脚";
        if (locator.SourcePart.StartsWith("Footnotes", StringComparison.OrdinalIgnoreCase)) return "脚注";
        if (locator.SourcePart.StartsWith("Endnotes", StringComparison.OrdinalIgnoreCase)) return "尾注";
        return locator.BodyParagraphIndex < 0 ? entity.SourcePart : $"正文第{locator.BodyParagraphIndex + 1}段";
    }

    /// <summary>
    /// Whitespace is removed first. Five or fewer characters become ***; longer values keep the
    /// first 3 and last 2 characters with min(12, length−5) stars between them. An 18-character
    /// value becomes 3 + 12 + 2 = 17 characters, and ABCDEF becomes ABC*EF.
    /// </summary>
    private static string MaskSensitive(string value)
    {
        var normalized = NormalizeComparable(value);
        if (normalized.Length <= 5)
        {
            return "***";
        }

        return normalized[..3] + new string('*', Math.Min(12, normalized.Length - 5)) + normalized[^2..];
    }

    /// <summary>
    /// Line breaks become spaces and the text is trimmed; anything past the maximum is cut and ends
    /// with an ellipsis.
    /// </summary>
    private static string MakePreview(string value, int maximum = 120)
    {
        var normalized = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return normalized.Length <= maximum ? normalized : normalized[..maximum] + "…";
    }

    /// <summary>
    /// The key joins rule id, source part, node id, span and normalized text, so only identical
    /// hits of one rule compete. A newcomer replaces the kept entity when it adds the
    /// explicit-blacklist flag, has a higher confidence by enum value, or is a context-rule hit on
    /// the same key as a dictionary hit.
    /// </summary>
    private static void AddEntity(IDictionary<string, DetectedEntity> entities, DetectedEntity entity)
    {
        var key = string.Join('|', entity.MatchedRuleId, entity.SourcePart, entity.NodeId,
            entity.CharacterStart, entity.CharacterLength, entity.NormalizedText);
        var replaceContext = entities.TryGetValue(key, out var existing) &&
                             existing.DetectionSource == "UserSensitiveDictionary" &&
                             entity.DetectionSource.EndsWith("ContextRule", StringComparison.Ordinal);
        if (!entities.TryGetValue(key, out existing) ||
            (entity.IsExplicitBlacklistMatch && !existing.IsExplicitBlacklistMatch) ||
            entity.Confidence > existing.Confidence ||
            replaceContext)
        {
            entities[key] = entity;
        }
    }
}
