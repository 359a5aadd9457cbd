/*
 * Five contact-method kinds; MobilePhone is zero and the default value.
 */
namespace ZenviRix.AuditSystem.Models;

/// <summary>联系方式细分种类，用于联系人与联系方式规则。</summary>
public enum ContactEntityKind
{
    MobilePhone, Email, Website, WeChat, QQ
}
