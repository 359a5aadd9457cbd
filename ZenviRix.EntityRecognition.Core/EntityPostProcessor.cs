/*
 * Turns raw entity candidates into decisions. Each candidate has its boundary corrected and is
 * then checked against the administrative-division list, the generic filter and the naming
 * classifier. A fixed chain of rules then assigns Accepted, ManualReview or Rejected, a final
 * confidence and a diagnostic record. The processed list feeds overlap resolution, which keeps the
 * non-rejected spans that no larger kept span in the same source part and node contains.
 */
namespace ZenviRix.EntityRecognition.Core;

public sealed class EntityPostProcessor
{
    private readonly EntityBoundaryResolver _boundaryResolver = new();
    private readonly AdministrativeDivisionValidator _administrativeValidator = new();
    private readonly GenericEntityFilter _genericFilter = new();
    private readonly EntityNamingClassifier _namingClassifier = new();

    public EntityPostProcessResult Process(IEnumerable<EntityCandidate> candidates, EntityRecognitionPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(policy);

        // ToList runs each candidate once; Diagnostics holds each processed item's Diagnostic in
        // the same order, and Accepted is built from the same list.
        var processed = candidates.Select(candidate => ProcessCandidate(candidate, policy)).ToList();
        return new EntityPostProcessResult
        {
            Accepted = ResolveOverlaps(processed),
            Processed = processed,
            Diagnostics = processed.Select(item => item.Diagnostic).ToArray()
        };
    }

    private ProcessedEntityCandidate ProcessCandidate(EntityCandidate candidate, EntityRecognitionPolicy policy)
    {
        var boundary = _boundaryResolver.Resolve(candidate, policy);
        var text = EntityRecognitionPolicy.Normalize(boundary.Text);
        var start = boundary.Start;
        var length = boundary.Length;
        var administrativeMatched = _administrativeValidator.IsKnown(text, policy);
        var generic = _genericFilter.Evaluate(text, candidate.Type, policy, candidate.IsExplicitRoleCheck);
        var namingType = _namingClassifier.Classify(text, candidate.Type, policy, _administrativeValidator);
        // A PersonName caught by the job-title rule gets a second chance, unless its whole text is
        // itself a generic person term. A surname-led name is cut out of it, the name's offset is
        // added to the start, and the generic flags are cleared so the rejection branch is
        // skipped.
        if (candidate.Type == EntityCandidateType.PersonName && generic.JobTitleMatched
            && !policy.GenericPersonTerms.Contains(text)
            && _namingClassifier.TryExtractPersonName(text, out var personName, out var personOffset))
        {
            text = personName;
            start += personOffset;
            length = personName.Length;
            generic = new GenericMatch(false, false, false, string.Empty);
            namingType = EntityNamingType.ProperName;
        }

        EntityDecision decision;
        EntityFinalConfidence finalConfidence;
        var rejectReason = string.Empty;
        // The branches are tried in order, so a generic hit rejects even a dictionary match. The
        // naming type is replaced by the reason: JobTitle, else CommonEngineeringNoun, else
        // GenericFunctionalArea, which also covers EmptyBoundary and GenericOrganization.
        if (generic.GenericMatched || generic.JobTitleMatched || generic.CommonNounMatched)
        {
            decision = EntityDecision.Rejected;
            finalConfidence = EntityFinalConfidence.Rejected;
            rejectReason = generic.Reason;
            namingType = generic.JobTitleMatched
                ? EntityNamingType.JobTitle
                : generic.CommonNounMatched ? EntityNamingType.CommonEngineeringNoun : EntityNamingType.GenericFunctionalArea;
        }
        else if (candidate.Type == EntityCandidateType.Other || candidate.IsExplicitRoleCheck)
        {
            finalConfidence = candidate.Confidence switch
            {
                EntityCandidateConfidence.High => EntityFinalConfidence.High,
                EntityCandidateConfidence.Medium => EntityFinalConfidence.Medium,
                _ => EntityFinalConfidence.Low
            };
            decision = finalConfidence == EntityFinalConfidence.High ? EntityDecision.Accepted : EntityDecision.ManualReview;
        }
        else if (candidate.DictionaryMatched)
        {
            decision = EntityDecision.Accepted;
            finalConfidence = EntityFinalConfidence.High;
        }
        else if (candidate.Type == EntityCandidateType.AdministrativeDivision
            && !administrativeMatched
            && !policy.ProperLocationTerms.Contains(text))
        {
            decision = EntityDecision.Rejected;
            finalConfidence = EntityFinalConfidence.Rejected;
            rejectReason = "UnknownAdministrativeDivision";
        }
        else if (namingType is EntityNamingType.ProperName or EntityNamingType.AdministrativeDivision)
        {
            finalConfidence = administrativeMatched || policy.ProperLocationTerms.Contains(text)
                || candidate.Type is EntityCandidateType.Organization or EntityCandidateType.CompanyFullName or EntityCandidateType.PersonName
                ? EntityFinalConfidence.High
                : EntityFinalConfidence.Medium;
            decision = finalConfidence == EntityFinalConfidence.High ? EntityDecision.Accepted : EntityDecision.ManualReview;
        }
        else
        {
            finalConfidence = EntityFinalConfidence.Low;
            decision = EntityDecision.ManualReview;
        }

        var diagnostic = new EntityCandidateDiagnostic
        {
            RawText = candidate.RawText,
            RawEntityType = candidate.Type,
            RawConfidence = candidate.Confidence,
            OriginalStart = candidate.CharacterStart,
            OriginalLength = candidate.CharacterLength,
            CorrectedText = text,
            CorrectedStart = start,
            CorrectedLength = length,
            NamingType = namingType,
            DictionaryMatched = candidate.DictionaryMatched,
            AdministrativeMatched = administrativeMatched,
            GenericMatched = generic.GenericMatched,
            JobTitleMatched = generic.JobTitleMatched,
            CommonNounMatched = generic.CommonNounMatched,
            FinalConfidence = finalConfidence,
            Decision = decision,
            RejectReason = rejectReason
        };
        return new ProcessedEntityCandidate
        {
            CandidateId = candidate.Id,
            Type = candidate.Type,
            SourcePart = candidate.SourcePart,
            NodeId = candidate.NodeId,
            CorrectedText = text,
            CorrectedStart = start,
            CorrectedLength = length,
            FinalConfidence = finalConfidence,
            Decision = decision,
            Diagnostic = diagnostic
        };
    }

    /// <summary>
    /// Rejected and zero-length items are dropped. Each source-part and node group is then taken
    /// longest first, then by higher confidence, then by earlier start. An item is skipped only
    /// when a span already kept fully contains it: with [2,8) kept, [3,6) and an identical [2,8)
    /// are skipped, while the partial overlap [6,10) is kept.
    /// </summary>
    private static IReadOnlyList<ProcessedEntityCandidate> ResolveOverlaps(IEnumerable<ProcessedEntityCandidate> items)
    {
        var accepted = new List<ProcessedEntityCandidate>();
        foreach (var group in items
            .Where(item => item.Decision != EntityDecision.Rejected && item.CorrectedLength > 0)
            .GroupBy(item => $"{item.SourcePart}|{item.NodeId}", StringComparer.Ordinal))
        {
            foreach (var item in group
                .OrderByDescending(item => item.CorrectedLength)
                .ThenByDescending(item => item.FinalConfidence)
                .ThenBy(item => item.CorrectedStart))
            {
                var itemEnd = item.CorrectedStart + item.CorrectedLength;
                if (accepted.Any(existing => existing.SourcePart == item.SourcePart
                    && existing.NodeId == item.NodeId
                    && existing.CorrectedStart <= item.CorrectedStart
                    && existing.CorrectedStart + existing.CorrectedLength >= itemEnd))
                {
                    continue;
                }

                accepted.Add(item);
            }
        }

        // The result is sorted again by part, node and start, so the output follows text position
        // rather than the order in which items were accepted.
        return accepted
            .OrderBy(item => item.SourcePart, StringComparer.Ordinal)
            .ThenBy(item => item.NodeId, StringComparer.Ordinal)
            .ThenBy(item => item.CorrectedStart)
            .ToArray();
    }
}
