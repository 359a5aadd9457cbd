/*
 * Turns detected contact entities into audit issues under the IDENTITY_CONTACT rule, appends them
 * to the run result and returns the count added; entities with blank text are skipped and not
 * counted.
 */
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public static class ContactIdentityAuditService
{
    public static int AppendIssues(
        IEnumerable<ContactEntity> entities,
        AuditRunResult result)
    {
        ArgumentNullException.ThrowIfNull(entities);
        ArgumentNullException.ThrowIfNull(result);
        int appended = 0;
        foreach (ContactEntity entity in entities)
        {
            if (string.IsNullOrWhiteSpace(entity.Text))
            {
                continue;
            }
            result.Issues.Add(EntityV2IdentityIssueSupport.CreateIssue(
                "IDENTITY_CONTACT",
                entity.Text,
                GetEntityName(entity.ContactType),
                entity.SourceType,
                entity.Location,
                entity.Confidence));
            appended++;
        }
        return appended;
    }

    /// <summary>
    /// Gives the Chinese label for each contact kind, passed to the issue as its entity name; kinds
    /// not listed fall back to the generic contact label.
    /// </summary>
    private static string GetEntityName(ContactEntityKind kind)
    {
        return kind switch
        {
            ContactEntityKind.MobilePhone => "手机号码",
            ContactEntityKind.Email => "电子邮箱",
            ContactEntityKind.Website => "网址",
            ContactEntityKind.WeChat => "微信联系方式",
            ContactEntityKind.QQ => "QQ联系方式",
            _ => "联系方式"
        };
    }
}
