/*
 * Keeps a mobile-phone candidate read from an image unless the text just before it ends in a
 * project, contract, drawing or measurement label; KeepEligible runs ShouldFilter on each
 * candidate and returns the survivors in order as an array.
 */
using System.Text.RegularExpressions;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 图片OCR联系方式候选过滤器
/// 在候选进入正式审核结果前，完成正式输出前，删除明确的项目/合同/编号类上下文数字。
/// </summary>
internal static class ImageOcrContactCandidateFilter
{
    /// <summary>
    /// The trailing $ anchors the label to the end of the prefix, so only whitespace, an optional
    /// suffix such as 编号 and one of ：:#- may separate it from the number, e.g. "合同编号：" matches.
    /// </summary>
    private static readonly Regex NonContactNumericContextRegex = new(
        @"(?:项目|合同|规范|标准|图纸|图号|构件|设备|材料|工程量|数量|长度|面积|体积|金额|日期|尺寸|坐标|经纬度|桩号)\s*(?:编号|编码|号|参数|数据|值)?\s*[：:#-]?\s*$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static IReadOnlyList<ContactEntity> KeepEligible(IEnumerable<ContactEntity> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        return candidates
            .Where(candidate => !ShouldFilter(candidate))
            .ToArray();
    }

    private static bool ShouldFilter(ContactEntity candidate)
    {
        if (!ImageOcrIdentityIssueSupport.IsImage(candidate.SourceType) ||
            candidate.ContactType != ContactEntityKind.MobilePhone)
        {
            return false;
        }

        var text = candidate.Location.OriginalText;
        var start = candidate.Location.CharacterStart;
        // A start of 0 leaves no prefix to test, and a start past the end cannot be sliced, so
        // both keep the candidate.
        if (string.IsNullOrEmpty(text) || start <= 0 || start > text.Length)
        {
            return false;
        }

        var prefix = text[..start];
        return NonContactNumericContextRegex.IsMatch(prefix);
    }
}
