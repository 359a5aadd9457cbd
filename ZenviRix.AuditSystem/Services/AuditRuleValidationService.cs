/*
 * Checks a rule set before an audit run or a save and reports the first problem as a message. Both
 * entry points normalize the set in place. They then run seven section validators in a fixed order
 * (basic, page, body, heading, table, image, other) and return the first failure. Each validator
 * stops at its own first failing check, so only one message is ever reported. Validate also
 * requires a project name and at least one enabled rule, and ValidateForPersistence drops both
 * requirements. Numeric settings are held as text and checked by IsNumberInRange.
 */
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// Immutable outcome of a validation. The private constructor means instances come only from
/// Success, whose message is an empty string, or from Failure.
/// </summary>
public sealed class AuditRuleValidationResult
{
    private AuditRuleValidationResult(bool isValid, string message)
    {
        IsValid = isValid;
        Message = message;
    }

    public bool IsValid { get; }
    public string Message { get; }

    public static AuditRuleValidationResult Success() => new(true, string.Empty);

    public static AuditRuleValidationResult Failure(string message)
    {
        return new AuditRuleValidationResult(false, message);
    }
}

public static class AuditRuleValidationService
{
    /// <summary>
    /// Full check used before an audit. A null set fails at once. Otherwise the set is normalized
    /// first, which changes the caller's object, so later readers see the normalized values.
    /// </summary>
    public static AuditRuleValidationResult Validate(AuditRuleSet rules)
    {
        if (rules is null)
        {
            return AuditRuleValidationResult.Failure("审核规则不存在，请重新设置。");
        }

        RuleSettingsNormalizer.Normalize(rules);

        // All seven validators run while the array is built. FirstOrDefault then picks the
        // earliest failure in array order, so if both Page and Table are invalid, the Page message
        // is returned.
        var sectionResult = new[]
        {
            ValidateBasic(rules.Basic, requireProjectName: true),
            ValidatePage(rules.Page),
            ValidateBody(rules.Body),
            ValidateHeading(rules.Heading),
            ValidateTable(rules.Table),
            ValidateImage(rules.Image),
            ValidateOther(rules.Other)
        }.FirstOrDefault(item => !item.IsValid);

        // A null here means every section passed.
        if (sectionResult is not null)
        {
            return sectionResult;
        }

        // Reached only when every section passes; a set whose sections are all valid but with
        // nothing switched on still fails here.
        return HasAnyEnabledRule(rules)
            ? AuditRuleValidationResult.Success()
            : AuditRuleValidationResult.Failure("请至少启用一项审核规则。");
    }

    /// <summary>
    /// Runs the same section checks as Validate, but without the project-name requirement and
    /// without HasAnyEnabledRule, so a blank project name or an all-disabled set can still be
    /// saved. The ?? turns "no failure found" into Success.
    /// </summary>
    public static AuditRuleValidationResult ValidateForPersistence(AuditRuleSet rules)
    {
        if (rules is null)
        {
            return AuditRuleValidationResult.Failure("审核规则不存在，不能保存。");
        }

        RuleSettingsNormalizer.Normalize(rules);
        return new[]
        {
            ValidateBasic(rules.Basic, requireProjectName: false),
            ValidatePage(rules.Page),
            ValidateBody(rules.Body),
            ValidateHeading(rules.Heading),
            ValidateTable(rules.Table),
            ValidateImage(rules.Image),
            ValidateOther(rules.Other)
        }.FirstOrDefault(item => !item.IsValid) ?? AuditRuleValidationResult.Success();
    }

    /// <summary>
    /// Checks page-count, page-number and conflict settings. requireProjectName lets Validate
    /// demand a project name, while the save path skips that check.
    /// </summary>
    private static AuditRuleValidationResult ValidateBasic(
        BasicRuleSettings settings,
        bool requireProjectName)
    {
        // IsNullOrWhiteSpace makes a name made only of spaces count as missing.
        if (requireProjectName && string.IsNullOrWhiteSpace(settings.ProjectName))
        {
            return AuditRuleValidationResult.Failure("请填写项目名称。");
        }

        // Page-count numbers are checked only when CheckPageCount is on. The cover and
        // table-of-contents deductions also need their own exclude flag, so with ExcludeCoverPages
        // off an empty CoverPageCount is accepted.
        if (settings.CheckPageCount &&
            !IsNumberInRange(settings.MaximumPageCount, 1, 10000))
        {
            return AuditRuleValidationResult.Failure("最大篇幅请输入1到10000之间的整数。");
        }

        if (settings.CheckPageCount &&
            settings.ExcludeCoverPages &&
            !IsNumberInRange(settings.CoverPageCount, 0, 1000))
        {
            return AuditRuleValidationResult.Failure("封面扣除页数请输入0到1000之间的整数。");
        }

        if (settings.CheckPageCount &&
            settings.ExcludeTocPages &&
            !IsNumberInRange(settings.TocPageCount, 0, 1000))
        {
            return AuditRuleValidationResult.Failure("目录扣除页数请输入0到1000之间的整数。");
        }

        // Everything in this block is ignored while CheckPageNumberFormat is off. Position,
        // alignment and format only need to be non-blank text; their values are not compared
        // against any list here.
        if (settings.CheckPageNumberFormat)
        {
            if (string.IsNullOrWhiteSpace(settings.PageNumberArea) ||
                string.IsNullOrWhiteSpace(settings.PageNumberAlignment) ||
                string.IsNullOrWhiteSpace(settings.PageNumberFormat))
            {
                return AuditRuleValidationResult.Failure("已启用页码格式检查，请完整设置页码位置、对齐和编号格式。");
            }

            // One flag, CheckPageNumberFont, governs both the font name and the font size, so
            // enabling it requires both to be filled in.
            if (settings.CheckPageNumberFont &&
                string.IsNullOrWhiteSpace(settings.PageNumberFontName))
            {
                return AuditRuleValidationResult.Failure("已启用页码字体检查，但未填写字体名称。");
            }

            if (settings.CheckPageNumberFont &&
                string.IsNullOrWhiteSpace(settings.PageNumberFontSize))
            {
                return AuditRuleValidationResult.Failure("已启用页码字号检查，但未选择字号。");
            }

            // The start value must lie between 1 and 100000 inclusive: "1" passes and "0" fails.
            if (settings.CheckPageNumberStart &&
                !IsNumberInRange(settings.PageNumberStart, 1, 100000))
            {
                return AuditRuleValidationResult.Failure("页码起始值请输入1到100000之间的整数。");
            }
        }

        // The conflict is reported only when the format check is on as well. With
        // CheckPageNumberFormat off, DisallowPageNumber and RequirePageNumber may both be set and
        // this method still succeeds.
        if (settings.DisallowPageNumber &&
            settings.CheckPageNumberFormat &&
            settings.RequirePageNumber)
        {
            return AuditRuleValidationResult.Failure("“不允许存在页码”和“要求存在页码”不能同时启用。");
        }

        return AuditRuleValidationResult.Success();
    }

    /// <summary>
    /// Each page setting is checked only when its own Check flag is on. The text must parse as a
    /// number from 0 to 20 inclusive, so "0" and "20" pass and "2,54" is read as 2.54.
    /// </summary>
    private static AuditRuleValidationResult ValidatePage(PageRuleSettings settings)
    {
        if (settings.CheckPaperSize &&
            string.IsNullOrWhiteSpace(settings.PaperSize))
        {
            return AuditRuleValidationResult.Failure("已启用纸张类型检查，但未选择纸张类型。");
        }

        if (settings.CheckTopMargin &&
            !IsNumberInRange(settings.TopMarginCm, 0, 20))
        {
            return AuditRuleValidationResult.Failure("上边距请输入0到20之间的数值。");
        }

        if (settings.CheckBottomMargin &&
            !IsNumberInRange(settings.BottomMarginCm, 0, 20))
        {
            return AuditRuleValidationResult.Failure("下边距请输入0到20之间的数值。");
        }

        if (settings.CheckLeftMargin &&
            !IsNumberInRange(settings.LeftMarginCm, 0, 20))
        {
            return AuditRuleValidationResult.Failure("左边距请输入0到20之间的数值。");
        }

        if (settings.CheckRightMargin &&
            !IsNumberInRange(settings.RightMarginCm, 0, 20))
        {
            return AuditRuleValidationResult.Failure("右边距请输入0到20之间的数值。");
        }

        if (settings.CheckHeaderDistance &&
            !IsNumberInRange(settings.HeaderDistanceCm, 0, 20))
        {
            return AuditRuleValidationResult.Failure("页眉距边界请输入0到20之间的数值。");
        }

        if (settings.CheckFooterDistance &&
            !IsNumberInRange(settings.FooterDistanceCm, 0, 20))
        {
            return AuditRuleValidationResult.Failure("页脚距边界请输入0到20之间的数值。");
        }

        if (settings.CheckGutter &&
            !IsNumberInRange(settings.GutterCm, 0, 20))
        {
            return AuditRuleValidationResult.Failure("装订线请输入0到20之间的数值。");
        }

        return AuditRuleValidationResult.Success();
    }

    /// <summary>
    /// Font names and sizes only need to be non-blank, while spacing and indent values must be
    /// numeric within the ranges below.
    /// </summary>
    private static AuditRuleValidationResult ValidateBody(BodyRuleSettings settings)
    {
        if (settings.CheckFontName &&
            string.IsNullOrWhiteSpace(settings.FontName))
        {
            return AuditRuleValidationResult.Failure("已启用正文字体检查，但未填写字体名称。");
        }

        if (settings.CheckFontSize &&
            string.IsNullOrWhiteSpace(settings.FontSize))
        {
            return AuditRuleValidationResult.Failure("已启用正文字号检查，但未选择字号。");
        }

        if (settings.CheckLineSpacing &&
            string.IsNullOrWhiteSpace(settings.LineSpacingType))
        {
            return AuditRuleValidationResult.Failure("已启用正文行距检查，但未选择行距。");
        }

        // Only the line-spacing type compared literally here needs a numeric value from 1 to 200;
        // any other non-blank type passes without LineSpacingValue being looked at.
        if (settings.CheckLineSpacing &&
            settings.LineSpacingType == "固定值" &&
            !IsNumberInRange(settings.LineSpacingValue, 1, 200))
        {
            return AuditRuleValidationResult.Failure("正文固定行距请输入1到200之间的数值。");
        }

        // Spacing before and after may be 0 to 100, and the first-line indent 0 to 20, all
        // inclusive. Each is checked only when its own flag is on.
        if (settings.CheckSpaceBefore &&
            !IsNumberInRange(settings.SpaceBefore, 0, 100))
        {
            return AuditRuleValidationResult.Failure("正文段前间距请输入0到100之间的数值。");
        }

        if (settings.CheckSpaceAfter &&
            !IsNumberInRange(settings.SpaceAfter, 0, 100))
        {
            return AuditRuleValidationResult.Failure("正文段后间距请输入0到100之间的数值。");
        }

        if (settings.CheckFirstLineIndent &&
            !IsNumberInRange(settings.FirstLineIndent, 0, 20))
        {
            return AuditRuleValidationResult.Failure("正文首行缩进请输入0到20之间的数值。");
        }

        return AuditRuleValidationResult.Success();
    }

    /// <summary>
    /// Walks the six heading levels in order and returns the first failure, using the level's
    /// DisplayName as the message prefix. Levels with IsEnabled false are skipped entirely,
    /// whatever their other settings are.
    /// </summary>
    private static AuditRuleValidationResult ValidateHeading(HeadingRuleSettings settings)
    {
        var levels = new[]
        {
            settings.Level1,
            settings.Level2,
            settings.Level3,
            settings.Level4,
            settings.Level5,
            settings.Level6
        };

        foreach (var level in levels)
        {
            if (!level.IsEnabled)
            {
                continue;
            }

            var prefix = level.DisplayName;

            // An enabled level must be recognisable in some way, so at least one of the four
            // recognition modes has to be on.
            if (!level.UseWordStyleMappings &&
                !level.UseOutlineLevel &&
                !level.UseNumberingLevel &&
                !level.UseNumberingPattern)
            {
                return AuditRuleValidationResult.Failure($"{prefix}未启用任何标题识别条件。");
            }

            // Style mapping is satisfied by either MappedStylesText or RecognitionValue; it fails
            // only when both are blank.
            if (level.UseWordStyleMappings &&
                string.IsNullOrWhiteSpace(level.MappedStylesText) &&
                string.IsNullOrWhiteSpace(level.RecognitionValue))
            {
                return AuditRuleValidationResult.Failure($"{prefix}已启用Word样式映射，但未填写映射样式。");
            }

            if (level.CheckFontName &&
                string.IsNullOrWhiteSpace(level.FontName))
            {
                return AuditRuleValidationResult.Failure($"{prefix}未填写字体名称。");
            }

            if (level.CheckFontSize &&
                string.IsNullOrWhiteSpace(level.FontSize))
            {
                return AuditRuleValidationResult.Failure($"{prefix}未选择字号。");
            }

            if (level.CheckLineSpacing &&
                string.IsNullOrWhiteSpace(level.LineSpacingType))
            {
                return AuditRuleValidationResult.Failure($"{prefix}未选择行距。");
            }

            if (level.CheckLineSpacing &&
                level.LineSpacingType == "固定值" &&
                !IsNumberInRange(level.LineSpacingValue, 1, 200))
            {
                return AuditRuleValidationResult.Failure($"{prefix}固定行距请输入1到200之间的数值。");
            }

            // Per-level spacing and indent use the same ranges as body text.
            if (level.CheckSpaceBefore &&
                !IsNumberInRange(level.SpaceBefore, 0, 100))
            {
                return AuditRuleValidationResult.Failure($"{prefix}段前间距请输入0到100之间的数值。");
            }

            if (level.CheckSpaceAfter &&
                !IsNumberInRange(level.SpaceAfter, 0, 100))
            {
                return AuditRuleValidationResult.Failure($"{prefix}段后间距请输入0到100之间的数值。");
            }

            if (level.CheckFirstLineIndent &&
                !IsNumberInRange(level.FirstLineIndent, 0, 20))
            {
                return AuditRuleValidationResult.Failure($"{prefix}首行缩进请输入0到20之间的数值。");
            }
        }

        return AuditRuleValidationResult.Success();
    }

    /// <summary>
    /// Table checks mirror the body checks, with table-specific messages, the same ranges and the
    /// same literal spacing type.
    /// </summary>
    private static AuditRuleValidationResult ValidateTable(TableRuleSettings settings)
    {
        if (settings.CheckFontName &&
            string.IsNullOrWhiteSpace(settings.FontName))
        {
            return AuditRuleValidationResult.Failure("已启用表格字体检查，但未填写字体名称。");
        }

        if (settings.CheckFontSize &&
            string.IsNullOrWhiteSpace(settings.FontSize))
        {
            return AuditRuleValidationResult.Failure("已启用表格字号检查，但未选择字号。");
        }

        if (settings.CheckLineSpacing &&
            string.IsNullOrWhiteSpace(settings.LineSpacingType))
        {
            return AuditRuleValidationResult.Failure("已启用表格行距检查，但未选择行距。");
        }

        if (settings.CheckLineSpacing &&
            settings.LineSpacingType == "固定值" &&
            !IsNumberInRange(settings.LineSpacingValue, 1, 200))
        {
            return AuditRuleValidationResult.Failure("表格固定行距请输入1到200之间的数值。");
        }

        if (settings.CheckSpaceBefore &&
            !IsNumberInRange(settings.SpaceBefore, 0, 100))
        {
            return AuditRuleValidationResult.Failure("表格段前间距请输入0到100之间的数值。");
        }

        if (settings.CheckSpaceAfter &&
            !IsNumberInRange(settings.SpaceAfter, 0, 100))
        {
            return AuditRuleValidationResult.Failure("表格段后间距请输入0到100之间的数值。");
        }

        if (settings.CheckFirstLineIndent &&
            !IsNumberInRange(settings.FirstLineIndent, 0, 20))
        {
            return AuditRuleValidationResult.Failure("表格首行缩进请输入0到20之间的数值。");
        }

        return AuditRuleValidationResult.Success();
    }

    /// <summary>
    /// Policy and colour mode only need to be non-blank choices. CheckImageOverflow has no setting
    /// to validate and is not checked here.
    /// </summary>
    private static AuditRuleValidationResult ValidateImage(ImageRuleSettings settings)
    {
        if (settings.CheckImagePolicy &&
            string.IsNullOrWhiteSpace(settings.ImagePolicy))
        {
            return AuditRuleValidationResult.Failure("已启用图片使用规则，但未选择是否允许图片。");
        }

        if (settings.CheckColorMode &&
            string.IsNullOrWhiteSpace(settings.ColorMode))
        {
            return AuditRuleValidationResult.Failure("已启用图片颜色检查，但未选择颜色模式。");
        }

        return AuditRuleValidationResult.Success();
    }

    /// <summary>
    /// The tiny-font threshold must lie between 1 and 12. Sensitive terms and the table-of-contents
    /// font settings only need non-blank text, and the term list is not parsed here.
    /// </summary>
    private static AuditRuleValidationResult ValidateOther(OtherRuleSettings settings)
    {
        if (settings.CheckTinyFont &&
            !IsNumberInRange(settings.TinyFontThreshold, 1, 12))
        {
            return AuditRuleValidationResult.Failure("极小字号阈值请输入1到12之间的数值。");
        }

        if (settings.CheckSensitiveTerms &&
            string.IsNullOrWhiteSpace(settings.SensitiveTermsText))
        {
            return AuditRuleValidationResult.Failure("已启用敏感词检查，但未填写敏感词。");
        }

        if (settings.CheckTocFontName &&
            string.IsNullOrWhiteSpace(settings.TocFontName))
        {
            return AuditRuleValidationResult.Failure("已启用目录字体检查，但未填写字体名称。");
        }

        if (settings.CheckTocFontSize &&
            string.IsNullOrWhiteSpace(settings.TocFontSize))
        {
            return AuditRuleValidationResult.Failure("已启用目录字号检查，但未选择字号。");
        }

        return AuditRuleValidationResult.Success();
    }

    /// <summary>
    /// Returns true when at least one check in any section is switched on. Only the flags named
    /// below count; a set whose only enabled options are not among them is treated as having no
    /// rule.
    /// </summary>
    private static bool HasAnyEnabledRule(AuditRuleSet rules)
    {
        // The global formatting prohibitions count only when UseGlobalRules is on and at least one
        // scope, taken over every FormattingProhibitionScope value, reports HasAnyRule.
        var basic = rules.Basic.DisallowHeader ||
                    rules.Basic.DisallowFooter ||
                    rules.Basic.DisallowPageNumber ||
                    rules.Basic.CheckContinuousBlankLines ||
                    rules.Basic.CheckContinuousSpaces ||
                    rules.Basic.CheckBlankPages ||
                    rules.Basic.CheckPageCount ||
                    rules.Basic.CheckPageNumberFormat ||
                    (rules.Basic.GlobalFormattingProhibitions.UseGlobalRules &&
                     Enum.GetValues<FormattingProhibitionScope>().Select(rules.Basic.GlobalFormattingProhibitions.GetScope).Any(scope => scope.HasAnyRule));

        // The page, body, table, image and other sections each simply OR their listed Check and
        // Disallow flags.
        var page = rules.Page.CheckPaperSize ||
                   rules.Page.CheckTopMargin ||
                   rules.Page.CheckBottomMargin ||
                   rules.Page.CheckLeftMargin ||
                   rules.Page.CheckRightMargin ||
                   rules.Page.CheckHeaderDistance ||
                   rules.Page.CheckFooterDistance ||
                   rules.Page.CheckGutter;

        var body = rules.Body.CheckFontName ||
                   rules.Body.CheckFontSize ||
                   rules.Body.CheckFontColor ||
                   rules.Body.CheckBold ||
                   rules.Body.CheckLineSpacing ||
                   rules.Body.CheckAlignment ||
                   rules.Body.CheckSpaceBefore ||
                   rules.Body.CheckSpaceAfter ||
                   rules.Body.CheckFirstLineIndent ||
                   rules.Body.DisallowItalic ||
                   rules.Body.DisallowUnderline ||
                   rules.Body.DisallowBorder ||
                   rules.Body.DisallowShading ||
                   rules.Body.DisallowShadow;

        // A heading section counts as enabled as soon as any level has IsEnabled set, regardless
        // of which of that level's checks are on.
        var heading = new[]
        {
            rules.Heading.Level1,
            rules.Heading.Level2,
            rules.Heading.Level3,
            rules.Heading.Level4,
            rules.Heading.Level5,
            rules.Heading.Level6
        }.Any(level => level.IsEnabled);

        var table = rules.Table.CheckFontName ||
                    rules.Table.CheckFontSize ||
                    rules.Table.CheckFontColor ||
                    rules.Table.CheckBold ||
                    rules.Table.CheckLineSpacing ||
                    rules.Table.CheckHorizontalAlignment ||
                    rules.Table.CheckVerticalAlignment ||
                    rules.Table.CheckSpaceBefore ||
                    rules.Table.CheckSpaceAfter ||
                    rules.Table.CheckFirstLineIndent ||
                    rules.Table.CheckTableAlignment ||
                    rules.Table.DisallowShading ||
                    rules.Table.DisallowTableShading ||
                    rules.Table.DisallowColoredText ||
                    rules.Table.DisallowItalic ||
                    rules.Table.DisallowUnderline ||
                    rules.Table.DisallowBorder ||
                    rules.Table.DisallowShadow;

        var image = rules.Image.CheckImagePolicy ||
                    rules.Image.CheckColorMode ||
                    rules.Image.CheckImageOverflow;

        var other = rules.Other.CheckEnglishPunctuation ||
                    rules.Other.CheckArabicDigits ||
                    rules.Other.CheckFullWidthLatinLetters ||
                    rules.Other.CheckFullWidthDigits ||
                    rules.Other.CheckArrowSymbols ||
                    rules.Other.CheckCircledNumbers ||
                    rules.Other.CheckRomanNumerals ||
                    rules.Other.CheckBulletSymbols ||
                    rules.Other.CheckMathematicalSymbols ||
                    rules.Other.CheckCurrencySymbols ||
                    rules.Other.CheckUnitSymbols ||
                    rules.Other.CheckCustomSpecialCharacters ||
                    rules.Other.CheckTinyFont ||
                    rules.Other.CheckSensitiveTerms ||
                    rules.Other.CheckTocFontName ||
                    rules.Other.CheckTocFontSize;

        // Entity detection on its own is enough for the set to count as having a rule.
        return basic || page || body || heading || table || image || other || rules.Entity.EnableEntityDetection;
    }

    /// <summary>
    /// Parses numeric text and tests it against inclusive bounds; null or blank text fails. After
    /// trimming, commas become dots and the text is parsed with the invariant culture, so "2,5"
    /// gives 2.5. NumberStyles.Number also accepts a leading sign, so "-1" parses but then fails
    /// any minimum of 0.
    /// </summary>
    private static bool IsNumberInRange(string? valueText, decimal minimum, decimal maximum)
    {
        if (string.IsNullOrWhiteSpace(valueText))
        {
            return false;
        }

        var normalized = valueText.Trim().Replace(',', '.');
        return decimal.TryParse(
                   normalized,
                   System.Globalization.NumberStyles.Number,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out var parsed) &&
               parsed >= minimum &&
               parsed <= maximum;
    }
}
