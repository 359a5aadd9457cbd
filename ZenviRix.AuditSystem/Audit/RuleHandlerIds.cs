/*
 * Handler identifiers that RuleExecutionRegistry keys on and compares ordinally. Thirteen of these
 * fifteen are in its registered set.
 */
namespace ZenviRix.AuditSystem.Audit;

public static class RuleHandlerIds
{
    public const string PageLayout = "PAGE_LAYOUT";
    public const string BodyFormat = "BODY_FORMAT";
    public const string HeadingFormat = "HEADING_FORMAT";
    public const string TableFormat = "TABLE_FORMAT";
    public const string FormattingProhibition = "FORMATTING_PROHIBITION";
    public const string Image = "IMAGE";
    public const string BasicRequirement = "BASIC_REQUIREMENT";
    public const string OtherRequirement = "OTHER_REQUIREMENT";
    /// <summary>
    /// Not in RuleExecutionRegistry's registered set, as is also true of CommentsRevisions, so
    /// Execute or MergeIsolated with either throws InvalidOperationException and Complete writes no
    /// records for them.
    /// </summary>
    public const string StructuralMetadata = "STRUCTURAL_METADATA";
    public const string HeaderFooter = "HEADER_FOOTER";
    public const string PageNumber = "PAGE_NUMBER";
    public const string CommentsRevisions = "COMMENTS_REVISIONS";
    public const string LayoutAnalysis = "LAYOUT_ANALYSIS";
    public const string ProfileContext = "PROFILE_CONTEXT";
    public const string IdentityEntity = "IDENTITY_ENTITY";
}
