/*
 * Turns detected company identity entities into audit issues under the IDENTITY_COMPANY rule,
 * appends them to the given run result and returns how many were added; entities with blank text
 * are skipped and not counted.
 */
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public static class CompanyIdentityAuditService
{
    public static int AppendIssues(
        IEnumerable<CompanyIdentityEntity> entities,
        AuditRunResult result)
    {
        ArgumentNullException.ThrowIfNull(entities);
        ArgumentNullException.ThrowIfNull(result);
        int appended = 0;
        foreach (CompanyIdentityEntity entity in entities)
        {
            if (string.IsNullOrWhiteSpace(entity.Text))
            {
                continue;
            }
            result.Issues.Add(EntityV2IdentityIssueSupport.CreateIssue(
                "IDENTITY_COMPANY",
                entity.Text,
                GetEntityName(entity.CompanyType),
                entity.SourceType,
                entity.Location,
                entity.Confidence));
            appended++;
        }
        return appended;
    }

    /// <summary>
    /// Gives the Chinese entity label passed to the issue; any kind not listed falls back to the
    /// generic company-identity label.
    /// </summary>
    private static string GetEntityName(CompanyIdentityKind kind)
    {
        return kind switch
        {
            CompanyIdentityKind.CompanyFullName => "企业全称",
            CompanyIdentityKind.UnifiedSocialCreditCode => "统一社会信用代码",
            CompanyIdentityKind.RegisteredAddress => "注册地址",
            _ => "企业身份信息"
        };
    }
}
