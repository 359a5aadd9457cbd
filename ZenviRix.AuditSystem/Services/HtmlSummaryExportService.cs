/*
 * Builds a single HTML page that summarizes an audit run. It always starts with an overview table
 * of counts. When there are issues, it adds a filter toolbar and one table row per issue.
 * ExportAsync runs BuildHtml on a worker thread and saves the text, and the AuditRunResult
 * overload wraps a bare result in an ExportRequest. Each issue row carries data-category,
 * data-severity and data-located attributes. The inline script compares these attributes with the
 * toolbar's search box and three selects, so the row markup and the toolbar options must use the
 * same values.
 */
using System.Text;
using ZenviRix.AuditSystem.Audit;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// Writes the offline browser summary: one self-contained HTML file with inline style and script,
/// no external resources and no network access. Only the source file name is written, never its
/// folder, and no internal ids or hashes.
/// </summary>
public sealed class HtmlSummaryExportService : IHtmlSummaryExportService
{
    /// <summary>
    /// The fixed first-level categories of the category filter. "总体" has an empty key and shows
    /// every issue.
    /// </summary>
    private static readonly string[] TopCategories = ["基本要求", "页面设置", "正文格式", "标题格式", "表格格式", "实体名查询"];

    private const string Style =
        "body{font-family:\"Microsoft YaHei\",\"宋体\",sans-serif;margin:24px;color:#1f2937}" +
        "table{border-collapse:collapse;width:100%;margin:8px 0}th,td{border:1px solid #aeb8c4;padding:4px 6px;vertical-align:top;text-align:left}" +
        "th{background:#dce6f1}.tools{margin:12px 0}.tools input,.tools select{margin-right:8px;padding:3px}" +
        ".empty{color:#4b5563}";

    /// <summary>
    /// On each input or change, the script trims and lowercases the search text. A row stays
    /// visible only if it passes all four filters: the chosen option's data-category (an empty key
    /// passes every row), the severity select, the location select and a case-insensitive substring
    /// test on the row's whole text. The script then writes the number of visible rows into the n
    /// span.
    /// </summary>
    private const string Script =
        "(function(){var q=document.getElementById('q'),c=document.getElementById('c'),s=document.getElementById('s'),l=document.getElementById('l')," +
        "n=document.getElementById('n'),rows=document.querySelectorAll('tr.issue');" +
        "function f(){var t=q.value.trim().toLowerCase(),k=c.options[c.selectedIndex].dataset.category,shown=0;" +
        "rows.forEach(function(r){var v=(!k||r.dataset.category===k)&&(!s.value||r.dataset.severity===s.value)&&(!l.value||r.dataset.located===l.value)" +
        "&&(!t||r.textContent.toLowerCase().indexOf(t)>=0);r.hidden=!v;if(v)shown++;});n.textContent=shown;}" +
        "q.addEventListener('input',f);c.addEventListener('change',f);s.addEventListener('change',f);l.addEventListener('change',f);})();";

    /// <summary>
    /// The cancellation token is also checked once per issue row inside BuildHtml.
    /// File.WriteAllText with Encoding.UTF8 writes a byte order mark, which matches the charset the
    /// page declares.
    /// </summary>
    public Task ExportAsync(ExportRequest request, string outputFilePath, CancellationToken cancellationToken) =>
        Task.Run(() => File.WriteAllText(outputFilePath, BuildHtml(request, cancellationToken), Encoding.UTF8), cancellationToken);

    /// <summary>
    /// Only AuditResult is set here, so the project name and rule profile rows get whatever
    /// ExportRequest holds by default.
    /// </summary>
    public static string BuildHtml(AuditRunResult result, CancellationToken cancellationToken = default) =>
        BuildHtml(new ExportRequest { AuditResult = result }, cancellationToken);

    public static string BuildHtml(ExportRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        AuditRunResult result = request.AuditResult;
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><title>技术方案问题汇总</title><style>")
            .Append(Style).Append("</style></head><body><h1>技术方案问题汇总</h1>");

        html.Append("<details open><summary>审核概览</summary><table>");
        Row(html, "项目名称", request.ProjectName);
        Row(html, "源文件", Path.GetFileName(result.SourceFilePath));
        Row(html, "审核时间", result.CompletedAt.ToString("yyyy-MM-dd HH:mm:ss"));
        Row(html, "规则方案", request.RuleProfileName);
        Row(html, "问题总数", result.Issues.Count.ToString());
        // The total counts every issue, but these three rows count only the three named
        // severities.
        Row(html, "严重问题", result.Issues.Count(issue => issue.Severity == AuditIssueSeverity.Serious).ToString());
        Row(html, "格式问题", result.Issues.Count(issue => issue.Severity == AuditIssueSeverity.Format).ToString());
        Row(html, "提示问题", result.Issues.Count(issue => issue.Severity == AuditIssueSeverity.Tip).ToString());
        Row(html, "精准定位数量", result.Issues.Count(ExportPresentation.IsPreciselyLocatedForOutput).ToString());
        Row(html, "未定位数量", ExportPresentation.UnlocatedCount(result).ToString());
        Row(html, "执行失败规则数量", ExportPresentation.FailedRuleCount(result).ToString());
        // This row is built by hand rather than through Row, because its value is one of two fixed
        // texts. Its data-entity-status attribute records whether the entity query was enabled.
        html.Append("<tr data-entity-status=\"").Append(request.EntityQueryEnabled ? "enabled" : "disabled")
            .Append("\"><th>实体名称查询</th><td>").Append(request.EntityQueryEnabled ? "已启用" : "本次未启用实体名称查询")
            .Append("</td></tr></table></details>");

        // With no issues, the page ends after the overview, with no toolbar, table or script.
        if (result.Issues.Count == 0)
        {
            html.Append("<p class=\"empty\">本次审核未发现问题。</p></body></html>");
            return html.ToString();
        }

        // The first option's empty data-category is falsy in the script, so choosing it shows
        // every row. Its count is the total.
        html.Append("<div class=\"tools\"><input id=\"q\" type=\"search\" placeholder=\"搜索问题\"><select id=\"c\">")
            .Append("<option data-category=\"\">总体（").Append(result.Issues.Count).Append("）</option>");
        foreach (string category in TopCategories)
        {
            // The counts use the same TopCategory mapping as the rows' data-category attribute, so
            // each count equals the number of rows that option shows. For example, a HeaderFooter
            // issue is counted under the page option.
            html.Append("<option data-category=\"").Append(category).Append("\">").Append(category).Append('（')
                .Append(result.Issues.Count(issue => TopCategory(issue.Category) == category)).Append("）</option>");
        }

        // These severity options have no value attribute, so their value is their text. The filter
        // matches only where a row's data-severity, taken from SeverityText, is exactly that text.
        html.Append("</select><select id=\"s\"><option value=\"\">全部级别</option><option>严重问题</option><option>格式问题</option><option>提示问题</option></select>")
            .Append("<select id=\"l\"><option value=\"\">全部定位状态</option><option value=\"1\">精准定位</option><option value=\"0\">未定位</option></select>")
            .Append("显示 <span id=\"n\">").Append(result.Issues.Count).Append("</span> 项</div>");

        html.Append("<table><thead><tr><th>序号</th><th>页码</th><th>分类</th><th>问题位置</th><th>问题类型</th><th>问题说明</th>" +
                    "<th>正确要求</th><th>当前情况</th><th>严重程度</th><th>定位状态</th></tr></thead><tbody>");
        // The serial number follows the sorted order, not issue.Sequence. An issue without a page
        // or locator sorts after those that have one.
        int order = 0;
        // Same order as the Word and Excel summaries, so the three outputs list issues alike.
        foreach (AuditIssue issue in result.Issues
                     .OrderBy(issue => issue.PageNumber ?? int.MaxValue)
                     .ThenBy(issue => issue.Locator?.GlobalOrder ?? int.MaxValue)
                     .ThenBy(issue => issue.CharacterStart)
                     .ThenBy(issue => issue.Sequence))
        {
            cancellationToken.ThrowIfCancellationRequested();
            bool unlocated = ExportPresentation.IsUnlocatedForOutput(issue);
            string severity = ExportPresentation.SeverityText(issue.Severity);
            html.Append("<tr class=\"issue\" data-category=\"").Append(Encode(TopCategory(issue.Category)))
                .Append("\" data-severity=\"").Append(severity).Append("\" data-located=\"").Append(unlocated ? '0' : '1').Append("\">");
            Cell(html, (++order).ToString());
            Cell(html, issue.PageNumber?.ToString() ?? "—");
            Cell(html, ExportPresentation.EmptyAsDash(issue.Category));
            Cell(html, ExportPresentation.EmptyAsDash(issue.Location));
            Cell(html, ExportPresentation.RuleName(issue.RuleId));
            Cell(html, ExportPresentation.EmptyAsDash(issue.Message));
            Cell(html, ExportPresentation.EmptyAsDash(issue.Expected));
            Cell(html, ExportPresentation.EmptyAsDash(issue.Actual));
            Cell(html, severity);
            Cell(html, unlocated ? "未定位" : "精准定位");
            html.Append("</tr>");
        }

        // The script is placed after the table, so the elements it looks up by id and selector
        // already exist when it runs.
        html.Append("</tbody></table><script>").Append(Script).Append("</script></body></html>");
        return html.ToString();
    }

    /// <summary>
    /// Maps an issue category to one of the fixed first-level categories: header, footer and page
    /// number go with the page, images with the tables, identity findings with the entity query, and
    /// every other category with the basic requirements.
    /// </summary>
    private static string TopCategory(string? category) => category switch
    {
        RuleCategories.Page or RuleCategories.Body or RuleCategories.Heading or RuleCategories.Table => category,
        RuleCategories.HeaderFooter or "页眉页脚" or "页码格式" => RuleCategories.Page,
        RuleCategories.Image => RuleCategories.Table,
        RuleCategories.Identity or RuleCategories.IdentityReview => "实体名查询",
        _ => RuleCategories.Basic,
    };

    /// <summary>
    /// The label is written as given. The value goes through EmptyAsDash and then Encode.
    /// </summary>
    private static void Row(StringBuilder html, string label, string? value) =>
        html.Append("<tr><th>").Append(label).Append("</th><td>").Append(Encode(ExportPresentation.EmptyAsDash(value))).Append("</td></tr>");

    private static void Cell(StringBuilder html, string value) => html.Append("<td>").Append(Encode(value)).Append("</td>");

    /// <summary>
    /// Escapes only the markup characters, so Chinese text stays readable in the file.
    /// </summary>
    private static string Encode(string value) => value
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
}
