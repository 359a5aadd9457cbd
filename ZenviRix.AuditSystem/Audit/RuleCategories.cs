/*
 * Chinese category labels for grouping rules. As const strings they match only by exact text, so
 * Identity and IdentityReview are two separate categories despite similar wording.
 */
namespace ZenviRix.AuditSystem.Audit;

public static class RuleCategories
{
    public const string Basic = "基本要求";
    public const string Page = "页面设置";
    public const string Body = "正文格式";
    public const string Heading = "标题格式";
    public const string Table = "表格格式";
    public const string Image = "图片要求";
    public const string HeaderFooter = "页眉页脚和页码";
    public const string Identity = "暗标与身份信息";
    public const string IdentityReview = "暗标身份信息";
    public const string Structure = "文档结构";
    public const string PageCount = "篇幅和页面数量";
    public const string Other = "其他要求";
}
