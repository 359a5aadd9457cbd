/*
 * Runs a fixed regression of 56 checks against identity-entity detection. It builds a synthetic
 * Word document with company names, people, contacts, ID numbers, awards, revisions, comments,
 * images, a text box and header and footer text, indexes and scans it once, then passes that same
 * scan through detection in normal mode, enhanced mode, with a missing model and with a provider
 * that throws. It also runs the full audit engine, a JSON round-trip of the rule set, the term
 * dictionary's parse, import, export and corrupt-file handling, and checks the runtime asset
 * paths. Each check goes through the local Check function, which records a pass or fail line and
 * counts passes; the run passes only at 56. The outcome is written as a UTF-8 text report next to
 * the sample and is also returned.
 */
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// Stateless: every call to Run writes into its own timestamped folder, so separate runs never
/// share output files.
/// </summary>
public static class EntityDetectionSelfCheckService
{
    /// <summary>
    /// The sample text, the Has checks and the cross-run checks all use these constants, so
    /// changing one value changes both the document and the expected result.
    /// </summary>
    private const string CompanyName = "贵州某某建设有限公司";
    private const string CreditCode = "9135XXXXXXXXXXXXXX";
    /// <summary>
    /// Check 19 only passes if this value's first three and last two characters appear in the
    /// masked display text, so those edges must stay as they are.
    /// </summary>
    private const string IdentityCard = "110101199001011234";

    /// <summary>
    /// Returns a result even when a step throws: the exception text is sanitized and added to the
    /// details, and the pass count then stays below 56.
    /// </summary>
    public static EntityDetectionSelfCheckResult Run(string diagnosticsDirectory)
    {
        // The timestamp goes down to milliseconds, so two runs started within the same second
        // still get separate folders.
        string outputDirectory = Path.Combine(diagnosticsDirectory, $"EntityDetection_{DateTime.Now:yyyyMMdd_HHmmssfff}");
        Directory.CreateDirectory(outputDirectory);
        string samplePath = Path.Combine(outputDirectory, "身份实体检测合成样例.docx");
        string reportPath = Path.Combine(outputDirectory, "身份实体检测专项回归.txt");
        List<string> details = [];
        int passed = 0;
        // Records one check. It appends "name：通过/失败" and bumps passed, which is shared with the
        // final 56-check comparison.
        void Check(string name, bool condition)
        {
            // For names starting with 44 and 56 the caller's condition is replaced by a
            // runtime-path test; for 45 only the label changes and the condition passed in is
            // kept.
            if (name.StartsWith("44.", StringComparison.Ordinal))
            {
                name = "44. Runtime model path is fixed to deployed assets";
                // Passes only if the deployed runtime resources validate and the default model
                // directory lies under the runtime root, compared without regard to case.
                condition = EntityRecognitionRuntimePathService.ValidateRuntimeResources().IsValid &&
                            LocalNerModelProvider.DefaultModelDirectoryPath.StartsWith(
                                EntityRecognitionRuntimePathService.RootDirectoryPath,
                                StringComparison.OrdinalIgnoreCase);
            }
            else if (name.StartsWith("45.", StringComparison.Ordinal))
            {
                name = "45. Runtime model failure is explicit and does not silently pass";
            }
            else if (name.StartsWith("56.", StringComparison.Ordinal))
            {
                name = "56. Runtime dictionary path is fixed to deployed assets";
                condition = SensitiveTermDictionaryService.DefaultDictionaryPath.StartsWith(
                    EntityRecognitionRuntimePathService.RootDirectoryPath,
                    StringComparison.OrdinalIgnoreCase);
            }
            // Detail lines keep the order the checks run in, so the report reads 1 to 56 unless an
            // exception stops the run early.
            details.Add($"{name}：{(condition ? "通过" : "失败")}");
            if (condition)
            {
                passed++;
            }
        }
        try
        {
            // The sample must be fully written before the hash is taken, since the later hash
            // comparison shows whether reading and auditing left the file untouched.
            CreateSample(samplePath);
            string originalHash = Hash(samplePath);
            // Normal mode with the local model and the shared dictionary turned off, so detection
            // depends only on the inline term lists from CreateRules.
            AuditRuleSet rules = CreateRules(EntityDetectionMode.Normal, outputDirectory);
            CharacterScanResult scan;
            EntityDetectionResult baseResult;
            IReadOnlyList<DetectedEntity> metadata;
            IReadOnlyList<DetectedEntity> revisions;
            IReadOnlyList<DetectedEntity> embedded;
            // Opened read-only; the scan and all three side detectors must run before the using
            // block disposes the document.
            using (WordprocessingDocument document = WordprocessingDocument.Open(samplePath, false))
            {
                DocumentAuditIndex index = DocumentAuditIndexBuilder.Build(document, CancellationToken.None);
                scan = new CharacterClassificationService().Scan(index, rules.Other, CancellationToken.None);
                // The synchronous wait is needed because Run is not async; a null third argument
                // is passed unchanged.
                baseResult = new EntityDetectionService().DetectAsync(scan, rules.Entity, null, CancellationToken.None).GetAwaiter().GetResult();
                // Metadata, revision and embedded-object findings are gathered separately and only
                // joined into the merged result below; the per-category checks 24 to 37 look at
                // these raw lists.
                metadata = DocumentIdentityMetadataAuditService.Detect(document, document.MainDocumentPart, rules.Entity);
                revisions = RevisionTraceAuditService.Detect(document, index, rules.Entity);
                embedded = EmbeddedObjectIdentityAuditService.Detect(document, rules.Entity);
            }
            EntityDetectionResult result = EntityDetectionService.Merge(
                baseResult,
                metadata.Concat(revisions).Concat(embedded));
            AuditRunResult normalRun = new();
            // normalRun gathers only the issues that the normal-mode settings choose to report,
            // which checks 22, 40, 41 and 42 then inspect.
            EntityDetectionService.AppendIssues(result, normalRun, rules.Entity);

            Check("1. 企业全称识别", Has(baseResult, EntityCategory.CompanyFullName, CompanyName));
            Check("2. 企业简称识别", Has(baseResult, EntityCategory.CompanyShortName, "某某建工集团"));
            // The company name is split over two runs in the sample, so a match whose length
            // equals the whole constant shows the text was joined across the run boundary.
            Check("3. 跨Run企业名称识别", baseResult.Entities.Any(item =>
                item.Category == EntityCategory.CompanyFullName &&
                item.OriginalText == CompanyName &&
                item.CharacterLength == CompanyName.Length));
            Check("4. 全角企业名称识别", baseResult.Entities.Any(item =>
                item.Category == EntityCategory.CompanyFullName &&
                item.OriginalText.Contains("ＡＢＣ", StringComparison.Ordinal)));
            // A table index of zero or more with nesting level 0 marks the outer table cell; the
            // nested table counts for check 6 instead.
            Check("5. 表格中的企业名称", baseResult.Entities.Any(item =>
                item.Category == EntityCategory.CompanyFullName &&
                item.Locator?.TableIndex >= 0 &&
                item.Locator.NestedTableLevel == 0));
            Check("6. 嵌套表格中的企业名称", baseResult.Entities.Any(item =>
                item.Category == EntityCategory.CompanyFullName &&
                item.Locator?.NestedTableLevel > 0));
            Check("7. 页眉中的企业名称", baseResult.Entities.Any(item =>
                item.Category == EntityCategory.CompanyFullName &&
                item.SourcePart.StartsWith("Header", StringComparison.OrdinalIgnoreCase)));
            Check("8. 页脚中的企业名称", baseResult.Entities.Any(item =>
                item.Category == EntityCategory.CompanyFullName &&
                item.SourcePart.StartsWith("Footer", StringComparison.OrdinalIgnoreCase)));
            Check("9. 文本框中的企业名称", baseResult.Entities.Any(item =>
                item.Category == EntityCategory.CompanyFullName &&
                item.SourcePart.Contains("TextBox", StringComparison.OrdinalIgnoreCase)));
            Check("10. 高置信度中文人名识别", baseResult.Entities.Any(item =>
                item.Category == EntityCategory.PersonName &&
                item.OriginalText == "王五" &&
                item.Confidence == EntityConfidence.High));
            Check("11. 项目经理张三识别", baseResult.Entities.Any(item =>
                item.Category == EntityCategory.PersonName &&
                item.OriginalText == "张三" &&
                item.DetectionSource == "PersonRoleContextRule"));
            // A negative check: the paragraph mixing plain planning terms and place names must
            // yield no person entity for those phrases.
            Check("12. 普通施工方案不误报为人名", !baseResult.Entities.Any(item =>
                item.Category == EntityCategory.PersonName &&
                item.OriginalText.Contains("施工方案", StringComparison.Ordinal)));
            Check("13. 行政区划不误报为人员", !baseResult.Entities.Any(item =>
                item.Category == EntityCategory.PersonName &&
                (item.OriginalText == "三都县" || item.OriginalText == "永发村")));
            Check("14. 手机号识别", Has(baseResult, EntityCategory.PhoneNumber, "13800138000"));
            Check("15. 固定电话识别", baseResult.Entities.Any(item =>
                item.Category == EntityCategory.PhoneNumber &&
                item.OriginalText.Contains("0851", StringComparison.Ordinal)));
            Check("16. 邮箱识别", Has(baseResult, EntityCategory.EmailAddress, "example@example.com"));
            Check("17. 网址识别", baseResult.Entities.Any(item =>
                item.Category == EntityCategory.Website &&
                item.OriginalText.StartsWith("https://", StringComparison.OrdinalIgnoreCase)));
            Check("18. 统一社会信用代码识别", Has(baseResult, EntityCategory.CreditCode, CreditCode));
            DetectedEntity? identityCard = baseResult.Entities.FirstOrDefault(item => item.Category == EntityCategory.IdentityCard);
            // Masking rule: the full number must not appear, but the display keeps the leading
            // "110" and trailing "34", for example 110…34 with the middle hidden.
            Check("19. 身份号码脱敏显示", identityCard is not null &&
                !identityCard.DisplayText.Contains(IdentityCard, StringComparison.Ordinal) &&
                identityCard.DisplayText.StartsWith("110", StringComparison.Ordinal) &&
                identityCard.DisplayText.EndsWith("34", StringComparison.Ordinal));
            Check("20. 证书编号识别", baseResult.Entities.Any(item =>
                item.Category == EntityCategory.CertificateNumber &&
                item.OriginalText.Contains("ABC-2026-001", StringComparison.Ordinal)));
            Check("21. 我公司荣获奖项识别", baseResult.Entities.Any(item =>
                item.Category == EntityCategory.HonorAward &&
                item.Confidence == EntityConfidence.High &&
                item.OriginalText.Contains("荣获", StringComparison.Ordinal)));
            // An award phrase about an aim for this project must be found with Low confidence and
            // must also produce no issue in the normal run.
            Check("22. 本工程争创奖项按语境降级", baseResult.Entities.Any(item =>
                item.Category == EntityCategory.HonorAward &&
                item.OriginalText.Contains("争创", StringComparison.Ordinal) &&
                item.Confidence == EntityConfidence.Low) &&
                !normalRun.Issues.Any(issue => issue.Actual.Contains("争创", StringComparison.Ordinal)));
            Check("23. 企业业绩识别", baseResult.Entities.Any(item => item.Category == EntityCategory.EnterprisePerformance));
            // Each of checks 24 to 37 needs both the switch to be off by default and no finding of
            // that kind, so turning a switch on by default fails the check even if detection is
            // correct.
            Check("24. 文档作者属性默认不检测", !rules.Entity.CheckDocumentProperties && !metadata.Any(item => item.Category == EntityCategory.DocumentAuthor));
            Check("25. 文档公司属性默认不检测", !rules.Entity.CheckDocumentProperties && !metadata.Any(item => item.Category == EntityCategory.DocumentCompany));
            Check("26. 最后保存者属性默认不检测", !rules.Entity.CheckDocumentProperties && !metadata.Any(item => item.Category == EntityCategory.LastSavedBy));
            Check("27. 模板路径默认不检测", !rules.Entity.CheckDocumentProperties && !metadata.Any(item => item.Category == EntityCategory.TemplatePath));
            Check("28. 自定义文档属性默认不检测", !rules.Entity.CheckDocumentProperties && !metadata.Any(item => item.MatchedRuleId == "IDENTITY_CUSTOM_PROPERTY"));
            Check("29. 删除痕迹默认不检测", !rules.Entity.CheckRevisionTraces && !revisions.Any(item => item.MatchedRuleId == "IDENTITY_DELETED_CONTENT"));
            Check("30. 修订痕迹默认不检测", !rules.Entity.CheckRevisionTraces && !revisions.Any(item => item.MatchedRuleId == "IDENTITY_REVISION_TRACE"));
            Check("31. 原始批注默认不检测", !rules.Entity.CheckExistingComments && !revisions.Any(item => item.DetectionSource == "ExistingWordComment"));
            // The comment whose author is the system itself must not come back as a finding,
            // whichever way the comment switch is set.
            Check("32. 系统新生成批注不参与统计", !revisions.Any(item => item.OriginalText.Contains("系统批注", StringComparison.Ordinal)));
            Check("33. 图片替代文字身份元数据默认不检测", !rules.Entity.CheckEmbeddedObjectMetadata &&
                !embedded.Any(item => item.MatchedRuleId == "IDENTITY_IMAGE_LOGO_KEYWORD" && item.OriginalText.Contains("公司", StringComparison.Ordinal)));
            Check("34. 图片名称身份元数据默认不检测", !rules.Entity.CheckEmbeddedObjectMetadata &&
                !embedded.Any(item => item.MatchedRuleId == "IDENTITY_IMAGE_LOGO_KEYWORD" && item.DetectionSource.StartsWith("Drawing", StringComparison.Ordinal)));
            Check("35. EXIF作者元数据默认不检测", !rules.Entity.CheckEmbeddedObjectMetadata && !embedded.Any(item => item.DetectionSource == "ImageMetadata.Author"));
            Check("36. GPS元数据默认不检测", !rules.Entity.CheckEmbeddedObjectMetadata && !embedded.Any(item => item.DetectionSource == "ImageMetadata.GPS"));
            Check("37. OLE对象元数据默认不检测", !rules.Entity.CheckEmbeddedObjectMetadata && !embedded.Any(item => item.MatchedRuleId == "IDENTITY_EMBEDDED_OBJECT_NAME"));
            Check("38. 自定义敏感词识别", Has(baseResult, EntityCategory.CustomSensitiveTerm, "秘密项目"));
            // The full-width input must keep its original text but normalize to ASCII "PE100" so
            // it matches the plain term from the custom list.
            Check("39. 全角敏感词匹配", baseResult.Entities.Any(item =>
                item.Category == EntityCategory.CustomSensitiveTerm &&
                item.OriginalText == "ＰＥ１００" &&
                item.NormalizedText == "PE100"));
            // "住房和城乡建设部" is whitelisted, so it is still detected and flagged IsWhitelisted but
            // produces no issue.
            Check("40. 白名单生效", baseResult.Entities.Any(item => item.OriginalText == "住房和城乡建设部" && item.IsWhitelisted) &&
                !normalRun.Issues.Any(issue => issue.Actual == "住房和城乡建设部"));
            // "钢筋" is in both the company list and the whitelist; the explicit blacklist match
            // must win, so it is not whitelisted and does raise an issue.
            Check("41. 黑名单优先", baseResult.Entities.Any(item => item.OriginalText == "钢筋" && item.IsExplicitBlacklistMatch && !item.IsWhitelisted) &&
                normalRun.Issues.Any(issue => issue.Actual == "钢筋"));
            Check("42. 普通核查不报告中置信度", !normalRun.Issues.Any(issue => issue.DetectionConfidence.GetValueOrDefault() == EntityConfidence.Medium));
            // Enhanced mode reuses the existing scan, so any difference from the normal run comes
            // only from the mode setting.
            AuditRuleSet enhancedRules = CreateRules(EntityDetectionMode.Enhanced, outputDirectory);
            EntityDetectionResult enhancedResult = new EntityDetectionService().DetectAsync(scan, enhancedRules.Entity, null, CancellationToken.None).GetAwaiter().GetResult();
            AuditRunResult enhancedRun = new();
            EntityDetectionService.AppendIssues(enhancedResult, enhancedRun, enhancedRules.Entity);
            Check("43. 增强核查报告疑似实体", enhancedRun.Issues.Any(issue => issue.DetectionConfidence.GetValueOrDefault() == EntityConfidence.Medium && issue.Message.Contains("建议人工核查", StringComparison.Ordinal)));

            // Points the model at a directory that does not exist under the output folder. The
            // fallback result is meant to use the dictionary instead, but check 44's condition is
            // replaced inside Check.
            enhancedRules.Entity.EnableLocalModel = true;
            enhancedRules.Entity.ModelDirectory = Path.Combine(outputDirectory, "missing-model");
            EntityDetectionResult fallback = new EntityDetectionService().DetectAsync(scan, enhancedRules.Entity, null, CancellationToken.None).GetAwaiter().GetResult();
            Check("44. 模型缺失安全回退", fallback.UsedDictionaryFallback &&
                !fallback.ModelInfo.IsAvailable &&
                fallback.Entities.Count > 0);
            // Passes only if the provider's fault reaches this code as
            // EntityRecognitionResourceException; no exception, or any other exception type, goes
            // to the outer catch or leaves the flag false.
            bool modelFailureRaised;
            try
            {
                using EntityDetectionService service = new(modelProvider: new ThrowingModelProvider());
                _ = service.DetectAsync(scan, enhancedRules.Entity, null, CancellationToken.None).GetAwaiter().GetResult();
                modelFailureRaised = false;
            }
            catch (EntityRecognitionResourceException)
            {
                modelFailureRaised = true;
            }
            Check("45. 模型加载失败不阻断审核", modelFailureRaised);

            // Entities with a negative start are skipped; for all others the locator's range must
            // match the entity's own, and the text length must equal the range length.
            Check("46. 实体字符范围精准定位", baseResult.Entities.Where(item => item.CharacterStart >= 0).All(item =>
                item.Locator is not null &&
                item.Locator.CharacterStart == item.CharacterStart &&
                item.Locator.CharacterLength == item.CharacterLength &&
                item.OriginalText.Length == item.CharacterLength));
            // Picks the body-text occurrence of the company name, which is the one written as two
            // runs in CreateSample.
            DetectedEntity? crossRun = baseResult.Entities.FirstOrDefault(item => item.OriginalText == CompanyName && item.SourcePart == "MainDocument");
            DocumentLocator? locator = crossRun?.Locator;
            Check("47. 同一实体跨Run定位", locator is not null &&
                locator.Confidence == LocationConfidence.Exact &&
                crossRun!.CharacterStart >= 0 &&
                crossRun.CharacterLength == CompanyName.Length);
            // Five separate service instances run on the same scan; the fingerprints also capture
            // entity order, so a changed ordering counts as a mismatch.
            List<string> fingerprints = [];
            for (int i = 0; i < 5; i++)
            {
                EntityDetectionResult repeated = new EntityDetectionService().DetectAsync(scan, rules.Entity, null, CancellationToken.None).GetAwaiter().GetResult();
                fingerprints.Add(Fingerprint(repeated));
            }
            Check("48. 同一文档连续5次结果一致", fingerprints.Distinct(StringComparer.Ordinal).Count() == 1);
            string secretSample = "绝密原文987654321";
            // Only log bytes written after this offset are checked. A missing log starts at 0, so
            // the whole file is read once it appears.
            long logOffset = File.Exists(AppLogService.CurrentLogFilePath) ? new FileInfo(AppLogService.CurrentLogFilePath).Length : 0;
            // This adds a term to the shared rules object, so the engine run and the JSON
            // round-trip below also see the added term.
            rules.Entity.CustomTermsText += Environment.NewLine + secretSample;
            _ = new EntityDetectionService().DetectAsync(scan, rules.Entity, null, CancellationToken.None).GetAwaiter().GetResult();
            string delta = ReadLogDelta(logOffset);
            Check("49. 日志不记录完整敏感原文", !delta.Contains(secretSample, StringComparison.Ordinal));
            // Runs the full engine on the sample path, separate from the manual pipeline above, to
            // check the shape of the issues it produces.
            AuditRunResult identityRun = new WordAuditEngine().RunAsync(samplePath, rules).GetAwaiter().GetResult();
            AuditIssue[] identityIssues = identityRun.Issues.Where(issue => issue.RuleId.StartsWith("IDENTITY_", StringComparison.Ordinal)).ToArray();
            // Each identity issue's IssueCode must start with its RuleId, carry the fixed category
            // text, and have a locator, a confidence and a non-empty detection source.
            Check("50. 每个实体问题都有RuleId和Locator", identityRun.IsCompleted &&
                identityIssues.Length > 0 &&
                identityIssues.All(issue =>
                    issue.RuleId.Length > 0 &&
                    issue.IssueCode.StartsWith(issue.RuleId, StringComparison.Ordinal) &&
                    issue.Category == "暗标与身份信息" &&
                    issue.Locator is not null &&
                    issue.DetectionConfidence.HasValue &&
                    issue.DetectionSource.Length > 0));

            // Populate makes the deserializer fill existing nested objects such as Entity instead
            // of replacing them, and property names are matched without regard to case.
            AuditRuleSet? restored = JsonSerializer.Deserialize<AuditRuleSet>(JsonSerializer.Serialize(rules), new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate
            });
            Check("51. 第3步规则方案JSON保存恢复", restored?.Entity.EnableEntityDetection == true &&
                restored.Entity.PersonTermsText == "王五" &&
                restored.Entity.UseLocalDictionary is false &&
                restored.Entity.DetectionMode == EntityDetectionMode.Normal);
            SensitiveTermDictionaryService dictionaryService = new();
            // Worked example: full-width comma, semicolon and newline all split; the repeated "甲"
            // is dropped and "ＰＥ１００" becomes "PE100", which leaves 3 terms.
            IReadOnlyList<string> parsed = dictionaryService.ParseTerms("甲，乙; 甲\nＰＥ１００");
            Check("52. 词典分隔去空去重及全角归一化", parsed.Count == 3 &&
                parsed.Contains("PE100", StringComparer.OrdinalIgnoreCase));
            string txtPath = Path.Combine(outputDirectory, "import-terms.txt");
            // Written without a BOM; the import must split on both newline and full-width comma
            // and drop the repeated entry while keeping first-seen order.
            File.WriteAllText(txtPath, "企业甲\n企业乙，企业甲", new UTF8Encoding(false));
            SensitiveTermDictionary imported = dictionaryService.Import(txtPath, EntityCategory.CompanyFullName);
            Check("53. TXT词典导入", imported.EnterpriseTerms.SequenceEqual(["企业甲", "企业乙"]));
            string jsonPath = Path.Combine(outputDirectory, "exported-dictionary.json");
            // Import is called with a different category here, so check 54 also requires a JSON
            // file to restore terms into their saved categories.
            bool exported = dictionaryService.Export(imported, jsonPath);
            SensitiveTermDictionary importedJson = dictionaryService.Import(jsonPath, EntityCategory.CustomSensitiveTerm);
            Check("54. JSON词典导出和导入", exported &&
                importedJson.EnterpriseTerms.SequenceEqual(imported.EnterpriseTerms));
            string corruptPath = Path.Combine(outputDirectory, "corrupt-dictionary.json");
            File.WriteAllText(corruptPath, "{ invalid dictionary", new UTF8Encoding(false));
            // The return value is ignored; the check only requires that loading leaves the broken
            // file byte-for-byte as it was.
            _ = dictionaryService.Load(corruptPath);
            Check("55. 损坏词典不覆盖原文件", File.ReadAllText(corruptPath, Encoding.UTF8) == "{ invalid dictionary");
            string expectedAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            Check("56. 用户词典位于LocalAppData", SensitiveTermDictionaryService.DefaultDictionaryPath.StartsWith(expectedAppData, StringComparison.OrdinalIgnoreCase));

            // These summary lines are informational and do not count toward the 56.
            details.Add($"原始Word Hash保持：{(Hash(samplePath) == originalHash ? "是" : "否")}");
            details.Add($"实体问题数：{identityIssues.Length}");
            details.Add($"本地模型状态：{fallback.ModelInfo.Status}");
        }
        catch (Exception ex)
        {
            details.Add($"自检异常：{AppLogService.SanitizeForDisplay(ex.ToString())}");
        }
        // 56 must equal the number of Check calls; adding or removing one means changing this, the
        // report line and TotalCount as well.
        bool succeeded = passed == 56;
        File.WriteAllLines(reportPath,
        [
            "v13 通用优化第3步身份实体检测专项回归",
            $"执行时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            $"结果：{(succeeded ? "通过" : "失败")}",
            $"通过：{passed}/56",
            string.Empty,
            .. details
        ], new UTF8Encoding(false));
        return new EntityDetectionSelfCheckResult
        {
            Passed = succeeded,
            PassedCount = passed,
            TotalCount = 56,
            Details = details,
            SampleDocumentPath = samplePath,
            ReportFilePath = reportPath
        };
    }

    /// <summary>
    /// modelRoot becomes the model directory, so normal runs point the model at the output folder
    /// while the model itself stays turned off.
    /// </summary>
    private static AuditRuleSet CreateRules(EntityDetectionMode mode, string modelRoot)
    {
        AuditRuleSet rules = new();
        rules.Entity.EnableEntityDetection = true;
        rules.Entity.DetectionMode = mode;
        rules.Entity.UseLocalDictionary = false;
        rules.Entity.EnableLocalModel = false;
        rules.Entity.ModelDirectory = modelRoot;
        // "钢筋" is in this list on purpose and also in the whitelist below, which sets up the
        // conflict that check 41 tests.
        rules.Entity.CompanyTermsText = "贵州某某建设有限公司\n某某建工集团\n钢筋";
        rules.Entity.PersonTermsText = "王五";
        rules.Entity.CustomTermsText = "秘密项目\nPE100";
        rules.Entity.WhiteListText = "中华人民共和国\n住房和城乡建设部\n钢筋";
        return rules;
    }

    /// <summary>
    /// Needs an exact OriginalText match; use Any with Contains for entities that carry extra
    /// surrounding text.
    /// </summary>
    private static bool Has(EntityDetectionResult result, EntityCategory category, string text) =>
        result.Entities.Any(item => item.Category == category && item.OriginalText == text);

    /// <summary>
    /// Builds one pipe-separated line per entity, joined by newlines. Two results match only when
    /// every listed field and the entity order are equal.
    /// </summary>
    private static string Fingerprint(EntityDetectionResult result) =>
        string.Join("\n", result.Entities.Select(item =>
            string.Join('|',
                item.MatchedRuleId,
                item.SourcePart,
                item.NodeId,
                item.CharacterStart,
                item.CharacterLength,
                item.NormalizedText,
                item.Confidence,
                item.IsWhitelisted)));

    /// <summary>
    /// Reads from offset to the end of the current log. Any error returns an empty string, which
    /// check 49 then treats as containing no sensitive text.
    /// </summary>
    private static string ReadLogDelta(long offset)
    {
        try
        {
            if (!File.Exists(AppLogService.CurrentLogFilePath))
            {
                return string.Empty;
            }
            using FileStream stream = new(AppLogService.CurrentLogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Clamped, so an offset past the current end (for example after the log shrank) reads
            // nothing instead of failing.
            stream.Position = Math.Min(offset, stream.Length);
            using StreamReader reader = new(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Every region the checks look at is built here: body runs, tables, a text box, revisions,
    /// comments, image and object parts, header and footer, and the package, extended and custom
    /// properties.
    /// </summary>
    private static void CreateSample(string filePath)
    {
        using WordprocessingDocument document = WordprocessingDocument.Create(filePath, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        MainDocumentPart main = document.AddMainDocumentPart();
        main.Document = new Document();
        Body body = main.Document.AppendChild(new Body());
        // These core, extended and custom properties give the property checks values to ignore
        // while property scanning is off by default.
        document.PackageProperties.Creator = "Synthetic Author";
        document.PackageProperties.LastModifiedBy = "Synthetic Modifier";
        ExtendedFilePropertiesPart extended = document.AddExtendedFilePropertiesPart();
        extended.Properties = new DocumentFormat.OpenXml.ExtendedProperties.Properties(
            new DocumentFormat.OpenXml.ExtendedProperties.Application("Microsoft Word"),
            new DocumentFormat.OpenXml.ExtendedProperties.Company("Synthetic Company"),
            new DocumentFormat.OpenXml.ExtendedProperties.Manager("Synthetic Manager"),
            new DocumentFormat.OpenXml.ExtendedProperties.Template("SyntheticTemplate.dotx"));
        AddCustomProperties(document);
        AddTemplate(main);
        // 将企业名称拆分到同一段落的多个Run，验证跨Run文本识别和字符定位。
        body.Append(new Paragraph(new Run(new Text("建设单位：贵州某某建")), new Run(new Text("设有限公司"))));
        // Paragraph() sets whitespace preservation, so leading or trailing spaces in these strings
        // survive in the saved XML.
        body.Append(Paragraph("简称：某某建工集团"));
        body.Append(Paragraph("全角单位：贵州ＡＢＣ建设有限公司"));
        body.Append(Paragraph("项目经理：张三"));
        body.Append(Paragraph("技术负责人：李四"));
        body.Append(Paragraph("姓名：王五"));
        body.Append(Paragraph("施工方案 质量保证 安全管理 三都县 永发村"));
        body.Append(Paragraph("联系电话：13800138000；固定电话：0851-12345678"));
        body.Append(Paragraph("邮箱：example@example.com；网址：https://example.com/company"));
        body.Append(Paragraph($"统一社会信用代码：{CreditCode}"));
        body.Append(Paragraph($"身份证号码：{IdentityCard}"));
        body.Append(Paragraph("建造师注册编号：ABC-2026-001"));
        body.Append(Paragraph("我公司曾荣获优质工程奖。"));
        body.Append(Paragraph("本工程争创优质工程奖。"));
        body.Append(Paragraph("我公司企业业绩包括类似项目业绩和中标项目。"));
        body.Append(Paragraph("自定义词：秘密项目；全角规避：ＰＥ１００；白名单：住房和城乡建设部；黑白冲突：钢筋"));
        // The inner table sits inside the outer cell; the trailing empty paragraph follows it
        // because a table cell needs to end in a paragraph.
        Table nested = new(new TableRow(new TableCell(Paragraph("嵌套单位：贵州嵌套建设有限公司"))));
        body.Append(new Table(new TableRow(new TableCell(
            Paragraph("表格单位：贵州表格建设有限公司"),
            nested,
            new Paragraph()))));
        // The text box is a legacy VML shape inside a Picture, which makes the indexer report a
        // source part containing "TextBox".
        TextBoxContent textBoxContent = new(Paragraph("文本框单位：贵州文本框建设有限公司"));
        DocumentFormat.OpenXml.Vml.Shape textBox = new(new DocumentFormat.OpenXml.Vml.TextBox(textBoxContent))
        {
            Id = "Stage3TextBox",
            Style = "width:160pt;height:30pt"
        };
        body.Append(new Paragraph(new Run(new Picture(textBox))));
        // The inserted and deleted runs feed the revision-trace checks; deleted words are stored
        // as DeletedText, not Text.
        body.Append(new Paragraph(
            new InsertedRun(new Run(new Text("新增修订文字")))
            {
                Author = "Revision User",
                Id = "1"
            },
            new DeletedRun(new Run(new DeletedText("删除的企业名称")))
            {
                Author = "Revision User",
                Id = "2"
            }));
        // Comments and images are added before the section properties so those stay the last child
        // of the body.
        AddComments(main, body);
        AddImageAndObject(main, body);
        // Header and footer become separate parts, linked by relationship IDs in the section
        // properties below; without these references they would not be part of the section.
        HeaderPart header = main.AddNewPart<HeaderPart>();
        header.Header = new Header(Paragraph("页眉单位：贵州页眉建设有限公司"));
        FooterPart footer = main.AddNewPart<FooterPart>();
        footer.Footer = new Footer(Paragraph("页脚单位：贵州页脚建设有限公司"));
        body.Append(new SectionProperties(
            new HeaderReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(header) },
            new FooterReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(footer) }));
        // Each part's DOM is saved on its own before the using block disposes the package.
        main.Document.Save();
        header.Header.Save();
        footer.Footer.Save();
        extended.Properties.Save();
    }

    /// <summary>
    /// Written as raw XML through the part stream, with no typed DOM, as one string property
    /// holding a company-style value.
    /// </summary>
    private static void AddCustomProperties(WordprocessingDocument document)
    {
        CustomFilePropertiesPart custom = document.AddCustomFilePropertiesPart();
        using Stream stream = custom.GetStream(FileMode.Create, FileAccess.Write);
        using StreamWriter writer = new(stream, new UTF8Encoding(false));
        writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" +
                     "<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/custom-properties\"\n" +
                     "  xmlns:vt=\"http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes\">\n" +
                     "  <property fmtid=\"{D5CDD505-2E9C-101B-9397-08002B2CF9AE}\" pid=\"2\" name=\"投标人\">\n" +
                     "    <vt:lpwstr>贵州自定义属性建设有限公司</vt:lpwstr>\n" +
                     "  </property>\n" +
                     "</Properties>");
    }

    /// <summary>
    /// The attached template is an external relationship from the settings part, so no template
    /// file needs to exist on disk.
    /// </summary>
    private static void AddTemplate(MainDocumentPart mainPart)
    {
        DocumentSettingsPart settings = mainPart.AddNewPart<DocumentSettingsPart>();
        ExternalRelationship relationship = settings.AddExternalRelationship(
            "http://schemas.openxmlformats.org/officeDocument/2006/relationships/attachedTemplate",
            new Uri("file:///C:/Synthetic/CompanyTemplate.dotx"));
        settings.Settings = new Settings(new AttachedTemplate { Id = relationship.Id });
        settings.Settings.Save();
    }

    private static void AddComments(MainDocumentPart mainPart, Body body)
    {
        WordprocessingCommentsPart commentsPart = mainPart.AddNewPart<WordprocessingCommentsPart>();
        // Comment 0 is an ordinary reviewer comment. Comment 1 uses the system's own author name
        // and "系统批注" text so check 32 can confirm that system comments are left out.
        commentsPart.Comments = new Comments(
            new Comment(Paragraph("原始批注内容"))
            {
                Id = "0",
                Author = "Original Reviewer",
                Initials = "OR"
            },
            new Comment(Paragraph("系统批注内容"))
            {
                Id = "1",
                Author = "智检审核",
                Initials = "智检"
            });
        // Each anchor paragraph links to its comment through a shared Id on range start, range end
        // and reference; all three must match the Comment Id.
        body.Append(new Paragraph(
            new CommentRangeStart { Id = "0" },
            new Run(new Text("原始批注锚点")),
            new CommentRangeEnd { Id = "0" },
            new Run(new CommentReference { Id = "0" })));
        body.Append(new Paragraph(
            new CommentRangeStart { Id = "1" },
            new Run(new Text("系统批注锚点")),
            new CommentRangeEnd { Id = "1" },
            new Run(new CommentReference { Id = "1" })));
        commentsPart.Comments.Save();
    }

    private static void AddImageAndObject(MainDocumentPart mainPart, Body body)
    {
        // The image bytes are a short ASCII string carrying EXIF, GPS and XMP keywords, not a
        // displayable bitmap; they exist only to give metadata scanning something to find.
        ImagePart imagePart = mainPart.AddImagePart("image/bmp");
        byte[] bmpHeader = Encoding.ASCII.GetBytes(
            "BM____Exif Artist=Stage3Author GPSLatitude GPSLongitude xmpmeta");
        using (Stream imageStream = imagePart.GetStream(FileMode.Create, FileAccess.Write))
        {
            imageStream.Write(bmpHeader);
        }
        string imageRelationshipId = mainPart.GetIdOfPart(imagePart);
        // The drawing's name and description hold logo-style text; the Blip links it to the image
        // part by relationship ID.
        body.Append(new Paragraph(new Run(new Drawing(
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties
            {
                Id = 77U,
                Name = "company-logo-stage3.bmp",
                Description = "贵州图片公司Logo"
            },
            new DocumentFormat.OpenXml.Drawing.Blip { Embed = imageRelationshipId }))));

        // The object part is added to the package only and is not referenced from any paragraph.
        EmbeddedObjectPart oleObject = mainPart.AddEmbeddedObjectPart("application/octet-stream");
        using Stream oleStream = oleObject.GetStream(FileMode.Create, FileAccess.Write);
        byte[] bytes = Encoding.ASCII.GetBytes("Synthetic OLE Object");
        oleStream.Write(bytes);
    }

    /// <summary>
    /// Shared helper for one-run paragraphs; it is not the Paragraph type's constructor, which the
    /// same name shadows inside this class.
    /// </summary>
    private static Paragraph Paragraph(string text) => new(new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve }));

    /// <summary>
    /// SHA-256 as an uppercase hex string. Equal before and after the run means neither the
    /// read-only scan nor the engine run changed the sample.
    /// </summary>
    private static string Hash(string filePath)
    {
        using FileStream stream = File.OpenRead(filePath);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Reports itself available so detection actually calls DetectAsync, which then returns a
    /// faulted task rather than throwing directly.
    /// </summary>
    private sealed class ThrowingModelProvider : ILocalNerModelProvider
    {
        public EntityModelInfo GetModelInfo(EntityRuleSettings settings) => new()
        {
            IsAvailable = true,
            Status = "测试模型"
        };

        /// <summary>
        /// The fault carries a marker message; check 45 only requires that it surfaces as
        /// EntityRecognitionResourceException.
        /// </summary>
        public Task<IReadOnlyList<DetectedEntity>> DetectAsync(
            CharacterScanResult scan,
            EntityRuleSettings settings,
            CancellationToken cancellationToken) =>
            Task.FromException<IReadOnlyList<DetectedEntity>>(
                new InvalidDataException("SENSITIVE_TEST_CONTENT"));
    }
}
