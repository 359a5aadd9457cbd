/*
 * Runs a fixed list of named pass/fail checks over the rule catalog, the handler registry,
 * settings serialization, profile migration, validation and normalization, and over an optional
 * regression audit result, then reports them as numbered lines. Run is the only public entry
 * point; each check either reads static catalogs directly or calls a private helper that builds
 * its own AuditRuleSet or fixture. Some checks feed later ones: the restored settings and the
 * migrated JSON are each reused by the check after them. The corrupt-file check writes into the
 * diagnostics directory, which Run creates first.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviRix.AuditSystem.Audit;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public static class RuleCoverageSelfCheckService
{
    public static RuleCoverageSelfCheckResult Run(string diagnosticsDirectory, AuditRunResult? regressionResult = null)
    {
        // Created up front because TestCorruptJsonPreserved writes its fixture file into this
        // directory; an existing directory is left as is.
        Directory.CreateDirectory(diagnosticsDirectory);
        // Ordered list of results; the order of Add calls becomes the numbering in Details.
        var checks = new List<(string Name, bool Passed)>();

        var coverage = RuleCoverageValidator.Validate();
        Add("RuleId唯一", RuleDefinitionCatalog.All.Select(item => item.RuleId).Distinct(StringComparer.Ordinal).Count() == RuleDefinitionCatalog.All.Count);
        Add("每个RuleId有中文名称", RuleDefinitionCatalog.All.All(item => !string.IsNullOrWhiteSpace(item.ChineseName)));
        Add("每个RuleId有分类", RuleDefinitionCatalog.All.All(item => !string.IsNullOrWhiteSpace(item.Category)));
        Add("每个RuleId有Handler", RuleDefinitionCatalog.All.All(item => RuleExecutionRegistry.RegisteredHandlerIds.Contains(item.AuditHandlerId)));
        // Passes only when the validator reports no problems and its UI control count equals the
        // hard-coded 165, so changing the set of bound controls fails this check until the number
        // is updated.
        Add("每个界面规则有RuleId", coverage.Passed && coverage.UiRuleControlCount == 165);
        // Each validator error becomes its own failed entry, so one coverage problem lowers both
        // PassedCount and the overall Passed flag.
        foreach (var error in coverage.Errors)
        {
            checks.Add(("覆盖诊断：" + error, false));
        }

        // TestSettingsSerialization always assigns restored, even when it returns false, so the
        // next check can read it; here it also confirms the CheckPageCount value survived the
        // round trip.
        Add("所有设置属性可保存", TestSettingsSerialization(out var restored) && restored.Basic.CheckPageCount);
        Add("所有设置属性可恢复", restored.Image.CheckImagePolicy && restored.Table.DisallowShading && restored.Table.DisallowTableShading);
        // The out result is reused on the next line, whose unknown-field check re-reads the
        // migrated JSON.
        Add("JSON旧版本迁移", TestLegacyMigration(out var migrationResult) && migrationResult.WasMigrated);
        Add("未知字段保留", TestUnknownFieldsRoundTrip(migrationResult.MigratedJson));
        Add("损坏JSON不覆盖", TestCorruptJsonPreserved(diagnosticsDirectory));
        Add("已删除规则不进入执行目录", TestRemovedRulesDisabled());

        // Each of these checks needs both an issue with the given RuleId in the regression run and
        // correct static wiring to the named handler; with a null regressionResult they all fail.
        Add("图片允许规则执行", HasIssueAndRoute(regressionResult, "IMAGE_ALLOWED", "IMAGE"));
        Add("图片颜色规则执行", HasIssueAndRoute(regressionResult, "IMAGE_COLOR_MODE", "IMAGE"));
        Add("表格底纹规则执行", HasIssueAndRoute(regressionResult, "TABLE.SHADING.DISALLOWED", "TABLE_FORMAT"));
        Add("英文标点规则执行", HasIssueAndRoute(regressionResult, "OTHER_ENGLISH_PUNCTUATION", "OTHER_REQUIREMENT"));
        Add("阿拉伯数字规则执行", HasIssueAndRoute(regressionResult, "OTHER_ARABIC_DIGIT", "OTHER_REQUIREMENT"));
        Add("全角字母规则执行", HasIssueAndRoute(regressionResult, "OTHER_FULLWIDTH_LATIN_LETTER", "OTHER_REQUIREMENT"));
        Add("全角数字规则执行", HasIssueAndRoute(regressionResult, "OTHER_FULLWIDTH_DIGIT", "OTHER_REQUIREMENT"));
        Add("箭头符号规则执行", HasIssueAndRoute(regressionResult, "OTHER_ARROW_SYMBOL", "OTHER_REQUIREMENT"));
        Add("带圈序号规则执行", HasIssueAndRoute(regressionResult, "OTHER_CIRCLED_NUMBER", "OTHER_REQUIREMENT"));
        Add("罗马数字规则执行", HasIssueAndRoute(regressionResult, "OTHER_ROMAN_NUMERAL", "OTHER_REQUIREMENT"));
        Add("项目符号规则执行", HasIssueAndRoute(regressionResult, "OTHER_BULLET_SYMBOL", "OTHER_REQUIREMENT"));
        Add("数学符号规则执行", HasIssueAndRoute(regressionResult, "OTHER_MATHEMATICAL_SYMBOL", "OTHER_REQUIREMENT"));
        Add("货币符号规则执行", HasIssueAndRoute(regressionResult, "OTHER_CURRENCY_SYMBOL", "OTHER_REQUIREMENT"));
        Add("单位符号规则执行", HasIssueAndRoute(regressionResult, "OTHER_UNIT_SYMBOL", "OTHER_REQUIREMENT"));
        Add("自定义特殊字符规则执行", HasIssueAndRoute(regressionResult, "OTHER_CUSTOM_SPECIAL_CHARACTER", "OTHER_REQUIREMENT"));
        Add("页数限制执行", HasIssueAndRoute(regressionResult, "DOCUMENT_PAGE_COUNT", "LAYOUT_ANALYSIS"));
        // The exclusion rules are judged by their execution records, not by issues, so they pass
        // when they ran and succeeded even if they reported nothing.
        Add("封面和目录排除", WasRuleExecuted(regressionResult, "DOCUMENT_COVER_EXCLUSION") && WasRuleExecuted(regressionResult, "DOCUMENT_TOC_EXCLUSION"));
        Add("页码位置", HasIssueAndRoute(regressionResult, "PAGE_NUMBER_POSITION", "PAGE_NUMBER"));
        Add("页码对齐", HasIssueAndRoute(regressionResult, "PAGE_NUMBER_ALIGNMENT", "PAGE_NUMBER"));
        Add("页码格式", HasIssueAndRoute(regressionResult, "PAGE_NUMBER_FORMAT", "PAGE_NUMBER"));
        Add("页码字体", HasIssueAndRoute(regressionResult, "PAGE_NUMBER_FONT", "PAGE_NUMBER"));
        Add("页码字号", HasIssueAndRoute(regressionResult, "PAGE_NUMBER_FONT_SIZE", "PAGE_NUMBER"));
        Add("斜体", HasIssueAndRoute(regressionResult, "BODY_ITALIC", "FORMATTING_PROHIBITION"));
        Add("下划线", HasIssueAndRoute(regressionResult, "BODY_UNDERLINE", "FORMATTING_PROHIBITION"));
        Add("边框", HasIssueAndRoute(regressionResult, "BODY_BORDER", "FORMATTING_PROHIBITION"));
        Add("底纹", HasIssueAndRoute(regressionResult, "BODY_SHADING", "FORMATTING_PROHIBITION"));
        Add("阴影", HasIssueAndRoute(regressionResult, "BODY_TEXT_EFFECTS", "FORMATTING_PROHIBITION"));
        Add("单个空格", HasIssueAndRoute(regressionResult, "OTHER_SINGLE_SPACE", "BASIC_REQUIREMENT"));
        Add("单个空行", HasIssueAndRoute(regressionResult, "OTHER_BLANK_LINE", "BASIC_REQUIREMENT"));
        // Requires at least one issue, so an empty run fails instead of passing vacuously; every
        // issue's RuleId must exist in the catalog.
        Add("新AuditIssue全部含RuleId", regressionResult != null &&
                                        regressionResult.Issues.Count > 0 &&
                                        regressionResult.Issues.All(item => RuleDefinitionCatalog.ById.ContainsKey(item.RuleId)));
        // Rules that can't locate text precisely and aren't system rules must at least accept a
        // Document or Section target.
        Add("文档级规则使用Document Locator", RuleDefinitionCatalog.All
            .Where(item => !item.SupportsPreciseLocation && !item.IsSystemRule)
            .All(item => item.SupportedTargetTypes.Contains("Document") || item.SupportedTargetTypes.Contains("Section")));
        // Passes if any single issue carries a usable span: a start of 0 or more and a length of
        // at least 1.
        Add("精准规则产生字符范围", regressionResult != null &&
                                   regressionResult.Issues.Any(item => item.IsPreciselyLocated && item.CharacterStart >= 0 && item.CharacterLength > 0));

        Add("单条规则失败不阻断其他规则", TestFailureIsolation());
        Add("规则耗时能够记录", TestDurationRecorded());
        Add("未实现规则会被覆盖检查发现", TestUnimplementedRuleDetected());
        Add("负数页边距被拒绝保存", TestInvalidMarginRejected());
        Add("页数上限必须大于0", TestInvalidPageLimitRejected());
        Add("实体词典去空并自动去重", TestSensitiveTermNormalization());
        Add("字体名称去除前后空格", TestFontNameNormalization());
        Add("页码起始值范围验证", TestPageNumberStartValidation());

        // Passed is true only when every entry passed; for example 40 of 41 passing yields Passed
        // false, PassedCount 40 and TotalCount 41.
        return new RuleCoverageSelfCheckResult
        {
            Passed = checks.All(item => item.Passed),
            PassedCount = checks.Count(item => item.Passed),
            TotalCount = checks.Count,
            Details = checks.Select((item, index) => $"{index + 1}. {item.Name}：{(item.Passed ? "通过" : "失败")}").ToArray()
        };

        // Local function that appends to the checks list captured from Run.
        void Add(string name, bool passed)
        {
            checks.Add((name, passed));
        }
    }

    /// <summary>
    /// Sets a few flags and values, round-trips the whole rule set through System.Text.Json, and
    /// passes only if every UI-bound settings path has its last segment present as a quoted JSON
    /// property name. For example "Other.CheckHiddenText" requires "CheckHiddenText" in the output;
    /// only names are checked, not values.
    /// </summary>
    private static bool TestSettingsSerialization(out AuditRuleSet restored)
    {
        var settings = new AuditRuleSet();
        settings.Basic.CheckPageCount = true;
        settings.Basic.MaximumPageCount = "30";
        settings.Image.CheckImagePolicy = true;
        settings.Image.ImagePolicy = "不允许图片";
        settings.Other.CheckSensitiveTerms = true;
        settings.Other.SensitiveTermsText = "甲\n乙";
        settings.Table.DisallowShading = true;
        settings.Table.DisallowTableShading = true;

        // Populate makes the deserializer fill nested objects already created by the constructor
        // instead of replacing them.
        var options = new JsonSerializerOptions
        {
            PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate
        };
        var json = JsonSerializer.Serialize(settings, options);
        // A JSON null falls back to a default rule set, so later checks see default values instead
        // of a null reference.
        restored = JsonSerializer.Deserialize<AuditRuleSet>(json, options) ?? new AuditRuleSet();

        // Distinct collapses paths that share a final segment across sections, so one occurrence
        // in the JSON satisfies all of them.
        var properties = RuleDefinitionCatalog.UiBindings
            .Select(item => item.SettingsPropertyPath.Split('.')[^1])
            .Distinct(StringComparer.Ordinal);
        return properties.All(propertyName => json.Contains($"\"{propertyName}\"", StringComparison.Ordinal));
    }

    /// <summary>
    /// Deserializes the migrated profile and writes it back; passes only if the two extra fields
    /// planted in the legacy fixture are still present after the rewrite.
    /// </summary>
    private static bool TestUnknownFieldsRoundTrip(string migratedJson)
    {
        var options = new JsonSerializerOptions { WriteIndented = true, PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate };
        var document = JsonSerializer.Deserialize<RuleProfileDocument>(migratedJson, options);
        var rewritten = JsonSerializer.Serialize(document, options);
        return rewritten.Contains("FutureTopField", StringComparison.Ordinal) &&
               rewritten.Contains("FutureImageField", StringComparison.Ordinal);
    }

    /// <summary>
    /// Switches on a long list of flags, normalizes, then requires that four rule ids are absent
    /// from the catalog and that those four matching flags were reset to false; the other flags set
    /// here are not inspected.
    /// </summary>
    private static bool TestRemovedRulesDisabled()
    {
        var settings = new AuditRuleSet();
        settings.Table.DisallowRowBreakAcrossPages = true;
        settings.Image.CheckLinkedImages = true;
        settings.Image.CheckAlternativeText = true;
        settings.Image.CheckImageTitle = true;
        settings.Image.CheckHeaderFooterImages = true;
        settings.Image.CheckPossibleLogo = true;
        settings.Image.CheckImageMetadata = true;
        settings.Other.CheckComments = true;
        settings.Other.CheckTrackedChanges = true;
        settings.Other.CheckHiddenText = true;
        settings.Other.CheckWhiteText = true;
        settings.Other.CheckTinyFont = true;
        settings.Other.CheckHyperlinks = true;
        settings.Other.CheckLocalFilePaths = true;
        settings.Other.CheckBookmarks = true;
        settings.Other.CheckFields = true;
        settings.Other.CheckFootnotesEndnotes = true;
        settings.Other.CheckTextBoxes = true;
        settings.Other.CheckAuthorProperty = true;
        settings.Other.CheckCompanyProperty = true;
        settings.Other.CheckLastSavedByProperty = true;
        settings.Other.CheckTemplatePath = true;
        settings.Other.CheckSensitiveTerms = true;
        settings.Other.CheckCoverIdentity = true;
        settings.Other.CheckTocUpdated = true;
        settings.Other.DisallowTocHyperlinks = true;
        settings.Other.CheckTocFontName = true;
        settings.Other.CheckTocFontSize = true;

        RuleSettingsNormalizer.Normalize(settings);
        return !RuleDefinitionCatalog.ById.ContainsKey("TABLE_ROW_BREAK") &&
               !RuleDefinitionCatalog.ById.ContainsKey("IMAGE_METADATA") &&
               !RuleDefinitionCatalog.ById.ContainsKey("OTHER_COMMENTS") &&
               !RuleDefinitionCatalog.ById.ContainsKey("OTHER_SENSITIVE_TERMS") &&
               !settings.Table.DisallowRowBreakAcrossPages &&
               !settings.Image.CheckImageMetadata &&
               !settings.Other.CheckComments &&
               !settings.Other.CheckSensitiveTerms;
    }

    /// <summary>
    /// Feeds a version 1.0 profile with older property names and two unknown fields to the
    /// migration service. It passes when the output declares schema 3.0 and contains the new image
    /// policy and global formatting sections.
    /// </summary>
    private static bool TestLegacyMigration(out RuleProfileMigrationResult result)
    {
        var legacy = """
        {
          "SchemaVersion": "1.0",
          "ProfileId": "11111111-1111-1111-1111-111111111111",
          "ProfileName": "迁移测试",
          "FutureTopField": 7,
          "Rules": {
            "Image": { "CheckAllowImages": true, "AllowImages": false, "FutureImageField": "keep" },
            "Other": { "CheckSensitiveWords": true, "SensitiveWords": "甲,乙" },
            "Table": { "CheckNoColorShading": true }
          }
        }
        """;
        result = RuleProfileMigrationService.MigrateJson(legacy);
        // The match expects exactly one space after the colon, so it depends on the migration
        // output's formatting.
        return result.MigratedJson.Contains("\"SchemaVersion\": \"3.0\"", StringComparison.Ordinal) &&
               result.MigratedJson.Contains("CheckImagePolicy", StringComparison.Ordinal) &&
               result.MigratedJson.Contains("GlobalFormattingProhibitions", StringComparison.Ordinal);
    }

    /// <summary>
    /// Writes a fixed invalid JSON file, records its SHA-256 hash, runs migration on it, and passes
    /// only if both the hash and the text are unchanged afterwards.
    /// </summary>
    private static bool TestCorruptJsonPreserved(string directory)
    {
        var path = Path.Combine(directory, "CorruptRuleProfile.json");
        // Overwrites any file left by an earlier run, so each check starts from the same bytes;
        // the encoder writes no byte order mark.
        File.WriteAllText(path, "{ invalid json; do not replace }", new System.Text.UTF8Encoding(false));
        var original = ComputeHash(path);
        try
        {
            // Only JsonException and InvalidDataException are swallowed; any other exception
            // escapes and aborts Run.
            RuleProfileMigrationService.MigrateFileIfRequired(path);
        }
        catch (JsonException)
        {
            // 返回错误是预期行为，但文件内容必须保持不变。
        }
        catch (InvalidDataException)
        {
            // 返回错误是预期行为，但文件内容必须保持不变。
        }

        return original == ComputeHash(path) &&
               File.ReadAllText(path, System.Text.Encoding.UTF8) == "{ invalid json; do not replace }";
    }

    /// <summary>
    /// A rule counts as connected when it is in the catalog, marked implemented, mapped to the
    /// expected handler, that handler is registered, and at least one UI binding refers to it.
    /// </summary>
    private static bool IsRuleConnected(string ruleId, string handlerId)
    {
        return RuleDefinitionCatalog.ById.TryGetValue(ruleId, out var definition) &&
               definition.IsImplemented &&
               definition.AuditHandlerId == handlerId &&
               RuleExecutionRegistry.RegisteredHandlerIds.Contains(handlerId) &&
               RuleDefinitionCatalog.UiBindings.Any(item => item.RuleId == ruleId);
    }

    /// <summary>
    /// Combines runtime evidence (an issue with this RuleId) with static wiring through
    /// IsRuleConnected; e.g. ("PAGE_NUMBER_FONT", "PAGE_NUMBER") fails if either part is missing.
    /// </summary>
    private static bool HasIssueAndRoute(AuditRunResult? result, string ruleId, string handlerId)
    {
        return result != null &&
               result.Issues.Any(item => item.RuleId == ruleId) &&
               IsRuleConnected(ruleId, handlerId);
    }

    private static bool WasRuleExecuted(AuditRunResult? result, string ruleId)
    {
        return result != null &&
               result.RuleExecutions.Any(item => item.RuleId == ruleId && item.WasExecuted && item.Succeeded);
    }

    /// <summary>
    /// Runs a handler that throws and then a second handler, expecting the first Execute to return
    /// false while the second still runs. After Complete, the result must flag the failure with the
    /// partial-failure status.
    /// </summary>
    private static bool TestFailureIsolation()
    {
        var settings = new AuditRuleSet();
        settings.Basic.CheckContinuousSpaces = true;
        settings.Other.CheckEnglishPunctuation = true;
        var result = new AuditRunResult();
        var registry = new RuleExecutionRegistry(settings, result);
        var continued = false;
        var failed = registry.Execute("BASIC_REQUIREMENT", () => throw new InvalidOperationException("synthetic rule failure"));
        var later = registry.Execute("OTHER_REQUIREMENT", () => continued = true);
        // Complete is called before the result is inspected, so the status and failure flag are
        // read after both executions are finished.
        registry.Complete();
        return !failed &&
               later &&
               continued &&
               result.HasRuleExecutionFailures &&
               result.ExecutionStatus == "部分规则执行失败";
    }

    /// <summary>
    /// Expects that running the BASIC_REQUIREMENT handler with CheckContinuousSpaces on immediately
    /// records a successful OTHER_SINGLE_SPACE execution with a duration of zero or more, without
    /// calling Complete.
    /// </summary>
    private static bool TestDurationRecorded()
    {
        var settings = new AuditRuleSet();
        settings.Basic.CheckContinuousSpaces = true;
        var result = new AuditRunResult();
        var registry = new RuleExecutionRegistry(settings, result);
        registry.Execute("BASIC_REQUIREMENT", () => { });
        return result.RuleExecutions.Any(item =>
            item.RuleId == "OTHER_SINGLE_SPACE" &&
            item.WasExecuted &&
            item.Succeeded &&
            item.DurationMilliseconds >= 0);
    }

    /// <summary>
    /// Builds a definition that is marked unimplemented and points at an unregistered handler, and
    /// expects the validator to report at least two errors for it.
    /// </summary>
    private static bool TestUnimplementedRuleDetected()
    {
        var syntheticDefinition = new RuleDefinition
        {
            RuleId = "TEST_UNIMPLEMENTED",
            ChineseName = "未实现测试规则",
            Description = "仅用于覆盖自检",
            Category = "其他要求",
            SettingsPropertyPath = "Other.CheckHiddenText",
            SettingsType = typeof(OtherRuleSettings),
            ValueType = typeof(bool),
            AuditHandlerId = "MISSING_HANDLER",
            IsImplemented = false,
            IsEnabled = _ => true
        };
        var errors = RuleCoverageValidator.FindDefinitionErrorsForTesting(new[] { syntheticDefinition });
        return errors.Count >= 2;
    }

    /// <summary>
    /// A negative top margin with its check enabled must make persistence validation fail.
    /// </summary>
    private static bool TestInvalidMarginRejected()
    {
        var settings = new AuditRuleSet();
        settings.Page.CheckTopMargin = true;
        settings.Page.TopMarginCm = "-1";
        return !AuditRuleValidationService.ValidateForPersistence(settings).IsValid;
    }

    /// <summary>
    /// A page limit of 0 with the page count check on must be rejected.
    /// </summary>
    private static bool TestInvalidPageLimitRejected()
    {
        var settings = new AuditRuleSet();
        settings.Basic.CheckPageCount = true;
        settings.Basic.MaximumPageCount = "0";
        return !AuditRuleValidationService.ValidateForPersistence(settings).IsValid;
    }

    /// <summary>
    /// The input mixes fullwidth comma and semicolons, a duplicate, an empty segment, a newline and
    /// stray spaces. After normalizing and parsing, the terms must be exactly 甲 then 乙, in that
    /// order.
    /// </summary>
    private static bool TestSensitiveTermNormalization()
    {
        var settings = new AuditRuleSet();
        settings.Entity.CustomTermsText = "甲， 甲；；乙\n ";
        RuleSettingsNormalizer.Normalize(settings);
        var terms = new SensitiveTermDictionaryService(null).ParseTerms(settings.Entity.CustomTermsText);
        return terms.SequenceEqual(new[] { "甲", "乙" });
    }

    /// <summary>
    /// Leading and trailing spaces must be trimmed from both the body and the table font names.
    /// </summary>
    private static bool TestFontNameNormalization()
    {
        var settings = new AuditRuleSet();
        settings.Body.FontName = "  宋体 ";
        settings.Table.FontName = " 黑体  ";
        RuleSettingsNormalizer.Normalize(settings);
        return settings.Body.FontName == "宋体" && settings.Table.FontName == "黑体";
    }

    /// <summary>
    /// With the page number format and start checks on, a start value of 0 must fail validation.
    /// </summary>
    private static bool TestPageNumberStartValidation()
    {
        var settings = new AuditRuleSet();
        settings.Basic.CheckPageNumberFormat = true;
        settings.Basic.CheckPageNumberStart = true;
        settings.Basic.PageNumberStart = "0";
        return !AuditRuleValidationService.ValidateForPersistence(settings).IsValid;
    }

    /// <summary>
    /// Returns the file's SHA-256 hash as uppercase hex; the using declarations close the stream on
    /// return, so the file isn't held open when it is later read back.
    /// </summary>
    private static string ComputeHash(string path)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(sha256.ComputeHash(stream));
    }
}
