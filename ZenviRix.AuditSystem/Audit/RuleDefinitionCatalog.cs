/*
 * Builds a fixed catalog of audit rule definitions once, during static initialization, and derives
 * from it an id lookup and a list of settings-to-control UI bindings. The field initializers run
 * in textual order: the definition list first, then the dictionary and the bindings, both of which
 * read it. AssignIdentity normalizes detected issues against the catalog. It keeps a valid rule id
 * or infers one through ResolveRuleId from keywords in the issue text, its category, or a sole
 * candidate. It then derives an issue code and copies both values onto the locator. GetEnabled and
 * GetByHandler filter the same list by rule set or handler id.
 */
using System.Text;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Services;
namespace ZenviRix.AuditSystem.Audit;
/// <summary>Unique authoritative rule IDs, metadata, identities, and UI lifecycle bindings.</summary>
public static class RuleDefinitionCatalog
{
    /// <summary>
    /// This field must stay above ByIdValue and UiBindingsValue. Static initializers run top to
    /// bottom and both of those read this field, so moving it lower would hand them null during
    /// type initialization.
    /// </summary>
    private static readonly IReadOnlyList<RuleDefinition> DefinitionsValue = BuildDefinitions();
    public static IReadOnlyList<RuleDefinition> All => DefinitionsValue;
    /// <summary>
    /// ToDictionary throws on a duplicate key, so every RuleId added in BuildDefinitions must be
    /// unique. Otherwise the type initializer fails and no member of this class can be used. Keys
    /// are compared case-sensitively, so "body_bold" does not find BODY_BOLD.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, RuleDefinition> ByIdValue = DefinitionsValue.ToDictionary(item => item.RuleId, StringComparer.Ordinal);
    public static IReadOnlyDictionary<string, RuleDefinition> ById => ByIdValue;
    /// <summary>
    /// This is built from DefinitionsValue, so it relies on the list above already being assigned.
    /// </summary>
    private static readonly IReadOnlyList<RuleUiBinding> UiBindingsValue = BuildUiBindings();
    public static IReadOnlyList<RuleUiBinding> UiBindings => UiBindingsValue;
    /// <summary>
    /// Returns a new array in catalog order on every call. Every definition built here sets
    /// IsImplemented to true, so in practice the rule's own IsEnabled predicate decides.
    /// </summary>
    public static IReadOnlyList<RuleDefinition> GetEnabled(AuditRuleSet rules)
        => DefinitionsValue.Where(item => item.IsImplemented && item.IsEnabled(rules)).ToArray();
    /// <summary>
    /// The handler id is matched exactly and case-sensitively. An unknown handler id gives an empty
    /// array.
    /// </summary>
    public static IReadOnlyList<RuleDefinition> GetByHandler(string handlerId) => DefinitionsValue.Where(item => string.Equals(item.AuditHandlerId, handlerId, StringComparison.Ordinal)).ToArray();
    /// <summary>
    /// Issues are changed in place, one at a time. Each call to AssignIdentity copies
    /// allowedRuleIds into its own set.
    /// </summary>
    public static void AssignIdentities(IEnumerable<AuditIssue> issues, AuditRuleSet? rules = null, IReadOnlyCollection<string>? allowedRuleIds = null)
    { foreach (AuditIssue i in issues) AssignIdentity(i, rules, allowedRuleIds); }
    public static void AssignIdentity(AuditIssue issue, AuditRuleSet? rules = null, IReadOnlyCollection<string>? allowedRuleIds = null)
    {
        ArgumentNullException.ThrowIfNull(issue);
        // A null collection means no restriction. An empty collection allows nothing: every id
        // then fails the membership test, ResolveRuleId finds no permitted candidate, and the
        // issue ends up with LEGACY_UNKNOWN.
        HashSet<string>? allowed = allowedRuleIds == null ? null : new HashSet<string>(allowedRuleIds, StringComparer.Ordinal);
        // The id is re-resolved when it is blank, starts with "legacy." in any letter case, is
        // unknown to the catalog, or lies outside the allowed set. A known, allowed id is kept as
        // given, even if the issue's wording points to another rule.
        if (string.IsNullOrWhiteSpace(issue.RuleId) || issue.RuleId.StartsWith("legacy.", StringComparison.OrdinalIgnoreCase) || !ByIdValue.ContainsKey(issue.RuleId) || (allowed != null && !allowed.Contains(issue.RuleId)))
            issue.RuleId = ResolveRuleId(issue, rules, allowedRuleIds);
        // None of the definitions built here has the id LEGACY_UNKNOWN. An unresolved issue
        // therefore falls into the first branch and keeps its detector-supplied Category. A
        // resolved issue has its Category overwritten with the catalog's category for that rule.
        if (!ByIdValue.TryGetValue(issue.RuleId, out RuleDefinition? definition)) issue.RuleId = "LEGACY_UNKNOWN"; else issue.Category = definition.Category;
        // A blank code, or one of exactly 16 hex digits, is replaced by RuleId plus a reason
        // suffix. For example, "0123456789ABCDEF" on PAGE_GUTTER becomes PAGE_GUTTER_VIOLATION
        // unless the message carries one of the reason keywords.
        if (string.IsNullOrWhiteSpace(issue.IssueCode) || (issue.IssueCode.Length == 16 && issue.IssueCode.All(Uri.IsHexDigit))) issue.IssueCode = BuildIssueCode(issue);
        else if (!issue.IssueCode.StartsWith(issue.RuleId, StringComparison.Ordinal)) issue.IssueCode = issue.RuleId + "_" + NormalizeCodeToken(issue.IssueCode);
        // The locator is synced last, so it carries the final id and code, including the
        // LEGACY_UNKNOWN fallback.
        if (issue.Locator != null) { issue.Locator.RuleId = issue.RuleId; issue.Locator.IssueCode = issue.IssueCode; }
    }
    /// <summary>
    /// Resolution tries three things in order: keyword matching over the issue's text fields; then
    /// the first catalog candidate in the mapped category; then the only remaining candidate. If
    /// all three fail, the result is LEGACY_UNKNOWN.
    /// </summary>
    public static string ResolveRuleId(AuditIssue issue, AuditRuleSet? rules = null, IReadOnlyCollection<string>? allowedRuleIds = null)
    {
        HashSet<string>? allowed = allowedRuleIds == null ? null : new HashSet<string>(allowedRuleIds, StringComparer.Ordinal);
        // string.Join writes null fields as empty text. Fields are separated by spaces and no
        // keyword contains a space, so a match can never straddle two fields. Category is part of
        // this text, so a category such as "页码" can itself trigger a keyword match.
        string text = string.Join(' ', issue.Category, issue.Location, issue.Message, issue.Expected, issue.Actual, issue.TargetType);
        // A keyword match is accepted only if it is allowed. Unlike the fallback candidates below,
        // it is not checked against the rule set or IsSystemRule.
        string? textual = ResolveByText(issue, text); if (textual != null && (allowed == null || allowed.Contains(textual))) return textual;
        // This is a deferred query, re-evaluated by each of the calls below. It holds implemented,
        // non-system, allowed rules, and only enabled ones when a rule set is given.
        IEnumerable<RuleDefinition> candidates = DefinitionsValue.Where(item => item.IsImplemented && !item.IsSystemRule && (allowed == null || allowed.Contains(item.RuleId)) && (rules == null || item.IsEnabled(rules)));
        string mappedCategory = MapExistingCategory(issue.Category);
        // Matching uses catalog order. For example, with no rule set, an issue in category "页面格式"
        // with no matching keyword maps to "页面设置" and resolves to PAGE_PAPER_SIZE, the first
        // definition in that category.
        RuleDefinition? categoryMatch = candidates.FirstOrDefault(item => string.Equals(item.Category, mappedCategory, StringComparison.Ordinal));
        if (categoryMatch != null) return categoryMatch.RuleId;
        // Take(2) checks for exactly one candidate without counting them all. An allowed set
        // holding a single enabled, non-system id therefore resolves to that id whatever the issue
        // says.
        return candidates.Take(2).Count() == 1 ? candidates.First().RuleId : "LEGACY_UNKNOWN";
    }
    /// <summary>
    /// The checks form a cascade in which the first hit wins, so statement order is priority.
    /// Longer or more specific phrases are tested before the shorter phrases they contain. Null is
    /// returned only when no keyword matched and the issue is not a heading.
    /// </summary>
    private static string? ResolveByText(AuditIssue issue, string text)
    {
        // H is true if any listed phrase occurs anywhere in the combined text, ignoring case, so
        // "a4" also matches the paper-size check.
        bool H(params string[] values) => values.Any(value => text.Contains(value, StringComparison.OrdinalIgnoreCase));
        if (H("上边距")) return "PAGE_TOP_MARGIN";
        if (H("下边距")) return "PAGE_BOTTOM_MARGIN";
        if (H("左边距")) return "PAGE_LEFT_MARGIN";
        if (H("右边距")) return "PAGE_RIGHT_MARGIN";
        if (H("页眉距", "页眉距离")) return "PAGE_HEADER_DISTANCE";
        if (H("页脚距", "页脚距离")) return "PAGE_FOOTER_DISTANCE";
        if (H("装订线")) return "PAGE_GUTTER";
        if (H("纸张", "A4", "A3", "B5", "16开")) return "PAGE_PAPER_SIZE";
        // The specific page-number phrases must come before the bare keyword tested below. That
        // keyword occurs inside all of them and would otherwise capture them as
        // PAGE_NUMBER_EXISTENCE.
        if (H("页码起始")) return "PAGE_NUMBER_START";
        if (H("封面页码", "首页不同")) return "PAGE_NUMBER_COVER_HIDDEN";
        if (H("页码字号")) return "PAGE_NUMBER_FONT_SIZE";
        if (H("页码字体")) return "PAGE_NUMBER_FONT";
        if (H("页码对齐")) return "PAGE_NUMBER_ALIGNMENT";
        if (H("页码位置")) return "PAGE_NUMBER_POSITION";
        if (H("页码格式")) return "PAGE_NUMBER_FORMAT";
        if (H("要求无页码", "不允许存在页码")) return "PAGE_NUMBER_PROHIBITED";
        // Because this check comes before the header and footer checks, text that mentions both a
        // page number and a header resolves here.
        if (H("页码", "PAGE页码域")) return "PAGE_NUMBER_EXISTENCE";
        if (H("要求无页眉", "存在页眉")) return "BASIC_HEADER_PROHIBITED";
        if (H("要求无页脚", "存在页脚")) return "BASIC_FOOTER_PROHIBITED";
        if (H("空白页")) return "DOCUMENT_BLANK_PAGE";
        if (H("篇幅", "最大页数", "页数上限", "计入页数")) return "DOCUMENT_PAGE_COUNT";
        if (H("封面不计", "扣除封面")) return "DOCUMENT_COVER_EXCLUSION";
        if (H("目录不计", "扣除目录")) return "DOCUMENT_TOC_EXCLUSION";
        if (H("空行", "空段落")) return "OTHER_BLANK_LINE";
        if (H("空格", "制表符", "不间断空格", "全角空格")) return "OTHER_SINGLE_SPACE";
        // When an image is mentioned but no sub-keyword matches, control falls through to the
        // table, heading and body checks.
        if (H("图片"))
        {
            if (H("不允许图片", "不包含图片", "图片数量")) return "IMAGE_ALLOWED";
            if (H("彩色", "黑白", "灰度", "颜色模式")) return "IMAGE_COLOR_MODE";
            if (H("超出", "越界", "页面范围")) return "IMAGE_OVERFLOW";
        }
        // Contains is called directly on these values, so Category, Location and TargetType must
        // be non-null here, unlike in the joined text.
        string category = issue.Category, location = issue.Location, target = issue.TargetType;
        // A target type such as "TableCell" marks the issue as a table issue even when the
        // category and location say nothing about tables.
        bool table = category.Contains("表格", StringComparison.OrdinalIgnoreCase) || location.Contains("表格", StringComparison.OrdinalIgnoreCase) || target.Contains("Table", StringComparison.OrdinalIgnoreCase);
        int headingLevel = ResolveHeadingLevel(issue, text);
        bool heading = headingLevel > 0 || category.Contains("标题", StringComparison.OrdinalIgnoreCase);
        // Table checks run before heading checks, so a table issue that also carries a heading
        // level is mapped to a table rule. If no table keyword matches, control falls through to
        // the heading and body checks.
        if (table)
        {
            if (H("表格整体对齐")) return "TABLE_ALIGNMENT";
            if (H("垂直对齐")) return "TABLE_VERTICAL_ALIGNMENT";
            // The generic alignment phrase comes after the table-wide and vertical alignment
            // checks, so those more specific cases are not swallowed by it.
            if (H("表格文字段落对齐", "水平对齐", "对齐方式")) return "TABLE_HORIZONTAL_ALIGNMENT";
            if (H("首行缩进")) return "TABLE_FIRST_LINE_INDENT";
            if (H("段前")) return "TABLE_PARAGRAPH_BEFORE";
            if (H("段后")) return "TABLE_PARAGRAPH_AFTER";
            if (H("行距")) return "TABLE_LINE_SPACING";
            // Colored-text must be tested before font color. Font color must be tested before font
            // size and font name, because the font-color phrase contains the font-name keyword.
            if (H("彩色文字")) return "TABLE_COLOR";
            if (H("字体颜色")) return "TABLE_FONT_COLOR";
            if (H("字号")) return "TABLE_FONT_SIZE";
            if (H("字体")) return "TABLE_FONT_NAME";
            // The prohibition phrases contain the plain bold keyword, so they must be tested
            // first.
            if (H("不允许加粗", "禁止加粗")) return "TABLE_BOLD_PROHIBITED";
            if (H("加粗")) return "TABLE_BOLD";
            if (H("斜体")) return "TABLE_ITALIC";
            if (H("下划线")) return "TABLE_UNDERLINE";
            if (H("边框")) return "TABLE_BORDER";
            // This id is written with dots, matching the definition registered with
            // TableProhibition.
            if (H("底纹")) return "TABLE.SHADING.DISALLOWED";
            if (H("阴影", "文字效果")) return "TABLE_TEXT_EFFECTS";
        }
        // Every path through this block returns. A heading issue never reaches the body rules and
        // never produces null.
        if (heading)
        {
            // A heading found only through its category has level 0 and is treated as level 1.
            // Levels from ResolveHeadingLevel are already between 1 and 6.
            int level = Math.Clamp(headingLevel == 0 ? 1 : headingLevel, 1, 6);
            if (H("段前")) return RuleIds.HeadingParagraphBefore(level); if (H("段后")) return RuleIds.HeadingParagraphAfter(level);
            if (H("首行缩进")) return RuleIds.HeadingFirstLineIndent(level); if (H("左缩进")) return RuleIds.HeadingLeftIndent(level);
            if (H("右缩进")) return RuleIds.HeadingRightIndent(level); if (H("行距")) return RuleIds.HeadingLineSpacing(level);
            if (H("对齐")) return RuleIds.HeadingAlignment(level); if (H("字体颜色")) return RuleIds.HeadingFontColor(level);
            if (H("字号")) return RuleIds.HeadingFontSize(level); if (H("字体")) return RuleIds.HeadingFontName(level);
            if (H("不允许加粗", "禁止加粗")) return RuleIds.HeadingBoldProhibited(level); if (H("加粗")) return RuleIds.HeadingBold(level);
            if (H("斜体")) return RuleIds.HeadingItalic(level); if (H("下划线")) return RuleIds.HeadingUnderline(level);
            if (H("边框")) return RuleIds.HeadingBorder(level); if (H("底纹")) return RuleIds.HeadingShading(level);
            if (H("阴影", "文字效果")) return RuleIds.HeadingTextEffects(level);
            // With no formatting keyword, the issue is attributed to that level's recognition
            // rule.
            return RuleIds.HeadingRecognition(level);
        }
        // Body rules are the last resort. With no keyword at all, null makes ResolveRuleId fall
        // back to category matching.
        if (H("段前")) return "BODY_PARAGRAPH_BEFORE";
        if (H("段后")) return "BODY_PARAGRAPH_AFTER";
        if (H("首行缩进")) return "BODY_FIRST_LINE_INDENT";
        if (H("行距")) return "BODY_LINE_SPACING";
        if (H("对齐")) return "BODY_ALIGNMENT";
        if (H("字体颜色")) return "BODY_FONT_COLOR";
        if (H("字号")) return "BODY_FONT_SIZE";
        if (H("字体")) return "BODY_FONT_NAME";
        if (H("不允许加粗", "禁止加粗")) return "BODY_BOLD_PROHIBITED";
        if (H("加粗")) return "BODY_BOLD";
        if (H("斜体")) return "BODY_ITALIC";
        if (H("下划线")) return "BODY_UNDERLINE";
        if (H("边框")) return "BODY_BORDER";
        if (H("底纹")) return "BODY_SHADING";
        if (H("阴影", "文字效果")) return "BODY_TEXT_EFFECTS";
        return null;
    }
    /// <summary>
    /// A locator level between 1 and 6 takes precedence over the text. The level keywords are then
    /// tested from one to six, so text naming both first- and second-level headings gives 1. A
    /// result of 0 means no level was found.
    /// </summary>
    private static int ResolveHeadingLevel(AuditIssue issue, string text)
    {
        if (issue.Locator?.HeadingLevel is >= 1 and <= 6) return issue.Locator.HeadingLevel;
        if (text.Contains("一级", StringComparison.Ordinal)) return 1; if (text.Contains("二级", StringComparison.Ordinal)) return 2;
        if (text.Contains("三级", StringComparison.Ordinal)) return 3; if (text.Contains("四级", StringComparison.Ordinal)) return 4;
        if (text.Contains("五级", StringComparison.Ordinal)) return 5; if (text.Contains("六级", StringComparison.Ordinal)) return 6;
        return 0;
    }
    /// <summary>
    /// The reason is taken from the message and actual value. The first keyword in the order mixed,
    /// unreadable, missing, overflow wins; otherwise the reason is VIOLATION. For example,
    /// PAGE_GUTTER with an overflow message gives PAGE_GUTTER_OVERFLOW.
    /// </summary>
    private static string BuildIssueCode(AuditIssue issue)
    {
        string reason = "VIOLATION"; string text = issue.Message + " " + issue.Actual;
        if (text.Contains("混合", StringComparison.OrdinalIgnoreCase)) reason = "MIXED";
        else if (text.Contains("无法读取", StringComparison.OrdinalIgnoreCase)) reason = "UNREADABLE";
        else if (text.Contains("未发现", StringComparison.OrdinalIgnoreCase)) reason = "MISSING";
        else if (text.Contains("超出", StringComparison.OrdinalIgnoreCase)) reason = "OVERFLOW";
        return issue.RuleId + "_" + reason;
    }
    /// <summary>
    /// The value is upper-cased and only ASCII letters, digits and underscores are kept. "a-1 b"
    /// becomes "A1B". Input made only of other characters, such as Chinese text, leaves nothing,
    /// and VIOLATION is used instead.
    /// </summary>
    private static string NormalizeCodeToken(string value)
    {
        StringBuilder builder = new(); string upper = value.ToUpperInvariant();
        foreach (char c in upper) if (c is (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_') builder.Append(c);
        return builder.Length == 0 ? "VIOLATION" : builder.ToString();
    }
    /// <summary>
    /// Older category labels are mapped to the category names used in this catalog; unmapped labels
    /// pass through unchanged. Both "页眉页脚" and "页码" map to "页眉页脚和页码".
    /// </summary>
    private static string MapExistingCategory(string category) => category switch
    { "页面格式" => "页面设置", "页眉页脚" or "页码" => "页眉页脚和页码", "文档属性" or "封面暗标" => "暗标与身份信息", "隐藏结构" or "目录" => "文档结构", "篇幅检查" or "空白页" => "篇幅和页面数量", "文档信息" => "其他要求", _ => category };

    /// <summary>
    /// Insertion order matters to callers. It sets the order of GetEnabled results, which candidate
    /// wins category matching in ResolveRuleId, and which rule first claims a shared settings path
    /// in BuildUiBindings.
    /// </summary>
    private static IReadOnlyList<RuleDefinition> BuildDefinitions()
    {
        List<RuleDefinition> items = [];
        // The helpers receive this local function as an Action delegate. Its parameter order must
        // therefore match the positional arguments those helpers pass.
        void Add(string id, string name, string category, string path, Type settingsType, string handler,
            Func<AuditRuleSet, bool> enabled, bool precise = false, AuditIssueSeverity severity = AuditIssueSeverity.Format,
            string[]? targets = null, string[]? related = null, bool system = false)
        {
            // IMAGE_ALLOWED is forced to document-level reporting even when it is registered as
            // precise. As a result it gets Document and Section targets and no comment export.
            bool preciseCapable = precise && id != "IMAGE_ALLOWED";
            items.Add(new RuleDefinition
            {
                RuleId = id, ChineseName = name, Description = "检查" + name + "是否符合当前规则方案。",
                Category = category, SettingsPropertyPath = path, SettingsType = settingsType,
                ValueType = path.EndsWith("ProjectName", StringComparison.Ordinal) ? typeof(string) : typeof(bool),
                DefaultEnabled = false, DefaultSeverity = severity, AuditHandlerId = handler,
                SupportedTargetTypes = targets ?? (preciseCapable ? new[] { "Paragraph", "TableCell", "HeaderParagraph", "FooterParagraph" } : new[] { "Document", "Section" }),
                SupportsPreciseLocation = preciseCapable, SupportsCommentExport = preciseCapable, IsImplemented = true,
                ProducesIssues = id != "BASIC_PROJECT_CONTEXT" && id != "DOCUMENT_COVER_EXCLUSION" && id != "DOCUMENT_TOC_EXCLUSION" && !id.EndsWith("_RECOGNITION", StringComparison.Ordinal),
                IsExperimental = false, VersionIntroduced = "0.13.0",
                RelatedSettingsPropertyPaths = related ?? Array.Empty<string>(), IsSystemRule = system, IsEnabled = enabled
            });
        }

        // This is a system rule whose predicate is always false. It exists to carry the
        // project-name setting; its related path is its own path, so the UI pass over related
        // paths skips it once the text box is bound.
        Add("BASIC_PROJECT_CONTEXT", "项目名称上下文", "基本要求", "Basic.ProjectName", typeof(BasicRuleSettings),
            "PROFILE_CONTEXT", _ => false, false, AuditIssueSeverity.Format, null, new[] { "Basic.ProjectName" }, true);
        Add("BASIC_HEADER_PROHIBITED", "禁止页眉", "页眉页脚和页码", "Basic.DisallowHeader", typeof(BasicRuleSettings), "HEADER_FOOTER", r => r.Basic.DisallowHeader, true, AuditIssueSeverity.Serious);
        Add("BASIC_FOOTER_PROHIBITED", "禁止页脚", "页眉页脚和页码", "Basic.DisallowFooter", typeof(BasicRuleSettings), "HEADER_FOOTER", r => r.Basic.DisallowFooter, true, AuditIssueSeverity.Serious);
        Add("PAGE_NUMBER_PROHIBITED", "禁止页码", "页眉页脚和页码", "Basic.DisallowPageNumber", typeof(BasicRuleSettings), "HEADER_FOOTER", r => r.Basic.DisallowPageNumber, true, AuditIssueSeverity.Serious);
        Add("OTHER_BLANK_LINE", "空行", "基本要求", "Basic.CheckContinuousBlankLines", typeof(BasicRuleSettings), "BASIC_REQUIREMENT", r => r.Basic.CheckContinuousBlankLines, true);
        Add("OTHER_SINGLE_SPACE", "空格", "基本要求", "Basic.CheckContinuousSpaces", typeof(BasicRuleSettings), "BASIC_REQUIREMENT", r => r.Basic.CheckContinuousSpaces, true);
        Add("DOCUMENT_BLANK_PAGE", "空白页", "篇幅和页面数量", "Basic.CheckBlankPages", typeof(BasicRuleSettings), "LAYOUT_ANALYSIS", r => r.Basic.CheckBlankPages, false, AuditIssueSeverity.Serious);
        Add("DOCUMENT_PAGE_COUNT", "文档篇幅", "篇幅和页面数量", "Basic.CheckPageCount", typeof(BasicRuleSettings), "LAYOUT_ANALYSIS", r => r.Basic.CheckPageCount, false, AuditIssueSeverity.Serious, related: new[] { "Basic.MaximumPageCount" });
        // The exclusion counts only when page counting is on, so disabling CheckPageCount disables
        // the cover and table-of-contents exclusions as well.
        Add("DOCUMENT_COVER_EXCLUSION", "封面页数扣除", "篇幅和页面数量", "Basic.ExcludeCoverPages", typeof(BasicRuleSettings), "LAYOUT_ANALYSIS", r => r.Basic.CheckPageCount && r.Basic.ExcludeCoverPages, false, AuditIssueSeverity.Format, related: new[] { "Basic.CoverPageCount" });
        Add("DOCUMENT_TOC_EXCLUSION", "目录页数扣除", "篇幅和页面数量", "Basic.ExcludeTocPages", typeof(BasicRuleSettings), "LAYOUT_ANALYSIS", r => r.Basic.CheckPageCount && r.Basic.ExcludeTocPages, false, AuditIssueSeverity.Format, related: new[] { "Basic.TocPageCount" });

        // These four rules share one toggle path. BuildUiBindings gives them a single checkbox
        // bound four times, and each rule keeps its own related value setting.
        Add("PAGE_NUMBER_EXISTENCE", "页码存在性", "页眉页脚和页码", "Basic.CheckPageNumberFormat", typeof(BasicRuleSettings), "PAGE_NUMBER", r => r.Basic.CheckPageNumberFormat, related: new[] { "Basic.RequirePageNumber" });
        Add("PAGE_NUMBER_POSITION", "页码位置", "页眉页脚和页码", "Basic.CheckPageNumberFormat", typeof(BasicRuleSettings), "PAGE_NUMBER", r => r.Basic.CheckPageNumberFormat, related: new[] { "Basic.PageNumberArea" });
        Add("PAGE_NUMBER_ALIGNMENT", "页码对齐", "页眉页脚和页码", "Basic.CheckPageNumberFormat", typeof(BasicRuleSettings), "PAGE_NUMBER", r => r.Basic.CheckPageNumberFormat, related: new[] { "Basic.PageNumberAlignment" });
        Add("PAGE_NUMBER_FORMAT", "页码格式", "页眉页脚和页码", "Basic.CheckPageNumberFormat", typeof(BasicRuleSettings), "PAGE_NUMBER", r => r.Basic.CheckPageNumberFormat, related: new[] { "Basic.PageNumberFormat" });
        // No precise flag is passed, so this rule reports at Document and Section level.
        Add("PAGE_NUMBER_COVER_HIDDEN", "封面隐藏页码", "页眉页脚和页码", "Basic.ExcludeCoverPageNumber", typeof(BasicRuleSettings), "PAGE_NUMBER", r => r.Basic.CheckPageNumberFormat && r.Basic.ExcludeCoverPageNumber);
        Add("PAGE_NUMBER_FONT", "页码字体", "页眉页脚和页码", "Basic.CheckPageNumberFont", typeof(BasicRuleSettings), "PAGE_NUMBER", r => r.Basic.CheckPageNumberFormat && r.Basic.CheckPageNumberFont, true, related: new[] { "Basic.PageNumberFontName" });
        Add("PAGE_NUMBER_FONT_SIZE", "页码字号", "页眉页脚和页码", "Basic.CheckPageNumberFont", typeof(BasicRuleSettings), "PAGE_NUMBER", r => r.Basic.CheckPageNumberFormat && r.Basic.CheckPageNumberFont, true, related: new[] { "Basic.PageNumberFontSize" });
        Add("PAGE_NUMBER_START", "页码起始值", "页眉页脚和页码", "Basic.CheckPageNumberStart", typeof(BasicRuleSettings), "PAGE_NUMBER", r => r.Basic.CheckPageNumberFormat && r.Basic.CheckPageNumberStart, related: new[] { "Basic.PageNumberStart" });
        Add("PAGE_PAPER_SIZE", "纸张类型", "页面设置", "Page.CheckPaperSize", typeof(PageRuleSettings), "PAGE_LAYOUT", r => r.Page.CheckPaperSize, related: new[] { "Page.PaperSize" });
        Add("PAGE_TOP_MARGIN", "上边距", "页面设置", "Page.CheckTopMargin", typeof(PageRuleSettings), "PAGE_LAYOUT", r => r.Page.CheckTopMargin, related: new[] { "Page.TopMarginCm" });
        Add("PAGE_BOTTOM_MARGIN", "下边距", "页面设置", "Page.CheckBottomMargin", typeof(PageRuleSettings), "PAGE_LAYOUT", r => r.Page.CheckBottomMargin, related: new[] { "Page.BottomMarginCm" });
        Add("PAGE_LEFT_MARGIN", "左边距", "页面设置", "Page.CheckLeftMargin", typeof(PageRuleSettings), "PAGE_LAYOUT", r => r.Page.CheckLeftMargin, related: new[] { "Page.LeftMarginCm" });
        Add("PAGE_RIGHT_MARGIN", "右边距", "页面设置", "Page.CheckRightMargin", typeof(PageRuleSettings), "PAGE_LAYOUT", r => r.Page.CheckRightMargin, related: new[] { "Page.RightMarginCm" });
        Add("PAGE_HEADER_DISTANCE", "页眉距边界", "页面设置", "Page.CheckHeaderDistance", typeof(PageRuleSettings), "PAGE_LAYOUT", r => r.Page.CheckHeaderDistance, related: new[] { "Page.HeaderDistanceCm" });
        Add("PAGE_FOOTER_DISTANCE", "页脚距边界", "页面设置", "Page.CheckFooterDistance", typeof(PageRuleSettings), "PAGE_LAYOUT", r => r.Page.CheckFooterDistance, related: new[] { "Page.FooterDistanceCm" });
        Add("PAGE_GUTTER", "装订线", "页面设置", "Page.CheckGutter", typeof(PageRuleSettings), "PAGE_LAYOUT", r => r.Page.CheckGutter, related: new[] { "Page.GutterCm" });

        // The order of these calls fixes the order of the catalog: formatting rules, then image
        // and other rules, then entity rules, then entity location rules.
        AddFormattingDefinitions(items, Add);
        AddImageAndOtherDefinitions(Add);
        AddEntityDefinitions(Add);
        AddEntityLocationDefinitions(Add);
        return items;
    }

    /// <summary>
    /// Arguments to the delegate are positional, so every optional parameter of Add is supplied
    /// explicitly here.
    /// </summary>
    private static void AddEntityDefinitions(Action<string, string, string, string, Type, string, Func<AuditRuleSet, bool>, bool, AuditIssueSeverity, string[]?, string[]?, bool> add)
    {
        // Every rule added through this helper is a system rule in the identity category. It is
        // enabled only when the master entity-detection switch and its own switch are both on. As
        // system rules they are excluded from ResolveRuleId's fallback candidates and from the
        // first UI binding pass.
        void Entity(string id, string name, string property, Func<EntityRuleSettings, bool> enabled, bool precise = true, AuditIssueSeverity severity = AuditIssueSeverity.Serious)
            => add(id, name, "暗标与身份信息", "Entity." + property, typeof(EntityRuleSettings), "IDENTITY_ENTITY", rules => rules.Entity.EnableEntityDetection && enabled(rules.Entity), precise, severity, null, null, true);
        // This rule's path is the master switch itself, so turning on entity detection is enough
        // to enable it.
        Entity("IDENTITY_CUSTOM_SENSITIVE_TERM", "自定义身份敏感词", "EnableEntityDetection", _ => true);
        Entity("IDENTITY_COMPANY_FULL_NAME", "企业全称", "CheckCompanyNames", s => s.CheckCompanyNames);
        Entity("IDENTITY_COMPANY_SHORT_NAME", "企业简称", "CheckCompanyNames", s => s.CheckCompanyNames);
        Entity("IDENTITY_ORGANIZATION_NAME", "机构名称", "CheckCompanyNames", s => s.CheckCompanyNames);
        // && binds tighter than ||, so the image OCR identity option on its own enables this rule
        // even when entity detection is off.
        add("IDENTITY_PERSON_NAME", "人员姓名", "暗标与身份信息", "Entity.CheckPersonNames", typeof(EntityRuleSettings), "IDENTITY_ENTITY", r => r.Entity.EnableEntityDetection && r.Entity.CheckPersonNames || r.Entity.EnableV2ImageOcrIdentityIssue, true, AuditIssueSeverity.Serious, null, null, true);
        Entity("IDENTITY_PERSON_ROLE", "岗位名称", "CheckPersonRoles", s => s.CheckPersonRoles, true, AuditIssueSeverity.Tip);
        // Enablement is delegated to RuleEnablementService with the rule id and the combined flag.
        // Either the specific switch or the image OCR switch feeds it.
        add("IDENTITY_ROLE", "人员岗位身份关联", "暗标身份信息", "Entity.EnableV2RoleIdentityIssue", typeof(EntityRuleSettings), "IDENTITY_ENTITY", rules => RuleEnablementService.IsEnabled("IDENTITY_ROLE", rules.Entity.EnableV2RoleIdentityIssue || rules.Entity.EnableV2ImageOcrIdentityIssue), true, AuditIssueSeverity.Serious, null, null, true);
        add("IDENTITY_CONTACT", "联系方式身份信息", "暗标身份信息", "Entity.EnableV2ContactIdentityIssue", typeof(EntityRuleSettings), "IDENTITY_ENTITY", rules => RuleEnablementService.IsEnabled("IDENTITY_CONTACT", rules.Entity.EnableV2ContactIdentityIssue || rules.Entity.EnableV2ImageOcrIdentityIssue), true, AuditIssueSeverity.Serious, null, null, true);
        add("IDENTITY_COMPANY", "企业身份信息", "暗标身份信息", "Entity.EnableV2CompanyIdentityIssue", typeof(EntityRuleSettings), "IDENTITY_ENTITY", rules => RuleEnablementService.IsEnabled("IDENTITY_COMPANY", rules.Entity.EnableV2CompanyIdentityIssue || rules.Entity.EnableV2ImageOcrIdentityIssue), true, AuditIssueSeverity.Serious, null, null, true);
        Entity("IDENTITY_PHONE_NUMBER", "联系电话", "CheckContactInformation", s => s.CheckContactInformation);
        Entity("IDENTITY_EMAIL_ADDRESS", "邮箱", "CheckContactInformation", s => s.CheckContactInformation);
        Entity("IDENTITY_WEBSITE", "网址", "CheckContactInformation", s => s.CheckContactInformation);
        Entity("IDENTITY_POSTAL_ADDRESS", "企业地址", "CheckContactInformation", s => s.CheckContactInformation);
        Entity("IDENTITY_CREDIT_CODE", "统一社会信用代码", "CheckIdentityNumbers", s => s.CheckIdentityNumbers);
        Entity("IDENTITY_ID_CARD", "身份证号码", "CheckIdentityNumbers", s => s.CheckIdentityNumbers);
        Entity("IDENTITY_CERTIFICATE_NUMBER", "证书及专利编号", "CheckIdentityNumbers", s => s.CheckIdentityNumbers);
        Entity("IDENTITY_HONOR_AWARD", "荣誉奖项", "CheckHonorAndPerformance", s => s.CheckHonorAndPerformance);
        Entity("IDENTITY_ENTERPRISE_PERFORMANCE", "企业业绩", "CheckHonorAndPerformance", s => s.CheckHonorAndPerformance);
    }
    /// <summary>
    /// These location-type entity rules depend only on the master detection switch, which is also
    /// their settings path.
    /// </summary>
    private static void AddEntityLocationDefinitions(Action<string, string, string, string, Type, string, Func<AuditRuleSet, bool>, bool, AuditIssueSeverity, string[]?, string[]?, bool> add)
    {
        void Entity(string id, string name) => add(id, name, "暗标与身份信息", "Entity.EnableEntityDetection", typeof(EntityRuleSettings), "IDENTITY_ENTITY", rules => rules.Entity.EnableEntityDetection, true, AuditIssueSeverity.Serious, null, null, true);
        Entity("IDENTITY_ENTITY_GPE", "行政区划");
        Entity("IDENTITY_ENTITY_LOC", "地点名称");
        Entity("IDENTITY_ENTITY_FAC", "设施场所");
    }
    private static void AddFormattingDefinitions(List<RuleDefinition> items, Action<string, string, string, string, Type, string, Func<AuditRuleSet, bool>, bool, AuditIssueSeverity, string[]?, string[]?, bool> add)
    {
        // When valueProperty is given, it becomes the single related path, prefixed with "Body.".
        // The UI uses it for the value control that sits next to the check toggle.
        void Body(string id, string name, string property, Func<BodyRuleSettings, bool> enabled, string handler, string? valueProperty = null)
            => add(id, name, "正文格式", "Body." + property, typeof(BodyRuleSettings), handler, rules => enabled(rules.Body), true, AuditIssueSeverity.Format, null, valueProperty == null ? null : new[] { "Body." + valueProperty }, false);
        Body("BODY_FONT_NAME", "正文字体", "CheckFontName", s => s.CheckFontName, "BODY_FORMAT", "FontName");
        Body("BODY_FONT_SIZE", "正文字号", "CheckFontSize", s => s.CheckFontSize, "BODY_FORMAT", "FontSize");
        Body("BODY_FONT_COLOR", "正文字体颜色", "CheckFontColor", s => s.CheckFontColor, "BODY_FORMAT", "FontColor");
        Body("BODY_BOLD", "正文加粗", "CheckBold", s => s.CheckBold, "BODY_FORMAT", "BoldRequirement");
        Body("BODY_LINE_SPACING", "正文行距", "CheckLineSpacing", s => s.CheckLineSpacing, "BODY_FORMAT", "LineSpacingType");
        Body("BODY_ALIGNMENT", "正文段落对齐", "CheckAlignment", s => s.CheckAlignment, "BODY_FORMAT", "Alignment");
        Body("BODY_PARAGRAPH_BEFORE", "正文段前间距", "CheckSpaceBefore", s => s.CheckSpaceBefore, "BODY_FORMAT", "SpaceBefore");
        Body("BODY_PARAGRAPH_AFTER", "正文段后间距", "CheckSpaceAfter", s => s.CheckSpaceAfter, "BODY_FORMAT", "SpaceAfter");
        Body("BODY_FIRST_LINE_INDENT", "正文首行缩进", "CheckFirstLineIndent", s => s.CheckFirstLineIndent, "BODY_FORMAT", "FirstLineIndent");
        // When global prohibition rules are in use, the body scope of the global settings decides,
        // and that scope must itself be enabled. Otherwise the legacy flag on the body settings
        // decides.
        void Prohibition(string id, string name, string property, Func<FormattingProhibitionScopeSettings, bool> enabled, Func<BodyRuleSettings, bool> legacy)
            => add(id, name, "正文格式", "Basic.GlobalFormattingProhibitions." + property, typeof(GlobalFormattingProhibitionSettings), "FORMATTING_PROHIBITION", r => r.Basic.GlobalFormattingProhibitions.UseGlobalRules ? r.Basic.GlobalFormattingProhibitions.Body.IsEnabled && enabled(r.Basic.GlobalFormattingProhibitions.Body) : legacy(r.Body), true, AuditIssueSeverity.Format, null, null, false);
        // The legacy predicate is always false, so body bold prohibition can only be enabled
        // through the global rules.
        Prohibition("BODY_BOLD_PROHIBITED", "正文禁止加粗", "DisallowBold", s => s.DisallowBold, _ => false);
        Prohibition("BODY_ITALIC", "正文禁止斜体", "DisallowItalic", s => s.DisallowItalic, s => s.DisallowItalic);
        Prohibition("BODY_UNDERLINE", "正文禁止下划线", "DisallowUnderline", s => s.DisallowUnderline, s => s.DisallowUnderline);
        // Under global rules, either a character or a paragraph border prohibition enables this
        // rule, although its path names only the character property.
        Prohibition("BODY_BORDER", "正文禁止边框", "DisallowCharacterBorder", s => s.DisallowCharacterBorder || s.DisallowParagraphBorder, s => s.DisallowBorder);
        Prohibition("BODY_SHADING", "正文禁止底纹", "DisallowCharacterShading", s => s.DisallowCharacterShading || s.DisallowParagraphShading, s => s.DisallowShading);
        Prohibition("BODY_TEXT_EFFECTS", "正文禁止阴影和文字效果", "DisallowSpecialTextEffects", HasTextEffect, s => s.DisallowShadow);

        // Each of the six levels adds 12 configurable heading rules and 6 prohibitions, 108
        // definitions in all. Their ids come from the RuleIds helpers that ResolveByText also
        // uses.
        for (int level = 1; level <= 6; level++)
        {
            // A for-loop variable is shared across iterations. Closures capturing level directly
            // would all see its final value once the loop ends, so each iteration copies it into
            // current. GetLevel is called with current - 1, a zero-based index.
            int current = level; string prefix = $"Heading.Level{current}.";
            void Heading(string id, string name, string property, Func<HeadingLevelRuleSettings, bool> enabled, string handler, string? valueProperty = null)
                => add(id, $"{current}级标题{name}", "标题格式", prefix + property, typeof(HeadingLevelRuleSettings), handler, rules => rules.Heading.GetLevel(current - 1).IsEnabled && enabled(rules.Heading.GetLevel(current - 1)), true, AuditIssueSeverity.Format, null, valueProperty == null ? null : new[] { prefix + valueProperty }, false);
            // Under global rules only the global heading scope is consulted, and the level's own
            // IsEnabled is ignored. The legacy branch requires the level to be enabled.
            void LegacyProhibition(string id, string name, string property, Func<FormattingProhibitionScopeSettings, bool> enabled, Func<HeadingLevelRuleSettings, bool> legacy)
                => add(id, $"{current}级标题{name}", "标题格式", "Basic.GlobalFormattingProhibitions." + property, typeof(GlobalFormattingProhibitionSettings), "FORMATTING_PROHIBITION", r => r.Basic.GlobalFormattingProhibitions.UseGlobalRules ? r.Basic.GlobalFormattingProhibitions.Heading.IsEnabled && enabled(r.Basic.GlobalFormattingProhibitions.Heading) : r.Heading.GetLevel(current - 1).IsEnabled && legacy(r.Heading.GetLevel(current - 1)), true, AuditIssueSeverity.Format, null, null, false);
            // Recognition is enabled whenever the level is enabled. Its related path points at the
            // level's recognition mode setting.
            Heading(RuleIds.HeadingRecognition(level), "识别", "IsEnabled", _ => true, "HEADING_FORMAT", "RecognitionMode");
            Heading(RuleIds.HeadingFontName(level), "字体", "CheckFontName", s => s.CheckFontName, "HEADING_FORMAT", "FontName");
            Heading(RuleIds.HeadingFontSize(level), "字号", "CheckFontSize", s => s.CheckFontSize, "HEADING_FORMAT", "FontSize");
            Heading(RuleIds.HeadingFontColor(level), "字体颜色", "CheckFontColor", s => s.CheckFontColor, "HEADING_FORMAT", "FontColor");
            Heading(RuleIds.HeadingBold(level), "加粗", "CheckBold", s => s.CheckBold, "HEADING_FORMAT", "BoldRequirement");
            Heading(RuleIds.HeadingLineSpacing(level), "行距", "CheckLineSpacing", s => s.CheckLineSpacing, "HEADING_FORMAT", "LineSpacingType");
            Heading(RuleIds.HeadingAlignment(level), "对齐", "CheckAlignment", s => s.CheckAlignment, "HEADING_FORMAT", "Alignment");
            Heading(RuleIds.HeadingParagraphBefore(level), "段前间距", "CheckSpaceBefore", s => s.CheckSpaceBefore, "HEADING_FORMAT", "SpaceBefore");
            Heading(RuleIds.HeadingParagraphAfter(level), "段后间距", "CheckSpaceAfter", s => s.CheckSpaceAfter, "HEADING_FORMAT", "SpaceAfter");
            Heading(RuleIds.HeadingFirstLineIndent(level), "首行缩进", "CheckFirstLineIndent", s => s.CheckFirstLineIndent, "HEADING_FORMAT", "FirstLineIndent");
            Heading(RuleIds.HeadingLeftIndent(level), "左缩进", "CheckLeftIndent", s => s.CheckLeftIndent, "HEADING_FORMAT", "LeftIndent");
            Heading(RuleIds.HeadingRightIndent(level), "右缩进", "CheckRightIndent", s => s.CheckRightIndent, "HEADING_FORMAT", "RightIndent");
            LegacyProhibition(RuleIds.HeadingBoldProhibited(level), "禁止加粗", "DisallowBold", s => s.DisallowBold, _ => false);
            LegacyProhibition(RuleIds.HeadingItalic(level), "禁止斜体", "DisallowItalic", s => s.DisallowItalic, s => s.DisallowItalic);
            LegacyProhibition(RuleIds.HeadingUnderline(level), "禁止下划线", "DisallowUnderline", s => s.DisallowUnderline, s => s.DisallowUnderline);
            LegacyProhibition(RuleIds.HeadingBorder(level), "禁止边框", "DisallowCharacterBorder", s => s.DisallowCharacterBorder || s.DisallowParagraphBorder, s => s.DisallowBorder);
            LegacyProhibition(RuleIds.HeadingShading(level), "禁止底纹", "DisallowCharacterShading", s => s.DisallowCharacterShading || s.DisallowParagraphShading, s => s.DisallowShading);
            LegacyProhibition(RuleIds.HeadingTextEffects(level), "禁止阴影和文字效果", "DisallowSpecialTextEffects", HasTextEffect, s => s.DisallowShadow);
        }

        // Unlike the body and heading helpers, table rules have no master enable flag; each check
        // toggle alone decides.
        void Table(string id, string name, string property, Func<TableRuleSettings, bool> enabled, string handler, string? valueProperty = null)
            => add(id, name, "表格格式", "Table." + property, typeof(TableRuleSettings), handler, rules => enabled(rules.Table), true, AuditIssueSeverity.Format, null, valueProperty == null ? null : new[] { "Table." + valueProperty }, false);
        Table("TABLE_FONT_NAME", "表格字体", "CheckFontName", s => s.CheckFontName, "TABLE_FORMAT", "FontName");
        Table("TABLE_FONT_SIZE", "表格字号", "CheckFontSize", s => s.CheckFontSize, "TABLE_FORMAT", "FontSize");
        Table("TABLE_FONT_COLOR", "表格字体颜色", "CheckFontColor", s => s.CheckFontColor, "TABLE_FORMAT", "FontColor");
        Table("TABLE_BOLD", "表格加粗", "CheckBold", s => s.CheckBold, "TABLE_FORMAT", "BoldRequirement");
        Table("TABLE_LINE_SPACING", "表格行距", "CheckLineSpacing", s => s.CheckLineSpacing, "TABLE_FORMAT", "LineSpacingType");
        Table("TABLE_HORIZONTAL_ALIGNMENT", "表格文字段落对齐", "CheckHorizontalAlignment", s => s.CheckHorizontalAlignment, "TABLE_FORMAT", "HorizontalAlignment");
        Table("TABLE_VERTICAL_ALIGNMENT", "表格垂直对齐", "CheckVerticalAlignment", s => s.CheckVerticalAlignment, "TABLE_FORMAT", "VerticalAlignment");
        Table("TABLE_PARAGRAPH_BEFORE", "表格段前间距", "CheckSpaceBefore", s => s.CheckSpaceBefore, "TABLE_FORMAT", "SpaceBefore");
        Table("TABLE_PARAGRAPH_AFTER", "表格段后间距", "CheckSpaceAfter", s => s.CheckSpaceAfter, "TABLE_FORMAT", "SpaceAfter");
        Table("TABLE_FIRST_LINE_INDENT", "表格首行缩进", "CheckFirstLineIndent", s => s.CheckFirstLineIndent, "TABLE_FORMAT", "FirstLineIndent");
        Table("TABLE_ALIGNMENT", "表格整体对齐", "CheckTableAlignment", s => s.CheckTableAlignment, "TABLE_FORMAT", "TableAlignment");
        // The handler defaults to the prohibition handler. Shading and colored-text prohibitions
        // pass the table format handler instead.
        void TableProhibition(string id, string name, string property, Func<FormattingProhibitionScopeSettings, bool> enabled, Func<TableRuleSettings, bool> legacy, string handler = "FORMATTING_PROHIBITION")
            => add(id, name, "表格格式", "Basic.GlobalFormattingProhibitions." + property, typeof(GlobalFormattingProhibitionSettings), handler, r => r.Basic.GlobalFormattingProhibitions.UseGlobalRules ? r.Basic.GlobalFormattingProhibitions.Table.IsEnabled && enabled(r.Basic.GlobalFormattingProhibitions.Table) : legacy(r.Table), true, AuditIssueSeverity.Format, null, null, false);
        // In legacy mode, either the table-specific shading flag or the general shading flag
        // enables the rule.
        TableProhibition("TABLE.SHADING.DISALLOWED", "禁止表格底纹", "DisallowCharacterShading", s => s.DisallowCharacterShading || s.DisallowParagraphShading, s => s.DisallowTableShading || s.DisallowShading, "TABLE_FORMAT");
        TableProhibition("TABLE_COLOR", "表格禁止彩色文字", "DisallowColoredText", s => s.DisallowColoredText, s => s.DisallowColoredText, "TABLE_FORMAT");
        TableProhibition("TABLE_BOLD_PROHIBITED", "表格禁止加粗", "DisallowBold", s => s.DisallowBold, _ => false);
        TableProhibition("TABLE_ITALIC", "表格禁止斜体", "DisallowItalic", s => s.DisallowItalic, s => s.DisallowItalic);
        TableProhibition("TABLE_UNDERLINE", "表格禁止下划线", "DisallowUnderline", s => s.DisallowUnderline, s => s.DisallowUnderline);
        TableProhibition("TABLE_BORDER", "表格禁止字符或段落边框", "DisallowCharacterBorder", s => s.DisallowCharacterBorder || s.DisallowParagraphBorder, s => s.DisallowBorder);
        TableProhibition("TABLE_TEXT_EFFECTS", "表格禁止阴影和文字效果", "DisallowSpecialTextEffects", HasTextEffect, s => s.DisallowShadow);
        // A static local function can be referenced before its declaration. Any one of the seven
        // effect flags counts as a text-effect prohibition.
        static bool HasTextEffect(FormattingProhibitionScopeSettings s) => s.DisallowShadow || s.DisallowOutline || s.DisallowEmboss || s.DisallowImprint || s.DisallowGlow || s.DisallowReflection || s.DisallowSpecialTextEffects;
        // Scope rules exist only under global rules. Each is enabled when its scope has at least
        // one prohibition set.
        void Scope(string id, string name, string property, FormattingProhibitionScope scope, string targetType)
            => add(id, name, "基本要求", "Basic.GlobalFormattingProhibitions." + property, typeof(GlobalFormattingProhibitionSettings), "FORMATTING_PROHIBITION", rules => rules.Basic.GlobalFormattingProhibitions.UseGlobalRules && rules.Basic.GlobalFormattingProhibitions.GetScope(scope).HasAnyRule, true, AuditIssueSeverity.Format, null, null, false);
        Scope("GLOBAL_CHART_FORMATTING_PROHIBITED", "图表文字全局禁止格式", "ApplyToChartText", FormattingProhibitionScope.ChartText, "ChartText");
        Scope("GLOBAL_HEADER_FOOTER_FORMATTING_PROHIBITED", "页眉页脚全局禁止格式", "ApplyToHeaderFooter", FormattingProhibitionScope.HeaderFooter, "HeaderFooter");
        Scope("GLOBAL_TEXTBOX_FORMATTING_PROHIBITED", "文本框全局禁止格式", "ApplyToTextBox", FormattingProhibitionScope.TextBox, "TextBox");
    }

    /// <summary>
    /// Every image and other-requirement rule added here carries Serious severity.
    /// </summary>
    private static void AddImageAndOtherDefinitions(Action<string, string, string, string, Type, string, Func<AuditRuleSet, bool>, bool, AuditIssueSeverity, string[]?, string[]?, bool> add)
    {
        void Image(string id, string name, string property, Func<ImageRuleSettings, bool> enabled, string? value = null)
            => add(id, name, "图片要求", "Image." + property, typeof(ImageRuleSettings), "IMAGE", rules => enabled(rules.Image), true, AuditIssueSeverity.Serious, null, value == null ? null : new[] { "Image." + value }, false);
        // This rule is registered as precise, but Add overrides that for IMAGE_ALLOWED, so it
        // reports at document level.
        Image("IMAGE_ALLOWED", "图片是否允许", "CheckImagePolicy", s => s.CheckImagePolicy, "ImagePolicy");
        Image("IMAGE_COLOR_MODE", "图片颜色模式", "CheckColorMode", s => s.CheckColorMode, "ColorMode");
        Image("IMAGE_OVERFLOW", "图片页面范围", "CheckImageOverflow", s => s.CheckImageOverflow);

        // The category is passed in by each caller. A value property, when given, becomes the
        // related path under "Other.".
        void Other(string id, string name, string category, string property, Func<OtherRuleSettings, bool> enabled, string handler, bool precise = true, string? value = null)
            => add(id, name, category, "Other." + property, typeof(OtherRuleSettings), handler, rules => enabled(rules.Other), precise, AuditIssueSeverity.Serious, null, value == null ? null : new[] { "Other." + value }, false);
        Other("OTHER_ENGLISH_PUNCTUATION", "英文标点", "其他要求", "CheckEnglishPunctuation", s => s.CheckEnglishPunctuation, "OTHER_REQUIREMENT");
        Other("OTHER_ARABIC_DIGIT", "阿拉伯数字", "其他要求", "CheckArabicDigits", s => s.CheckArabicDigits, "OTHER_REQUIREMENT");
        Other("OTHER_FULLWIDTH_LATIN_LETTER", "全角英文字母", "其他要求", "CheckFullWidthLatinLetters", s => s.CheckFullWidthLatinLetters, "OTHER_REQUIREMENT");
        Other("OTHER_FULLWIDTH_DIGIT", "全角数字", "其他要求", "CheckFullWidthDigits", s => s.CheckFullWidthDigits, "OTHER_REQUIREMENT");
        Other("OTHER_ARROW_SYMBOL", "箭头符号", "其他要求", "CheckArrowSymbols", s => s.CheckArrowSymbols, "OTHER_REQUIREMENT");
        Other("OTHER_CIRCLED_NUMBER", "带圈序号", "其他要求", "CheckCircledNumbers", s => s.CheckCircledNumbers, "OTHER_REQUIREMENT");
        Other("OTHER_ROMAN_NUMERAL", "罗马数字", "其他要求", "CheckRomanNumerals", s => s.CheckRomanNumerals, "OTHER_REQUIREMENT");
        Other("OTHER_BULLET_SYMBOL", "项目与标记符号", "其他要求", "CheckBulletSymbols", s => s.CheckBulletSymbols, "OTHER_REQUIREMENT");
        Other("OTHER_MATHEMATICAL_SYMBOL", "数学与工程符号", "其他要求", "CheckMathematicalSymbols", s => s.CheckMathematicalSymbols, "OTHER_REQUIREMENT");
        Other("OTHER_CURRENCY_SYMBOL", "货币符号", "其他要求", "CheckCurrencySymbols", s => s.CheckCurrencySymbols, "OTHER_REQUIREMENT");
        Other("OTHER_UNIT_SYMBOL", "单位符号", "其他要求", "CheckUnitSymbols", s => s.CheckUnitSymbols, "OTHER_REQUIREMENT");
        Other("OTHER_CUSTOM_SPECIAL_CHARACTER", "自定义特殊字符", "其他要求", "CheckCustomSpecialCharacters", s => s.CheckCustomSpecialCharacters, "OTHER_REQUIREMENT", precise: true, value: "CustomSpecialCharactersText");
    }
    /// <summary>
    /// Runs during static initialization, after DefinitionsValue is assigned. It produces one entry
    /// per control and rule pair, and a shared control repeats with a different rule id.
    /// </summary>
    private static IReadOnlyList<RuleUiBinding> BuildUiBindings()
    {
        List<RuleUiBinding> bindings = new();
        // The control id is the view plus the path with dots turned into underscores.
        // Page.TopMarginCm in BasicAndPageRuleView becomes BasicAndPageRuleView.Page_TopMarginCm.
        void AddBinding(string view, string path, RuleUiControlType type, string ruleId)
            => bindings.Add(new RuleUiBinding(view, view + "." + path.Replace('.', '_'), type, path, ruleId));
        // The first non-system rule using a path creates a checkbox. Later rules sharing that path
        // reuse the same view, control id and type under their own rule id. The four page-number
        // rules on Basic.CheckPageNumberFormat therefore get one control bound four times, and an
        // identical path and rule pair is never added twice.
        foreach (RuleDefinition definition in DefinitionsValue.Where(item => !item.IsSystemRule))
        { string view = GetViewId(definition.SettingsPropertyPath); RuleUiBinding? existing = bindings.FirstOrDefault(item => item.SettingsPropertyPath == definition.SettingsPropertyPath); if (existing == null) AddBinding(view, definition.SettingsPropertyPath, RuleUiControlType.CheckBox, definition.RuleId); else if (!bindings.Any(item => item.SettingsPropertyPath == definition.SettingsPropertyPath && item.RuleId == definition.RuleId)) bindings.Add(new RuleUiBinding(existing.ViewId, existing.ControlId, existing.ControlType, existing.SettingsPropertyPath, definition.RuleId)); }
        // The project-name text box is added explicitly because its rule is a system rule and was
        // skipped above. Adding it before the related-path loop makes that loop skip the path.
        AddBinding("BasicAndPageRuleView", "Basic.ProjectName", RuleUiControlType.TextBox, "BASIC_PROJECT_CONTEXT");
        // Each related value path gets one control. The first definition in catalog order that
        // names the path owns it, and paths already bound, including toggle paths, are skipped.
        foreach (RuleDefinition definition in DefinitionsValue) foreach (string path in definition.RelatedSettingsPropertyPaths) if (!bindings.Any(item => item.SettingsPropertyPath == path)) AddBinding(GetViewId(path), path, GuessControlType(path), definition.RuleId);
        // These line-spacing value fields are not named by any definition, so they are bound by
        // hand to the matching line-spacing rule.
        AddBinding("BodyAndTableRuleView", "Body.LineSpacingValue", RuleUiControlType.TextBox, "BODY_LINE_SPACING");
        AddBinding("BodyAndTableRuleView", "Table.LineSpacingValue", RuleUiControlType.TextBox, "TABLE_LINE_SPACING");
        // For each level, the recognition detail settings bind to that level's recognition rule,
        // and the spacing value binds to its line-spacing rule.
        for (int level = 1; level <= 6; level++)
        {
            string prefix = $"Heading.Level{level}.";
            AddBinding("HeadingRuleView", prefix + "RecognitionValue", RuleUiControlType.TextBox, RuleIds.HeadingRecognition(level));
            AddBinding("HeadingRuleView", prefix + "MappedStylesText", RuleUiControlType.TextBox, RuleIds.HeadingRecognition(level));
            AddBinding("HeadingRuleView", prefix + "UseWordStyleMappings", RuleUiControlType.CheckBox, RuleIds.HeadingRecognition(level));
            AddBinding("HeadingRuleView", prefix + "UseOutlineLevel", RuleUiControlType.CheckBox, RuleIds.HeadingRecognition(level));
            AddBinding("HeadingRuleView", prefix + "UseNumberingLevel", RuleUiControlType.CheckBox, RuleIds.HeadingRecognition(level));
            AddBinding("HeadingRuleView", prefix + "UseNumberingPattern", RuleUiControlType.CheckBox, RuleIds.HeadingRecognition(level));
            AddBinding("HeadingRuleView", prefix + "LineSpacingValue", RuleUiControlType.TextBox, RuleIds.HeadingLineSpacing(level));
        }
        // These recognition options apply across all levels but are attached to the level-one
        // recognition rule.
        AddBinding("HeadingRuleView", "Heading.RecognitionSettings.ReportUnknownHeadingCandidates", RuleUiControlType.CheckBox, RuleIds.HeadingRecognition(1));
        AddBinding("HeadingRuleView", "Heading.RecognitionSettings.TreatUnknownHeadingAsBody", RuleUiControlType.CheckBox, RuleIds.HeadingRecognition(1));
        return bindings;
    }
    /// <summary>
    /// The view is chosen by the first path segment. Image and Other settings share the body and
    /// table view, and an unlisted root such as Entity falls to RuleSettingsView.
    /// </summary>
    private static string GetViewId(string path) => path.Split('.')[0] switch { "Basic" => "BasicAndPageRuleView", "Page" => "BasicAndPageRuleView", "Body" => "BodyAndTableRuleView", "Heading" => "HeadingRuleView", "Table" => "BodyAndTableRuleView", "Image" => "BodyAndTableRuleView", "Other" => "BodyAndTableRuleView", _ => "RuleSettingsView" };
    /// <summary>
    /// The last path segment decides first: a Check, Disallow, Exclude or Require prefix, or
    /// IsEnabled, gives a checkbox. Listed free-entry paths and heading numeric values give a text
    /// box, and anything else a combo box. So Page.TopMarginCm is a text box,
    /// Heading.Level2.SpaceBefore is a text box, and Body.FontName is a combo box.
    /// </summary>
    private static RuleUiControlType GuessControlType(string path) { string value = path.Split('.').Last(); if (value.StartsWith("Check", StringComparison.Ordinal) || value.StartsWith("Disallow", StringComparison.Ordinal) || value.StartsWith("Exclude", StringComparison.Ordinal) || value.StartsWith("Require", StringComparison.Ordinal) || value == "IsEnabled") return RuleUiControlType.CheckBox; return new[] { "Basic.ProjectName", "Basic.MaximumPageCount", "Basic.CoverPageCount", "Basic.TocPageCount", "Basic.PageNumberFontName", "Basic.PageNumberStart", "Page.TopMarginCm", "Page.BottomMarginCm", "Page.LeftMarginCm", "Page.RightMarginCm", "Page.HeaderDistanceCm", "Page.FooterDistanceCm", "Page.GutterCm", "Body.LineSpacingValue", "Body.SpaceBefore", "Body.SpaceAfter", "Body.FirstLineIndent", "Table.LineSpacingValue", "Table.SpaceBefore", "Table.SpaceAfter", "Other.TinyFontThreshold", "Other.TocFontName", "Other.SensitiveTermsText", "Other.CustomSpecialCharactersText" }.Contains(path, StringComparer.Ordinal) || (path.StartsWith("Heading.", StringComparison.Ordinal) && value is "RecognitionValue" or "LineSpacingValue" or "SpaceBefore" or "SpaceAfter" or "FirstLineIndent") ? RuleUiControlType.TextBox : RuleUiControlType.ComboBox; }
}
