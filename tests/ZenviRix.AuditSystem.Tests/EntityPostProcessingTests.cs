/*
 * Runs EntityPostProcessor with a policy built from runtime rule lists, the same way the detection
 * service builds it. A full company name ending in the suffix 有限公司 must be the only accepted
 * candidate, with high final confidence. A location, a listed common engineering noun and a listed
 * generic organization term must each be rejected with a non-empty reason.
 */
using ZenviRix.AuditSystem.Services;
using ZenviRix.EntityRecognition.Core;

namespace ZenviRix.AuditSystem.Tests;

public class EntityPostProcessingTests
{
    // The policy is made the way EntityDetectionService makes it: from the runtime rule library.
    private static readonly EntityRecognitionPolicy Policy = new EntityRecognitionRuntimeRules
    {
        OrganizationSuffixes = ["有限公司", "集团"],
        GenericOrganizationTerms = ["建设单位"],
        CommonEngineeringNouns = ["质检报告"]
    }.CreatePostProcessingPolicy();

    /// <summary>
    /// Every candidate gets medium confidence and a span covering its whole text, so the outcomes
    /// differ only by text and type.
    /// </summary>
    private static EntityCandidate Candidate(string id, string text, EntityCandidateType type) => new()
    {
        Id = id,
        RawText = text,
        Type = type,
        Confidence = EntityCandidateConfidence.Medium,
        CharacterStart = 0,
        CharacterLength = text.Length
    };

    [Fact]
    public void GenericTermsAreRejectedAndAProperCompanyNameIsKept()
    {
        var result = new EntityPostProcessor().Process(
        [
            Candidate("company", "安徽恒远建设工程有限公司", EntityCandidateType.CompanyFullName),
            Candidate("area", "监控分区", EntityCandidateType.Location),
            Candidate("noun", "质检报告", EntityCandidateType.Other),
            Candidate("generic", "建设单位", EntityCandidateType.Organization)
        ], Policy);

        // Accepted holds the single kept candidate, while Processed holds every candidate,
        // including the rejected ones.
        var company = Assert.Single(result.Accepted);
        Assert.Equal("company", company.CandidateId);
        Assert.Equal(EntityDecision.Accepted, company.Decision);
        Assert.Equal(EntityFinalConfidence.High, company.FinalConfidence);
        Assert.All(result.Processed.Where(item => item.CandidateId != "company"), item =>
        {
            Assert.Equal(EntityDecision.Rejected, item.Decision);
            Assert.False(string.IsNullOrEmpty(item.Diagnostic.RejectReason));
        });
    }
}
