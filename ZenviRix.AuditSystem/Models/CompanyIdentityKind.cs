/*
 * Three company identity kinds; CompanyFullName is zero and the default.
 */
namespace ZenviRix.AuditSystem.Models;

/// <summary>公司识别资料种类。</summary>
public enum CompanyIdentityKind
{
    CompanyFullName, UnifiedSocialCreditCode, RegisteredAddress
}
