/*
 * Upgrades a saved rule-profile JSON document to the schema version in CurrentSchemaVersion,
 * either from a string or from a file on disk. MigrateJson parses the text into a mutable JsonNode
 * tree and makes sure a Rules object and its sections exist. It then copies legacy property names
 * onto current ones, turns old booleans into text policies, folds per-section formatting bans into
 * one Basic.GlobalFormattingProhibitions block, rewrites late workflow steps, and stamps version
 * and identity fields. The helpers report edits through a shared ref flag and add readable lines
 * to a shared mapping list. MigrateFileIfRequired writes to disk only when that flag comes back
 * true.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 规则方案 v1.3 兼容迁移服务。
/// 旧版 JSON 右侧多数表达为布尔值，这里统一转换为更贴近审核意图的业务语义。
/// </summary>
public static class RuleProfileMigrationService
{
    /// <summary>
    /// Written to SchemaVersion on each run; a source whose SchemaVersion string already equals
    /// this value and needs no other edit comes back with WasMigrated false.
    /// </summary>
    public const string CurrentSchemaVersion = "3.0";
    public const string CurrentApplicationVersion = "0.13.0";

    /// <summary>
    /// Returns the MigrateJson result without writing when nothing needed migration. Otherwise the
    /// original is first copied to a backup, and the new text is written to a temporary file that
    /// is then moved over the original. A failure while writing the temporary file leaves the
    /// original untouched.
    /// </summary>
    public static RuleProfileMigrationResult MigrateFileIfRequired(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // The whole file is read as UTF-8, so parse errors from MigrateJson propagate before any
        // backup is made.
        var result = MigrateJson(File.ReadAllText(filePath, Encoding.UTF8));
        if (!result.WasMigrated)
            return result;

        // The backup name appends a local timestamp down to milliseconds, e.g. profile.json
        // becomes profile.json.v13-migration-<yyyyMMddHHmmssfff>.bak.
        var backupPath = filePath + ".v13-migration-" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".bak";
        // overwrite: false makes the copy throw if a backup with the same name exists, so an
        // earlier backup is never replaced and the migration stops before writing.
        File.Copy(filePath, backupPath, overwrite: false);
        var temporaryPath = filePath + ".migration.tmp";
        try
        {
            // Written without a byte-order mark.
            File.WriteAllText(temporaryPath, result.MigratedJson, new UTF8Encoding(false));
            // Replaces the original only after the full text is on disk.
            File.Move(temporaryPath, filePath, overwrite: true);
        }
        catch
        {
            // Removes the partial temporary file and rethrows; the backup created above stays in
            // place.
            if (File.Exists(temporaryPath))
                File.Delete(temporaryPath);
            throw;
        }

        AppLogService.WriteInfo(
            $"规则方案迁移完成：File={Path.GetFileName(filePath)};" +
            $"Schema={result.SourceSchemaVersion}->{result.TargetSchemaVersion};" +
            $"Mappings={result.AppliedMappings.Count}");
        // A new result is built instead of returning the MigrateJson result, so the caller also
        // receives the backup path.
        return new RuleProfileMigrationResult
        {
            WasMigrated = true,
            SourceSchemaVersion = result.SourceSchemaVersion,
            TargetSchemaVersion = result.TargetSchemaVersion,
            MigratedJson = result.MigratedJson,
            BackupFilePath = backupPath,
            AppliedMappings = result.AppliedMappings
        };
    }

    /// <summary>
    /// Works entirely in memory and never touches disk. Each step only fills in missing values or
    /// maps aliases onto absent targets, and the global formatting step returns early once its
    /// block exists, so running this again over its own output adds no further changes.
    /// </summary>
    public static RuleProfileMigrationResult MigrateJson(string sourceJson)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceJson);
        // A literal JSON null yields the InvalidDataException; a root that is an array or a scalar
        // makes AsObject throw instead.
        var root = JsonNode.Parse(sourceJson)?.AsObject()
            ?? throw new InvalidDataException("规则方案 JSON 根节点无效。");
        var mappings = new List<string>();
        // The version is read before any edits and is reported as the source version. A non-string
        // value in either field is ignored, and a profile with neither field is labelled v12.
        var version = ReadText(root, "SchemaVersion") ?? ReadText(root, "RuleVersion") ?? "v12";
        var changed = false;

        // A Rules value that is not an object is treated like a missing one and gets replaced
        // below.
        var rules = root["Rules"] as JsonObject;
        if (rules is null)
        {
            rules = new JsonObject();
            // Collects root-level section objects into a new Rules object; sections absent at the
            // root are skipped and get created empty by EnsureObject further down.
            foreach (var ruleName in new[] { "Basic", "Page", "Body", "Heading", "Table", "Image", "Other" })
            {
                // DeepClone is needed because a JsonNode can belong to only one parent; the
                // root-level originals are left in place.
                if (root[ruleName] is not null)
                    rules[ruleName] = root[ruleName]!.DeepClone();
            }
            root["Rules"] = rules;
            mappings.Add("根级规则节点 -> Rules");
            changed = true;
        }

        // Each section is fetched or created before its aliases run, so every helper below
        // receives a JsonObject.
        var image = EnsureObject(rules, "Image", ref changed);
        // Aliases run before the boolean conversion, so a mapped legacy check flag is kept and not
        // overwritten by the default true set below.
        MapAlias(image, "CheckImagePolicy", mappings, ref changed, "CheckAllowImages", "CheckImagesAllowed", "EnableImagePolicy");
        if (image["ImagePolicy"] is null && TryReadBoolean(image, out var allowImages, "AllowImages", "ImagesAllowed"))
        {
            // Example: AllowImages false with no ImagePolicy gives ImagePolicy 不允许图片 and, if no
            // check flag was mapped, CheckImagePolicy true. Only real JSON booleans are read, and
            // the first name holding one wins.
            image["ImagePolicy"] = allowImages ? "允许图片" : "不允许图片";
            if (image["CheckImagePolicy"] is null)
                image["CheckImagePolicy"] = true;
            mappings.Add("AllowImages -> ImagePolicy");
            changed = true;
        }

        MapAlias(image, "CheckColorMode", mappings, ref changed, "CheckImageColor", "CheckColorImages", "EnableColorMode");
        if (image["ColorMode"] is null && TryReadBoolean(image, out var allowColor, "AllowColorImages", "ColorImagesAllowed"))
        {
            // Same pattern for colour: AllowColorImages true becomes 允许彩色图片 and false becomes
            // 仅允许黑白图片.
            image["ColorMode"] = allowColor ? "允许彩色图片" : "仅允许黑白图片";
            if (image["CheckColorMode"] is null)
                image["CheckColorMode"] = true;
            mappings.Add("AllowColorImages -> ColorMode");
            changed = true;
        }

        // The first present alias wins, so a profile with both CheckExif and CheckGpsMetadata
        // takes only CheckExif's value.
        MapAlias(image, "CheckImageMetadata", mappings, ref changed, "CheckExif", "CheckExifXmp", "CheckGpsMetadata", "CheckImageAuthorCopyright");

        var table = EnsureObject(rules, "Table", ref changed);
        // Table.DisallowShading must exist before MigrateGlobalFormattingProhibitions reads it, so
        // the table, body and basic alias steps have to stay ahead of that call.
        MapAlias(table, "DisallowShading", mappings, ref changed, "CheckNoColorShading", "DisallowColoredShading", "NoTableShading");

        var other = EnsureObject(rules, "Other", ref changed);
        MapAlias(other, "CheckTinyFont", mappings, ref changed, "CheckMinimumFontSize", "CheckSmallFont");
        MapAlias(other, "TinyFontThreshold", mappings, ref changed, "MinimumFontSize", "SmallFontThreshold");
        MapAlias(other, "CheckSensitiveTerms", mappings, ref changed, "CheckSensitiveWords", "EnableSensitiveTerms");
        MapAlias(other, "SensitiveTermsText", mappings, ref changed, "SensitiveWords", "SensitiveWordText", "CustomSensitiveTerms");
        MapAlias(other, "CheckFields", mappings, ref changed, "CheckFieldCodes", "CheckWordFields");
        // Footnote and endnote flags are OR-ed: CheckFootnotes false plus CheckEndnotes true gives
        // CheckFootnotesEndnotes true and the mapping line CheckFootnotes+CheckEndnotes ->
        // CheckFootnotesEndnotes.
        MapCombinedBoolean(other, "CheckFootnotesEndnotes", mappings, ref changed, "CheckFootnotes", "CheckEndnotes");
        MapAlias(other, "CheckTextBoxes", mappings, ref changed, "CheckTextBox", "CheckShapeText");
        MapAlias(other, "CheckAuthorProperty", mappings, ref changed, "CheckDocumentAuthor", "CheckAuthor");
        MapAlias(other, "CheckCompanyProperty", mappings, ref changed, "CheckDocumentCompany", "CheckCompany");
        MapAlias(other, "CheckLastSavedByProperty", mappings, ref changed, "CheckLastSavedBy", "CheckLastModifier");
        MapAlias(other, "CheckTemplatePath", mappings, ref changed, "CheckAttachedTemplate", "CheckDocumentTemplate");
        MapAlias(other, "CheckEnglishPunctuation", mappings, ref changed, "CheckAsciiPunctuation", "CheckWesternPunctuation");
        MapAlias(other, "CheckArabicDigits", mappings, ref changed, "CheckDigits", "CheckHalfWidthDigits");
        MapAlias(other, "CheckFullWidthLatinLetters", mappings, ref changed, "CheckFullWidthLetters");
        MapAlias(other, "CheckFullWidthDigits", mappings, ref changed, "CheckWideDigits");
        MapAlias(other, "CheckArrowSymbols", mappings, ref changed, "CheckArrows");
        MapAlias(other, "CheckCircledNumbers", mappings, ref changed, "CheckCircledDigits");
        MapAlias(other, "CheckRomanNumerals", mappings, ref changed, "CheckRomanNumbers");
        MapAlias(other, "CheckBulletSymbols", mappings, ref changed, "CheckBullets");
        MapAlias(other, "CheckMathematicalSymbols", mappings, ref changed, "CheckMathSymbols");
        MapAlias(other, "CheckCurrencySymbols", mappings, ref changed, "CheckCurrencyCharacters");
        MapAlias(other, "CheckUnitSymbols", mappings, ref changed, "CheckEngineeringUnits");
        MapAlias(other, "CheckCustomSpecialCharacters", mappings, ref changed, "CheckSpecialCharacters");
        MapAlias(other, "CustomSpecialCharactersText", mappings, ref changed, "SpecialCharactersText");

        // Basic is created here if absent because the global prohibitions block is stored under
        // it.
        var basic = EnsureObject(rules, "Basic", ref changed);
        MapAlias(basic, "CheckPageCount", mappings, ref changed, "CheckMaximumPages", "CheckDocumentLength");
        MapAlias(basic, "MaximumPageCount", mappings, ref changed, "MaximumPages", "PageLimit");
        MapAlias(basic, "CheckPageNumberFormat", mappings, ref changed, "CheckPageNumbers", "EnablePageNumberRules");
        MapAlias(basic, "CheckContinuousSpaces", mappings, ref changed, "CheckSingleSpace", "CheckSpaces");
        MapAlias(basic, "CheckContinuousBlankLines", mappings, ref changed, "CheckSingleBlankLine", "CheckBlankLines");

        var body = EnsureObject(rules, "Body", ref changed);
        // These Check/No names map onto the Disallow names that BuildLegacyScope reads and
        // ClearLegacyFormattingProperties later removes.
        MapAlias(body, "DisallowItalic", mappings, ref changed, "CheckItalic", "NoItalic");
        MapAlias(body, "DisallowUnderline", mappings, ref changed, "CheckUnderline", "NoUnderline");
        MapAlias(body, "DisallowBorder", mappings, ref changed, "CheckBorder", "NoBorder");
        MapAlias(body, "DisallowShading", mappings, ref changed, "CheckShading", "NoShading");
        MapAlias(body, "DisallowShadow", mappings, ref changed, "CheckShadow", "NoShadow");

        var heading = EnsureObject(rules, "Heading", ref changed);
        MigrateHeadingStyleMappings(heading, mappings, ref changed);
        // Runs after the heading defaults and all body and table aliases, so the scopes it builds
        // see the mapped Disallow values.
        MigrateGlobalFormattingProhibitions(basic, body, heading, table, mappings, ref changed);
        MigrateLegacyWorkflowState(root, mappings, ref changed);

        // Each SetIf call returns its own change, which is OR-ed into the flag so earlier edits
        // are not lost.
        changed |= SetIfDifferent(root, "SchemaVersion", CurrentSchemaVersion);
        changed |= SetIfDifferent(root, "ApplicationVersion", CurrentApplicationVersion);
        // ProfileId, ProfileName and the timestamps are added only when absent; an existing value
        // of any JSON type is kept.
        changed |= SetIfMissing(root, "ProfileId", Guid.NewGuid().ToString());
        changed |= SetIfMissing(root, "ProfileName", "迁移的规则方案");
        // CreatedAt and UpdatedAt get the same round-trip (O) timestamp when both are missing.
        var now = DateTimeOffset.Now.ToString("O");
        changed |= SetIfMissing(root, "CreatedAt", now);
        changed |= SetIfMissing(root, "UpdatedAt", now);
        // MigratedJson is serialized even when nothing changed; MigrateFileIfRequired does not
        // write it in that case.
        return new RuleProfileMigrationResult
        {
            WasMigrated = changed,
            SourceSchemaVersion = version,
            TargetSchemaVersion = CurrentSchemaVersion,
            MigratedJson = root.ToJsonString(JsonOptions),
            AppliedMappings = mappings
        };
    }

    /// <summary>
    /// Returns the named child object. A missing or non-object value (array, string, null) is
    /// replaced with a new empty object, and the change is flagged.
    /// </summary>
    private static JsonObject EnsureObject(JsonObject parent, string name, ref bool changed)
    {
        if (parent[name] is JsonObject value) return value;
        value = new JsonObject();
        parent[name] = value;
        changed = true;
        return value;
    }

    /// <summary>
    /// For heading levels 1 to 6, fills missing recognition switches with defaults and turns each
    /// level's RecognitionValue into a StyleMappings entry.
    /// </summary>
    private static void MigrateHeadingStyleMappings(JsonObject heading, ICollection<string> mappings, ref bool changed)
    {
        // A StyleMappings value that is not an array is replaced by an empty one.
        if (heading["StyleMappings"] is not JsonArray mappingsForWrite)
        {
            mappingsForWrite = [];
            heading["StyleMappings"] = mappingsForWrite;
            changed = true;
        }

        var migrated = false;
        for (var level = 1; level <= 6; level++)
        {
            // Levels without an object are skipped; no level object is created here.
            if (heading[$"Level{level}"] is not JsonObject rule) continue;
            // The legacy value is trimmed; a missing or non-string value becomes empty and adds no
            // mapping.
            var legacyValue = ReadText(rule, "RecognitionValue")?.Trim() ?? string.Empty;
            if (rule["UseWordStyleMappings"] is null)
            {
                rule["UseWordStyleMappings"] = true;
                changed = true;
            }
            if (rule["UseOutlineLevel"] is null)
            {
                rule["UseOutlineLevel"] = true;
                changed = true;
            }
            if (rule["UseNumberingLevel"] is null)
            {
                rule["UseNumberingLevel"] = false;
                changed = true;
            }
            if (rule["UseNumberingPattern"] is null)
            {
                rule["UseNumberingPattern"] = false;
                changed = true;
            }
            if (rule["MappedStylesText"] is null)
            {
                // Without a legacy value the default lists two style names separated by a newline,
                // e.g. level 2 gets 标题 2 and Heading2.
                rule["MappedStylesText"] = legacyValue.Length > 0 ? legacyValue : $"标题 {level}\nHeading{level}";
                changed = true;
            }

            // Skips adding when an entry with the same StyleId (case-insensitive) and level
            // already exists. Example: Level2 RecognitionValue " Heading 2 " adds {StyleId:
            // Heading 2, StyleName: Heading 2, HeadingLevel: 2}; a rerun finds that entry and adds
            // nothing.
            if (legacyValue.Length > 0 && !mappingsForWrite.Any(node =>
                node is JsonObject mapping
                && string.Equals(ReadText(mapping, "StyleId"), legacyValue, StringComparison.OrdinalIgnoreCase)
                && mapping["HeadingLevel"]?.GetValue<int>() == level))
            {
                mappingsForWrite.Add(new JsonObject
                {
                    ["StyleId"] = legacyValue,
                    ["StyleName"] = legacyValue,
                    ["HeadingLevel"] = level
                });
                migrated = true;
                changed = true;
            }
        }

        if (heading["RecognitionSettings"] is null)
        {
            heading["RecognitionSettings"] = new JsonObject
            {
                ["ReportUnknownHeadingCandidates"] = true,
                ["TreatUnknownHeadingAsBody"] = false
            };
            changed = true;
        }

        // Only one summary line is added, however many levels contributed.
        if (migrated)
            mappings.Add("旧标题RecognitionValue -> 多级标题样式映射列表");
    }

    /// <summary>
    /// Merges the body, heading and table formatting bans into one
    /// Basic.GlobalFormattingProhibitions object, keeping each area's own scope, and then strips
    /// the legacy flags from those areas.
    /// </summary>
    private static void MigrateGlobalFormattingProhibitions(
        JsonObject basic,
        JsonObject body,
        JsonObject heading,
        JsonObject table,
        ICollection<string> mappings,
        ref bool changed)
    {
        // An existing block means this step already ran. Returning here keeps reruns from
        // rebuilding the block from legacy flags that have since been removed.
        if (basic["GlobalFormattingProhibitions"] is JsonObject) return;

        var bodyScope = BuildLegacyScope(body);
        var tableScope = BuildLegacyScope(table, includeColoredText: true);
        var headingScope = BuildHeadingLegacyScope(heading);
        // All three scopes are included whether or not they are enabled; a disabled scope has
        // all-false flags and does not affect the OR below.
        JsonObject[] enabledScopes = [bodyScope, headingScope, tableScope];
        // Each global flag is true when any area bans it, and each ApplyTo flag follows that
        // area's IsEnabled. Example: if only the body bans italic, then DisallowItalic and
        // ApplyToBody are true, and ApplyToHeading and ApplyToTable are false.
        var globalScope = new JsonObject
        {
            ["UseGlobalRules"] = true,
            ["DisallowBold"] = enabledScopes.Any(scope => ReadBoolean(scope, "DisallowBold")),
            ["DisallowItalic"] = enabledScopes.Any(scope => ReadBoolean(scope, "DisallowItalic")),
            ["DisallowUnderline"] = enabledScopes.Any(scope => ReadBoolean(scope, "DisallowUnderline")),
            ["DisallowCharacterBorder"] = enabledScopes.Any(scope => ReadBoolean(scope, "DisallowCharacterBorder")),
            ["DisallowParagraphBorder"] = enabledScopes.Any(scope => ReadBoolean(scope, "DisallowParagraphBorder")),
            ["DisallowCharacterShading"] = enabledScopes.Any(scope => ReadBoolean(scope, "DisallowCharacterShading")),
            ["DisallowParagraphShading"] = enabledScopes.Any(scope => ReadBoolean(scope, "DisallowParagraphShading")),
            ["DisallowShadow"] = enabledScopes.Any(scope => ReadBoolean(scope, "DisallowShadow")),
            ["DisallowOutline"] = enabledScopes.Any(scope => ReadBoolean(scope, "DisallowOutline")),
            ["DisallowEmboss"] = enabledScopes.Any(scope => ReadBoolean(scope, "DisallowEmboss")),
            ["DisallowImprint"] = enabledScopes.Any(scope => ReadBoolean(scope, "DisallowImprint")),
            ["DisallowGlow"] = enabledScopes.Any(scope => ReadBoolean(scope, "DisallowGlow")),
            ["DisallowReflection"] = enabledScopes.Any(scope => ReadBoolean(scope, "DisallowReflection")),
            ["DisallowColoredText"] = enabledScopes.Any(scope => ReadBoolean(scope, "DisallowColoredText")),
            ["DisallowSpecialTextEffects"] = enabledScopes.Any(scope => ReadBoolean(scope, "DisallowSpecialTextEffects")),
            ["ApplyToBody"] = ReadBoolean(bodyScope, "IsEnabled"),
            ["ApplyToHeading"] = ReadBoolean(headingScope, "IsEnabled"),
            ["ApplyToTable"] = ReadBoolean(tableScope, "IsEnabled"),
            ["ApplyToChartText"] = false,
            ["ApplyToHeaderFooter"] = false,
            ["ApplyToTextBox"] = false,
            ["Body"] = bodyScope,
            ["Heading"] = headingScope,
            ["Table"] = tableScope,
            ["ChartText"] = EmptyScope(),
            ["HeaderFooter"] = EmptyScope(),
            ["TextBox"] = EmptyScope()
        };
        basic["GlobalFormattingProhibitions"] = globalScope;

        // Clearing happens after the scopes are built, because building them reads these same
        // properties.
        ClearLegacyFormattingProperties(body);
        ClearLegacyFormattingProperties(table, includeColoredText: true);
        // Heading bans sit on the individual level objects, so each level is cleared rather than
        // the heading section itself.
        for (var level = 1; level <= 6; level++)
        {
            if (heading[$"Level{level}"] is JsonObject headingRule)
                ClearLegacyFormattingProperties(headingRule);
        }

        // Counts how many of the three scopes differ by serialized content. Example: the body bans
        // italic while heading and table ban nothing, giving 2, which selects the longer message
        // noting that the areas keep separate scopes.
        var distinctEnabledScopeCount = enabledScopes
            .Select(scope => scope.ToJsonString())
            .Distinct(StringComparer.Ordinal)
            .Count();
        mappings.Add(distinctEnabledScopeCount > 1
            ? "页面级禁止格式 -> 全局禁止格式（按正文/标题/表格分别保留作用范围；冲突未相互覆盖）"
            : "页面级禁止格式 -> 全局禁止格式");
        // A change is always flagged once the block is built.
        changed = true;
    }

    /// <summary>
    /// Combines the level 1 to 6 scopes into one heading scope, where an effect is banned if any
    /// level bans it.
    /// </summary>
    private static JsonObject BuildHeadingLegacyScope(JsonObject heading)
    {
        List<JsonObject> levelScopes = [];
        for (var level = 1; level <= 6; level++)
        {
            if (heading[$"Level{level}"] is JsonObject rule)
                levelScopes.Add(BuildLegacyScope(rule));
        }

        // No level objects gives an all-false scope.
        if (levelScopes.Count == 0) return EmptyScope();
        var merged = EmptyScope();
        foreach (var property in EffectPropertyNames)
            merged[property] = levelScopes.Any(level => ReadBoolean(level, property));
        // IsEnabled is recomputed from the merged effects rather than copied from a level.
        merged["IsEnabled"] = EffectPropertyNames.Any(property => ReadBoolean(merged, property));
        return merged;
    }

    /// <summary>
    /// Expands the six legacy flags, or seven with colored text, into fifteen effect flags. Border
    /// and shading each split into character and paragraph flags. Shadow also drives outline,
    /// emboss, imprint, glow, reflection and special text effects.
    /// </summary>
    private static JsonObject BuildLegacyScope(JsonObject owner, bool includeColoredText = false)
    {
        var disallowBold = ReadBoolean(owner, "DisallowBold");
        var disallowItalic = ReadBoolean(owner, "DisallowItalic");
        var disallowUnderline = ReadBoolean(owner, "DisallowUnderline");
        var disallowBorder = ReadBoolean(owner, "DisallowBorder");
        var disallowShading = ReadBoolean(owner, "DisallowShading");
        var disallowShadow = ReadBoolean(owner, "DisallowShadow");
        // Colored text is read only when includeColoredText is set, which only the table scope
        // does.
        var disallowColoredText = includeColoredText && ReadBoolean(owner, "DisallowColoredText");
        return new JsonObject
        {
            ["IsEnabled"] = disallowBold || disallowItalic || disallowUnderline || disallowBorder
                || disallowShading || disallowShadow || disallowColoredText,
            ["DisallowBold"] = disallowBold,
            ["DisallowItalic"] = disallowItalic,
            ["DisallowUnderline"] = disallowUnderline,
            ["DisallowCharacterBorder"] = disallowBorder,
            ["DisallowParagraphBorder"] = disallowBorder,
            ["DisallowCharacterShading"] = disallowShading,
            ["DisallowParagraphShading"] = disallowShading,
            ["DisallowShadow"] = disallowShadow,
            ["DisallowOutline"] = disallowShadow,
            ["DisallowEmboss"] = disallowShadow,
            ["DisallowImprint"] = disallowShadow,
            ["DisallowGlow"] = disallowShadow,
            ["DisallowReflection"] = disallowShadow,
            ["DisallowColoredText"] = disallowColoredText,
            ["DisallowSpecialTextEffects"] = disallowShadow
        };
    }

    /// <summary>
    /// Gives all flags false and IsEnabled false, because an empty object holds no true values.
    /// </summary>
    private static JsonObject EmptyScope() => BuildLegacyScope(new JsonObject());

    /// <summary>
    /// Only a JSON boolean true counts; a string such as "true", a number, null or a missing key
    /// reads as false.
    /// </summary>
    private static bool ReadBoolean(JsonObject owner, string name)
        => owner[name] is JsonValue value && value.TryGetValue<bool>(out var result) && result;

    /// <summary>
    /// Removes the legacy keys; keys that are absent are simply skipped by Remove.
    /// </summary>
    private static void ClearLegacyFormattingProperties(JsonObject owner, bool includeColoredText = false)
    {
        foreach (var property in new[]
        {
            "DisallowBold", "DisallowItalic", "DisallowUnderline", "DisallowBorder", "DisallowShading", "DisallowShadow"
        })
        {
            owner.Remove(property);
        }

        if (includeColoredText)
            owner.Remove("DisallowColoredText");
    }

    /// <summary>
    /// The fifteen effect flags that BuildLegacyScope emits, excluding IsEnabled; used when merging
    /// heading levels.
    /// </summary>
    private static readonly string[] EffectPropertyNames =
    [
        "DisallowBold", "DisallowItalic", "DisallowUnderline", "DisallowCharacterBorder", "DisallowParagraphBorder",
        "DisallowCharacterShading", "DisallowParagraphShading", "DisallowShadow", "DisallowOutline", "DisallowEmboss",
        "DisallowImprint", "DisallowGlow", "DisallowReflection", "DisallowColoredText", "DisallowSpecialTextEffects"
    ];

    /// <summary>
    /// An integer of 4 or more, or the string Step5 or Output in any case, is replaced. An integer
    /// CurrentStep becomes 3, and everything else becomes the string Step4. Example: CurrentStep 4
    /// becomes 3, WorkflowStep 6 becomes "Step4", and LastStep "output" becomes "Step4".
    /// </summary>
    private static void MigrateLegacyWorkflowState(JsonObject root, ICollection<string> mappings, ref bool changed)
    {
        foreach (var propertyName in new[] { "CurrentStep", "WorkflowStep", "LastStep" })
        {
            if (root[propertyName] is not JsonValue value) continue;
            if ((value.TryGetValue<int>(out var intValue) && intValue >= 4)
                || (value.TryGetValue<string>(out var stringValue)
                    && (string.Equals(stringValue, "Step5", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(stringValue, "Output", StringComparison.OrdinalIgnoreCase))))
            {
                root[propertyName] = propertyName == "CurrentStep" && value.TryGetValue<int>(out _) ? 3 : "Step4";
                // The mapping text is the same whatever the original value was.
                mappings.Add($"{propertyName}: Step5 -> Step4");
                changed = true;
            }
        }
    }

    /// <summary>
    /// Copies the first present alias onto target when target is absent. Aliases are tried in
    /// order, an alias holding literal null counts as absent, and the alias keys are left in place.
    /// </summary>
    private static void MapAlias(JsonObject owner, string target, ICollection<string> mappings, ref bool changed, params string[] aliases)
    {
        if (owner[target] is not null) return;
        foreach (var alias in aliases)
        {
            if (owner[alias] is null) continue;
            // DeepClone is needed because the value also stays under the alias.
            owner[target] = owner[alias]!.DeepClone();
            mappings.Add($"{alias} -> {target}");
            changed = true;
            return;
        }
    }

    /// <summary>
    /// Sets target to the OR of every alias holding a JSON boolean. Non-boolean aliases are
    /// ignored, and if none is found nothing is written.
    /// </summary>
    private static void MapCombinedBoolean(JsonObject owner, string target, ICollection<string> mappings, ref bool changed, params string[] aliases)
    {
        if (owner[target] is not null) return;
        var found = false;
        var value = false;
        foreach (var alias in aliases)
        {
            if (owner[alias] is JsonValue node && node.TryGetValue<bool>(out var current))
            {
                found = true;
                value |= current;
            }
        }
        if (!found) return;
        owner[target] = value;
        // The mapping line lists all aliases, including those that were absent.
        mappings.Add(string.Join("+", aliases) + " -> " + target);
        changed = true;
    }

    /// <summary>
    /// Returns the first boolean found among the names, in order; with no match, value is false.
    /// </summary>
    private static bool TryReadBoolean(JsonObject owner, out bool value, params string[] names)
    {
        foreach (var name in names)
        {
            if (owner[name] is JsonValue node && node.TryGetValue<bool>(out value))
                return true;
        }
        value = false;
        return false;
    }

    /// <summary>
    /// Returns null for a missing key, a null value or a non-string value.
    /// </summary>
    private static string? ReadText(JsonObject owner, string name)
        => owner[name] is JsonValue value && value.TryGetValue<string>(out var result) ? result : null;

    /// <summary>
    /// An existing non-string value never equals the target and is therefore overwritten.
    /// </summary>
    private static bool SetIfDifferent(JsonObject owner, string name, string value)
    {
        if (ReadText(owner, name) == value) return false;
        owner[name] = value;
        return true;
    }

    /// <summary>
    /// Treats an explicit JSON null like a missing key.
    /// </summary>
    private static bool SetIfMissing(JsonObject owner, string name, string value)
    {
        if (owner[name] is not null) return false;
        owner[name] = value;
        return true;
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
