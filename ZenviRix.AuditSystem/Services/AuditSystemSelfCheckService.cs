/*
 * Runs a structural self-check of the audit system through reflection and logs the outcome. It
 * first collects errors from RuleCoverageValidator. It then confirms that named public instance
 * properties exist on each rule-settings type, and that listed types expose public static methods
 * with given names; each audit service is checked for a method named Audit. Only existence by name
 * is tested and nothing is invoked, so the listed self-check services' Run methods are not
 * executed here and parameter lists are not compared. Every error is logged as a warning, a
 * success line is logged only when there are none, and the list is returned.
 */
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public static class AuditSystemSelfCheckService
{
    public static IReadOnlyList<string> Run()
    {
        var errors = new List<string>();
        // Coverage errors come first in the list, each with a prefix that sets them apart from the
        // reflection errors added below.
        var coverage = ZenviRix.AuditSystem.Audit.RuleCoverageValidator.Validate();
        errors.AddRange(coverage.Errors.Select(error => "规则覆盖：" + error));

        // These names are plain strings, so renaming a property still compiles and shows up only
        // here at run time, as a "<Type>.<Name>" error.
        CheckProperties<BasicRuleSettings>(
            errors,
            "CheckPageCount",
            "MaximumPageCount",
            "ExcludeCoverPages",
            "ExcludeTocPages",
            "CheckPageNumberFormat",
            "RequirePageNumber",
            "PageNumberArea",
            "PageNumberAlignment",
            "PageNumberFormat",
            "CheckPageNumberFont",
            "ExcludeCoverPageNumber",
            "CheckPageNumberStart");

        CheckProperties<BodyRuleSettings>(
            errors,
            "DisallowItalic",
            "DisallowUnderline",
            "DisallowBorder",
            "DisallowShading",
            "DisallowShadow");

        CheckProperties<HeadingLevelRuleSettings>(
            errors,
            "DisallowItalic",
            "DisallowUnderline",
            "DisallowBorder",
            "DisallowShading",
            "DisallowShadow");

        CheckProperties<TableRuleSettings>(
            errors,
            "DisallowShading",
            "DisallowTableShading",
            "DisallowColoredText",
            "DisallowRowBreakAcrossPages",
            "DisallowItalic",
            "DisallowUnderline",
            "DisallowBorder",
            "DisallowShadow");

        CheckProperties<ImageRuleSettings>(
            errors,
            "CheckImagePolicy",
            "ImagePolicy",
            "CheckColorMode",
            "ColorMode",
            "CheckImageOverflow",
            "CheckImageMetadata");

        CheckProperties<OtherRuleSettings>(
            errors,
            "CheckTinyFont",
            "TinyFontThreshold",
            "CheckSensitiveTerms",
            "SensitiveTermsText",
            "CheckFields",
            "CheckFootnotesEndnotes",
            "CheckTextBoxes",
            "CheckAuthorProperty",
            "CheckCompanyProperty",
            "CheckLastSavedByProperty",
            "CheckTemplatePath",
            "CheckCoverIdentity",
            "CheckTocUpdated",
            "DisallowTocHyperlinks",
            "CheckTocFontName",
            "CheckTocFontSize",
            "CheckEnglishPunctuation",
            "CheckArabicDigits",
            "CheckFullWidthLatinLetters",
            "CheckFullWidthDigits",
            "CheckArrowSymbols",
            "CheckCircledNumbers",
            "CheckRomanNumerals",
            "CheckBulletSymbols",
            "CheckMathematicalSymbols",
            "CheckCurrencySymbols",
            "CheckUnitSymbols",
            "CheckCustomSpecialCharacters");

        // Each of these types must expose a public static method named Audit; see
        // CheckAuditMethod.
        CheckAuditMethod(errors, typeof(PageLayoutAuditService));
        CheckAuditMethod(errors, typeof(BodyFormatAuditService));
        CheckAuditMethod(errors, typeof(HeadingFormatAuditService));
        CheckAuditMethod(errors, typeof(TableFormatAuditService));
        CheckAuditMethod(errors, typeof(FormattingProhibitionAuditService));
        CheckAuditMethod(errors, typeof(ImageAuditService));
        CheckAuditMethod(errors, typeof(BasicRequirementAuditService));
        CheckAuditMethod(errors, typeof(OtherRequirementAuditService));
        CheckAuditMethod(errors, typeof(StructuralAndMetadataAuditService));
        CheckAuditMethod(errors, typeof(PageNumberAuditService));

        CheckPublicStaticMethod(errors, typeof(WordLayoutAnalysisService), "AnalyzeAndApply");
        CheckPublicStaticMethod(errors, typeof(AuditHistoryService), "Save");
        CheckPublicStaticMethod(errors, typeof(OfflineLicenseService), "ValidateCurrentLicense");
        CheckPublicStaticMethod(errors, typeof(AppUpdateService), "CheckAsync");
        CheckPublicStaticMethod(errors, typeof(AuditRegressionTestService), "Run");
        CheckPublicStaticMethod(errors, typeof(DocumentAuditIndexBuilder), "Build");
        // From here on the method names come from nameof, so a renamed or removed Run breaks the
        // build instead of reaching this check. The string-literal names above are verified only
        // at run time.
        CheckPublicStaticMethod(errors, typeof(DocumentLocationSelfCheckService), nameof(DocumentLocationSelfCheckService.Run));
        CheckPublicStaticMethod(errors, typeof(CoreStabilitySelfCheckService), nameof(CoreStabilitySelfCheckService.Run));
        CheckPublicStaticMethod(errors, typeof(CharacterDetectionSelfCheckService), nameof(CharacterDetectionSelfCheckService.Run));
        CheckPublicStaticMethod(errors, typeof(EngineeringUnitTocWhitespaceSelfCheckService), nameof(EngineeringUnitTocWhitespaceSelfCheckService.Run));
        CheckPublicStaticMethod(errors, typeof(SuperscriptEffectiveFontSelfCheckService), nameof(SuperscriptEffectiveFontSelfCheckService.Run));
        CheckPublicStaticMethod(errors, typeof(VerticalAlignmentAndTableBlankSelfCheckService), nameof(VerticalAlignmentAndTableBlankSelfCheckService.Run));
        CheckPublicStaticMethod(errors, typeof(SuperscriptRuntimePathSelfCheckService), nameof(SuperscriptRuntimePathSelfCheckService.Run));
        CheckPublicStaticMethod(errors, typeof(WesternThemeFontSelfCheckService), nameof(WesternThemeFontSelfCheckService.Run));
        CheckPublicStaticMethod(errors, typeof(EastAsiaFontSlotSelfCheckService), nameof(EastAsiaFontSlotSelfCheckService.Run));
        CheckPublicStaticMethod(errors, typeof(LocalCharacterFormat123SelfCheckService), nameof(LocalCharacterFormat123SelfCheckService.Run));
        CheckPublicStaticMethod(errors, typeof(V13FormatEntityShadingSelfCheckService), nameof(V13FormatEntityShadingSelfCheckService.Run));
        CheckPublicStaticMethod(errors, typeof(EntityCheckboxLibraryLinkageSelfCheckService), nameof(EntityCheckboxLibraryLinkageSelfCheckService.Run));
        CheckPublicStaticMethod(errors, typeof(EntityCheckboxRuntimeAuditVerificationService), nameof(EntityCheckboxRuntimeAuditVerificationService.Run));

        // Each error becomes one warning, in the order it was added: coverage, properties, audit
        // methods, then the other methods.
        foreach (var error in errors)
        {
            AppLogService.WriteWarning("底层自检：" + error);
        }

        if (errors.Count == 0)
        {
            AppLogService.WriteInfo("底层自检通过：规则字段、审核服务、页码分析、历史、授权、更新和回归测试均已接通。");
        }

        return errors;
    }

    /// <summary>
    /// Uses GetProperty with public-instance binding and a case-sensitive name, so public
    /// properties declared on a base type also count. Each missing name adds one message, and the
    /// loop continues so that all missing names are reported.
    /// </summary>
    private static void CheckProperties<T>(ICollection<string> errors, params string[] propertyNames)
    {
        var type = typeof(T);
        foreach (var name in propertyNames)
        {
            if (type.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance) is null)
            {
                errors.Add($"{type.Name}.{name}不存在。");
            }
        }
    }

    /// <summary>
    /// nameof(PageLayoutAuditService.Audit) only supplies the string "Audit"; the same name is then
    /// looked up on whichever serviceType is passed in.
    /// </summary>
    private static void CheckAuditMethod(ICollection<string> errors, Type serviceType)
    {
        CheckPublicStaticMethod(errors, serviceType, nameof(PageLayoutAuditService.Audit));
    }

    /// <summary>
    /// Scans all public static methods and compares names ordinally instead of calling
    /// GetMethod(name), which throws AmbiguousMatchException when a name is overloaded. Here any
    /// overload, with any parameters, satisfies the check. Static methods inherited from a base
    /// type are not included, because FlattenHierarchy is not set.
    /// </summary>
    private static void CheckPublicStaticMethod(ICollection<string> errors, Type serviceType, string methodName)
    {
        var exists = serviceType
            .GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .Any(method => string.Equals(method.Name, methodName, StringComparison.Ordinal));
        if (!exists)
        {
            errors.Add($"{serviceType.Name}.{methodName}不存在。");
        }
    }
}
