/*
 * Converts detector candidates into identity issues on an audit result, skipping each candidate
 * already queued for manual review or already linked to a person-role entity. Candidates are
 * matched by a key built from name text plus source part, node id, start and length.
 */
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public static class PersonIdentityAuditService
{
    /// <summary>
    /// Returns the number of issues added by this call. A candidate whose key appears in either
    /// exclusion set produces no issue.
    /// </summary>
    public static int AppendIssues(
        IEnumerable<PersonCandidate> candidates,
        IEnumerable<ManualReviewPersonCandidate> manualReviewEntities,
        IEnumerable<PersonRoleEntity> personRoleEntities,
        AuditRunResult result)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(manualReviewEntities);
        ArgumentNullException.ThrowIfNull(personRoleEntities);
        ArgumentNullException.ThrowIfNull(result);

        var reviewKeys = manualReviewEntities
            .Select(item => BuildKey(item.Candidate.Text, item.Candidate.Location))
            .ToHashSet(StringComparer.Ordinal);
        var roleKeys = personRoleEntities
            .Select(item => BuildKey(item.PersonName, item.PersonLocation))
            .ToHashSet(StringComparer.Ordinal);
        var count = 0;

        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate.Text) ||
                reviewKeys.Contains(BuildKey(candidate.Text, candidate.Location)) ||
                roleKeys.Contains(BuildKey(candidate.Text, candidate.Location)))
            {
                continue;
            }

            result.Issues.Add(EntityV2IdentityIssueSupport.CreateIssue(
                "IDENTITY_PERSON_NAME",
                candidate.Text,
                "人员姓名",
                candidate.SourceType,
                candidate.Location,
                candidate.Confidence));
            count++;
        }

        return count;
    }

    /// <summary>
    /// All five fields must match, so the same name at a different offset or node produces a
    /// different key.
    /// </summary>
    private static string BuildKey(string text, DocumentLocator location)
    {
        return string.Join(
            "|",
            text,
            location.SourcePart,
            location.NodeId,
            location.CharacterStart,
            location.CharacterLength);
    }
}
