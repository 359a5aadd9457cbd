/*
 * Records one company-identity hit found in document text: its wording, kind, location and source
 * type, with a fixed entity-type tag and confidence defaulting to High.
 */
using System.Text.Json.Serialization;

namespace ZenviRix.AuditSystem.Models;

/// <summary>
/// 统一识别层面向单位身份的实体。
/// </summary>
public sealed class CompanyIdentityEntity
{
    public string EntityType { get; init; } = "IDENTITY_COMPANY";
    public string Text { get; init; } = string.Empty;
    public CompanyIdentityKind CompanyType { get; init; }
    public DocumentLocator Location { get; init; } = new();
    public EntityConfidence Confidence { get; init; } = EntityConfidence.High;
    public EntityTextSourceType SourceType { get; init; }
}
