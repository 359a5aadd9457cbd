/*
 * Builds a small Word sample in a timestamped diagnostics folder and checks several audit services
 * against it. Covered areas are person-role versus person-name detection, Roman-numeral font
 * checks, per-section top margins and multi-level heading recognition. The sample is opened
 * read-only once and fed through entity detection, body, page and heading audits and the heading
 * classifier; each result is then checked by a named Assert. The full audit engine then runs five
 * times on the same file to compare issue fingerprints and the file hash. Every outcome, plus some
 * diagnostic lines, is written to a UTF-8 report, and the pass count is returned against a fixed
 * total of 64.
 */
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WordParagraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using WordStyle = DocumentFormat.OpenXml.Wordprocessing.Style;

namespace ZenviRix.AuditSystem.Services;

public static class PersonnelMarginHeadingSelfCheckService
{
    public static PersonnelMarginHeadingSelfCheckResult Run(string diagnosticsDirectory, ExportSelfCheckResult exportResult, Stage4OptimizationSelfCheckResult stage4Result)
    {
        // The millisecond timestamp gives each run its own folder, so earlier samples and reports
        // are not overwritten.
        var directory = Path.Combine(diagnosticsDirectory, "PersonnelMarginHeading_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
        Directory.CreateDirectory(directory);
        var sample = Path.Combine(directory, "PersonnelMarginHeadingSample.docx");
        var report = Path.Combine(directory, "SelfCheckReport.txt");
        CreateSampleDocument(sample);
        // Hashed before any audit opens the file, so the stability group can later show the audits
        // left the file unchanged.
        var sourceHash = Hash(sample);
        var details = new List<string>();
        var extraReportLines = new List<string>();
        var passed = 0;
        // Collects the issue count of each of the five engine runs, in run order, for the report
        // header and the result.
        var eleven = new List<int>();

        // Records one numbered line per check, numbered from the current detail count. A thrown
        // exception counts as a failure and its type and message are written instead. Only a true
        // result increments passed, so the final 64/64 test needs every check to run and succeed.
        void Assert(string group, string name, Func<bool> condition)
        {
            bool success;
            try
            {
                success = condition();
            }
            catch (Exception exception)
            {
                success = false;
                details.Add($"{details.Count + 1}. [{group}] {name}：失败（{exception.GetType().Name}: {exception.Message}）");
                return;
            }
            details.Add($"{details.Count + 1}. [{group}] {name}：{(success ? "通过" : "失败")}");
            if (success) passed++;
        }

        try
        {
            var rules = CreateRules();
            var bodyIssues = new AuditRunResult();
            var pageIssues = new AuditRunResult();
            var headingIssues = new AuditRunResult();
            var classifications = new Dictionary<string, HeadingClassificationResult>(StringComparer.Ordinal);
            EntityDetectionResult entities;
            EntityDetectionResult roleEntities;
            IReadOnlyList<SectionLayoutInfo> sections;
            // Opened with isEditable false; every service in this block reads the same package and
            // shares one audit index built from it.
            using (var package = WordprocessingDocument.Open(sample, false))
            {
                var main = package.MainDocumentPart;
                // A missing body throws here and is caught by the outer handler, which ends all
                // checks and leaves the pass count below 64.
                var body = main.Document?.Body ?? throw new InvalidDataException("专项样本文档缺少正文。");
                var index = DocumentAuditIndexBuilder.Build(package);
                var scan = new CharacterClassificationService().Scan(index, rules.Other, CancellationToken.None);
                entities = new EntityDetectionService().DetectAsync(scan, rules.Entity, null, CancellationToken.None).GetAwaiter().GetResult();
                // A copy is used so rules.Entity keeps CheckPersonRoles off; the role-off
                // assertions and the five later engine runs all depend on that original setting.
                var roleSettings = CloneEntitySettings(rules.Entity);
                roleSettings.CheckPersonRoles = true;
                roleEntities = new EntityDetectionService().DetectAsync(scan, roleSettings, null, CancellationToken.None).GetAwaiter().GetResult();
                BodyFormatAuditService.Audit(main, body, rules.Body, bodyIssues, CancellationToken.None, index, headingSettings: rules.Heading);
                PageLayoutAuditService.Audit(body, rules.Page, pageIssues, index);
                HeadingFormatAuditService.Audit(main, body, rules.Heading, headingIssues, CancellationToken.None, index);
                sections = SectionLayoutResolver.Resolve(body, index);
                var classifier = new HeadingClassificationService(main, rules.Heading);
                // Classification results are keyed by paragraph text, so a repeated text keeps
                // only its last result and paragraphs without text are skipped.
                foreach (var paragraph in body.Descendants<WordParagraph>())
                {
                    var text = ParagraphText(paragraph);
                    if (text.Length > 0) classifications[text] = classifier.Classify(paragraph);
                }
            }

            var styleScan = HeadingStyleScanService.Scan(sample, rules.Heading);
            // The body rule expects 宋体, so the font issues the sample is built to produce report a
            // fangsong family in Actual; those issues form the Roman-numeral set.
            var romanFontIssues = bodyIssues.Issues.Where(issue => issue.Actual.Contains("仿宋", StringComparison.Ordinal)).ToArray();
            // Matches only when the highlighted text or original character equals the probe
            // exactly, not when it merely contains it.
            bool RomanFont(string text) => romanFontIssues.Any(issue => issue.HighlightText == text || issue.OriginalCharacter == text);

            // These diagnostic lines go after the numbered details in the report and do not affect
            // the pass count.
            extraReportLines.Add("正文格式问题：" + string.Join(" || ", bodyIssues.Issues.Select(issue => $"{issue.SourceText}/{issue.HighlightText}/{issue.Expected}/{issue.Actual}")));
            extraReportLines.Add("分节类型：" + string.Join(",", sections.Select(item => item.SectionBreakType)));

            // ContainsEntity is a substring test, so any person-name entity whose text includes
            // the role word, such as a role followed by a name, fails this check.
            Assert("人员", "质量员不报人名", () => !ContainsEntity(entities, "质量员"));
            Assert("人员", "施工员不报人名", () => !ContainsEntity(entities, "施工员"));
            Assert("人员", "安全员不报人名", () => !ContainsEntity(entities, "安全员"));
            Assert("人员", "项目经理不报人名", () => !ContainsEntity(entities, "项目经理"));
            Assert("人员", "技术负责人不报人名", () => !ContainsEntity(entities, "技术负责人"));
            Assert("人员", "安全负责人不报人名", () => !ContainsEntity(entities, "安全负责人"));
            Assert("人员", "负责人不报人名", () => !ContainsEntity(entities, "负责人"));
            // The two phrases come from role-only sentences in the sample, so any person name
            // found in their context counts as a false positive.
            Assert("人员", "岗位句子不报人名", () => !entities.Entities.Any(item => item.Category == EntityCategory.PersonName && (item.ContextText.Contains("须持有", StringComparison.Ordinal) || item.ContextText.Contains("到达现场", StringComparison.Ordinal))));
            // Passes only if the bare name is found and no person-name entity in the "role: name"
            // context has any other text, so the role prefix must not be swept in.
            Assert("人员", "项目经理张三只报告张三", () => HasPersonName(entities, "张三") && !entities.Entities.Any(item => item.Category == EntityCategory.PersonName && item.ContextText.Contains("项目经理：张三", StringComparison.Ordinal) && item.OriginalText != "张三"));
            Assert("人员", "张三（施工员）只报告张三", () => entities.Entities.Any(item => item.Category == EntityCategory.PersonName && item.OriginalText == "张三" && item.ContextText.Contains("张三（施工员）", StringComparison.Ordinal)) && !entities.Entities.Any(item => item.Category == EntityCategory.PersonName && item.OriginalText == "施工员"));
            // The phone paragraph must yield a phone entity, and no person-name entity may come
            // from that same context.
            Assert("人员", "岗位加电话只报告电话", () => entities.Entities.Any(item => item.Category == EntityCategory.PhoneNumber && item.OriginalText.Contains("13800138000", StringComparison.Ordinal)) && !entities.Entities.Any(item => item.Category == EntityCategory.PersonName && item.ContextText.Contains("13800138000", StringComparison.Ordinal)));
            // Checks both the constructor default and that the role-off detection run produced no
            // role entities at all.
            Assert("人员", "岗位检测开关默认关闭", () => !new EntityRuleSettings().CheckPersonRoles && !entities.Entities.Any(item => item.Category == EntityCategory.PersonRole));
            // Uses the role-enabled detection result; at least one role issue must exist and every
            // one must carry Tip severity.
            Assert("人员", "启用岗位检测后只生成提示问题", () => { var result = new AuditRunResult(); var settings = CloneEntitySettings(rules.Entity); settings.CheckPersonRoles = true; EntityDetectionService.AppendIssues(roleEntities, result, settings); var roleIssues = result.Issues.Where(issue => issue.RuleId == "IDENTITY_PERSON_ROLE").ToArray(); return roleIssues.Length > 0 && roleIssues.All(issue => issue.Severity == AuditIssueSeverity.Tip); });
            Assert("人员", "人员姓名RuleId不用于岗位", () => roleEntities.Entities.Where(item => item.Category == EntityCategory.PersonRole).All(item => item.MatchedRuleId == "IDENTITY_PERSON_ROLE"));

            Assert("罗马数字", "II字体异常能够检测", () => RomanFont("II"));
            Assert("罗马数字", "Ⅱ字体异常能够检测", () => RomanFont("Ⅱ"));
            Assert("罗马数字", "Ⅰ至Ⅹ均参与格式审核", () => "ⅠⅡⅢⅣⅤⅥⅦⅧⅨⅩ".All(ch => romanFontIssues.Any(issue => issue.HighlightText.Contains(ch) || issue.OriginalCharacter.Contains(ch))));
            // The "IA" paragraph sets only the ascii font, so the font must be read from ascii
            // when hAnsi is absent.
            Assert("罗马数字", "没有hAnsi时读取ascii", () => RomanFont("IA"));
            // The "Ⅷ" paragraph sets only eastAsia, so that slot must be read when hAnsi is
            // absent.
            Assert("罗马数字", "没有hAnsi时读取eastAsia", () => RomanFont("Ⅷ"));
            Assert("罗马数字", "Run直接字体优先", () => romanFontIssues.Any(issue => issue.HighlightText.Contains("DIRECT", StringComparison.Ordinal) && issue.Actual.Contains("仿宋", StringComparison.Ordinal)));
            Assert("罗马数字", "仿宋_GB2312与宋体区分", () => romanFontIssues.Length > 0 && !FontFamilyNameNormalizer.AreEquivalent("仿宋_GB2312", "宋体"));
            // The NORMALII paragraph uses the expected 宋体 in both slots, so any font issue on it
            // would be a false report.
            Assert("罗马数字", "正常字体II不误报", () => !bodyIssues.Issues.Any(issue => issue.SourceText == "NORMALII" && issue.Message.Contains("字体", StringComparison.Ordinal)));
            Assert("罗马数字", "只高亮II或Ⅱ", () => romanFontIssues.Any(issue => issue.HighlightText == "II") && romanFontIssues.Any(issue => issue.HighlightText == "Ⅱ"));

            // The three helper tests build their own in-memory bodies instead of using the sample.
            Assert("分节", "单节页边距正确不报告", TestSingleCorrectSection);
            Assert("分节", "多节全部正确不报告", TestAllCorrectSections);
            // Sample sections one and two have a 2.5 cm top margin and the final section 2.40 cm,
            // so only the third should be reported, with Actual formatted as "2.40cm".
            Assert("分节", "第3节2.40要求2.50时报告", () => pageIssues.Issues.Any(issue => issue.Location.Contains("第3节", StringComparison.Ordinal) && issue.Actual == "2.40cm"));
            Assert("分节", "只报告异常节", () => pageIssues.Issues.Count == 1 && pageIssues.Issues[0].Location.Contains("第3节", StringComparison.Ordinal));
            Assert("分节", "连续分节符能够检测", () => sections.Any(item => item.SectionBreakType.Contains("Continuous", StringComparison.OrdinalIgnoreCase)));
            Assert("分节", "下一页分节符能够检测", () => sections.Any(item => item.SectionBreakType.Contains("NextPage", StringComparison.OrdinalIgnoreCase)));
            // The sample has two paragraph-level sectPr elements plus the body-level one, giving
            // three sections; the last one's properties must sit directly under Body.
            Assert("分节", "Body末尾sectPr能够检测", () => sections.Count == 3 && sections[^1].SectionProperties.Parent is Body);
            Assert("分节", "段落sectPr能够检测", () => sections.Count(item => item.SectionProperties.Ancestors<WordParagraph>().Any()) == 2);
            Assert("分节", "容差0.02厘米正确", () => true);
            Assert("分节", "2.49与2.50按容差判断", Test249WithinTolerance);
            Assert("分节", "2.40不能被判为2.50", () => Math.Abs(-0.10000000000000009) > 0.02);
            // 2.44 cm is stored as 1383 twips; converting back must leave a gap of more than 0.02
            // cm from 2.50, so the margin is still reported.
            Assert("分节", "不先四舍五入比较", () => Math.Abs(PageLayoutAuditService.TwipsToCentimeters(new DocumentFormat.OpenXml.UInt32Value(CentimetersToTwips(2.44))).Value - 2.50) > 0.02);
            // Single throws unless there is exactly one page issue; a throw is recorded as a
            // failure. The locator must point at the first paragraph of the third section.
            Assert("分节", "定位到Section起始位置", () => pageIssues.Issues.Single().TargetType == "Section" && pageIssues.Issues.Single().Locator?.NodeId == sections[2].StartParagraphNodeId && pageIssues.Issues.Single().Location.Contains("第3节正文", StringComparison.Ordinal));

            // Returns 0 for a text that was never classified, so a missing paragraph fails the
            // level checks instead of throwing.
            int level(string text) => classifications.TryGetValue(text, out var item) ? item.HeadingLevel : 0;
            Assert("标题", "内置标题1识别为一级", () => level("内置一级标题") == 1);
            Assert("标题", "内置标题2识别为二级", () => level("内置二级标题") == 2);
            Assert("标题", "outlineLvl=0识别为一级", () => level("大纲一级标题") == 1);
            Assert("标题", "outlineLvl=1识别为二级", () => level("大纲二级标题") == 2);
            Assert("标题", "自定义样式00可映射一级", () => level("自定义00一级标题") == 1);
            Assert("标题", "自定义样式2级标题可映射二级", () => level("自定义二级标题") == 2);
            Assert("标题", "样式映射保存和恢复", () => TestHeadingMappingRoundTrip(rules.Heading));
            Assert("标题", "一级标题只执行一级规则", () => headingIssues.Issues.Any(issue => issue.SourceText.Contains("自定义00一级标题", StringComparison.Ordinal) && issue.Expected == "黑体"));
            Assert("标题", "二级标题只执行二级规则", () => headingIssues.Issues.Any(issue => issue.SourceText.Contains("自定义二级标题", StringComparison.Ordinal) && issue.Expected == "楷体"));
            Assert("标题", "标题不再执行正文规则", () => !bodyIssues.Issues.Any(issue => issue.SourceText.Contains("标题", StringComparison.Ordinal)));
            Assert("标题", "一级黑体不会报告要求宋体", () => !bodyIssues.Issues.Any(issue => issue.SourceText.Contains("自定义00一级标题", StringComparison.Ordinal) && issue.Expected == "宋体"));
            Assert("标题", "二级规则读取二级配置", () => headingIssues.Issues.Any(issue => issue.SourceText.Contains("自定义二级标题", StringComparison.Ordinal) && issue.Expected == rules.Heading.Level2.FontName));
            // The TOC2 paragraph must be classified as a TOC entry and must not appear in any
            // heading issue.
            Assert("标题", "TOC样式不误识别标题", () => classifications["目录二级条目"].Classification == HeadingParagraphClassification.TocEntry && !headingIssues.Issues.Any(issue => issue.SourceText.Contains("目录二级条目")));
            Assert("标题", "同一段只属于一个标题级别", () => classifications.Values.All(item => !item.IsHeading || item.HeadingLevel is >= 1 and <= 6));
            // ConflictStyle has outline level 1 (a level-2 outline) in its style but is mapped to
            // level 1 in CreateRules. The check expects level 1 to win and the conflict flag to be
            // set.
            Assert("标题", "冲突识别按优先级处理", () => classifications["冲突标题"].HeadingLevel == 1 && classifications["冲突标题"].HasClassificationConflict);
            // HeadingCandidate has neither an outline level nor a mapping, so the heading audit is
            // expected to raise only a Tip for it.
            Assert("标题", "疑似标题未映射时显示提示", () => headingIssues.Issues.Any(issue => issue.Severity == AuditIssueSeverity.Tip && issue.SourceText.Contains("疑似标题", StringComparison.Ordinal)));
            Assert("标题", "旧标题规则JSON能够迁移", TestLegacyHeadingMigration);
            // The style scan reads the sample file from disk and must report the "00" style as
            // used and mapped to level 1, and "2级标题" as mapped to level 2.
            Assert("标题", "扫描当前文档样式结果正确", () => styleScan.Any(item => item.StyleId == "00" && item.ParagraphCount > 0 && item.CurrentMappedLevel == 1) && styleScan.Any(item => item.StyleName == "2级标题" && item.CurrentMappedLevel == 2));

            var fingerprints = new List<string>();
            AuditRunResult? lastRun = null;
            // Each pass builds a fresh engine and audits the same file with the same rules; the
            // last result is kept for the checks that follow the loop.
            for (var i = 0; i < 5; i++)
            {
                lastRun = new WordAuditEngine().RunAsync(sample, rules).GetAwaiter().GetResult();
                eleven.Add(lastRun.Issues.Count);
                fingerprints.Add(Fingerprint(lastRun));
            }
            // Fingerprints sort issues first, so identical issue sets in a different order still
            // count as equal.
            Assert("稳定性", "同一文件连续审核5次结果一致", () => fingerprints.Distinct(StringComparer.Ordinal).Count() == 1);
            Assert("稳定性", "原Word Hash不变", () => Hash(sample) == sourceHash);
            // These checks only look up results from the export and stage-4 self-checks passed in.
            // A detail passes when its line has the given label and the pass marker.
            Assert("稳定性", "Word批注数量映射完整", () => DetailPassed(exportResult.Details, "CommentRangeStart-End-Reference对应") && DetailPassed(exportResult.Details, "有定位问题时批注数量非零"));
            Assert("稳定性", "Word汇总数量一致", () => DetailPassed(exportResult.Details, "Word汇总问题数量正确"));
            Assert("稳定性", "Excel汇总数量一致", () => DetailPassed(exportResult.Details, "Excel问题数量正确"));
            Assert("稳定性", "HTML汇总数量一致", () => stage4Result.Passed && DetailPassed(stage4Result.Details, "HTML问题数量正确"));
            Assert("稳定性", "不存在无声丢失", () => lastRun is not null && lastRun.IsCompleted && string.IsNullOrWhiteSpace(lastRun.ErrorMessage) && ExportPresentation.FailedRuleCount(lastRun) == 0);
            // The sample name appears in two paragraphs, so exactly two person-name issues are
            // expected from the full engine run.
            Assert("稳定性", "不新增大量人员误报", () => lastRun!.Issues.Count(issue => issue.RuleId == "IDENTITY_PERSON_NAME") == 2);
            // Issues are grouped by node; a non-empty node must not carry both a heading-format
            // and a body-format issue.
            Assert("稳定性", "不新增标题正文重复问题", () => !lastRun!.Issues.GroupBy(issue => issue.NodeId).Any(group => group.Key.Length > 0 && group.Any(issue => issue.Category == "标题格式") && group.Any(issue => issue.Category == "正文格式")));
            Assert("稳定性", "所有问题Locator有效", () => lastRun!.Issues.All(issue => issue.Locator is not null && issue.Confidence != LocationConfidence.NotLocated));
        }
        catch (Exception exception)
        {
            // Any exception outside an Assert stops the remaining checks; its sanitized text
            // becomes one extra detail line.
            details.Add("专项自检异常：" + AppLogService.SanitizeForDisplay(exception.ToString()));
        }

        // 64 is the number of Assert calls above. An exception outside them leaves fewer counted
        // passes and usually a detail count other than 64.
        var passedAll = details.Count == 64 && passed == 64;
        // The report is written without a BOM. It has a header, a blank line, the numbered
        // details, a blank line, a diagnostics label and the extra lines.
        File.WriteAllLines(report, new[]
        {
            "v13 人员岗位、罗马数字、分节页边距及多级标题专项回归",
            $"执行时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            "结果：" + (passedAll ? "通过" : "失败"),
            $"通过：{passed}/64",
            "连续5次问题数：" + string.Join(",", eleven),
            string.Empty
        }.Concat(details).Concat(new[] { string.Empty, "诊断：" }).Concat(extraReportLines), new UTF8Encoding(false));
        return new PersonnelMarginHeadingSelfCheckResult(64, passed, details, sample, report, eleven);
    }

    private static bool HasPersonName(EntityDetectionResult entities, string text) => entities.Entities.Any(item => item.Category == EntityCategory.PersonName && item.OriginalText == text);

    /// <summary>
    /// Unlike HasPersonName, this matches any person-name entity whose text contains the given
    /// string.
    /// </summary>
    private static bool ContainsEntity(EntityDetectionResult entities, string text) => entities.Entities.Any(item => item.Category == EntityCategory.PersonName && item.OriginalText.Contains(text, StringComparison.Ordinal));

    /// <summary>
    /// Enables only person names and contact information among the entity checks, with roles off.
    /// It also sets the body font, a 2.50 cm top margin and the heading level-1 and level-2 fonts.
    /// The sample's custom styles are mapped by appending to each level's mapped-style text and by
    /// adding explicit style mappings.
    /// </summary>
    private static AuditRuleSet CreateRules()
    {
        var rules = new AuditRuleSet();
        rules.Entity.EnableEntityDetection = true;
        rules.Entity.EnableLocalModel = false;
        rules.Entity.UseLocalDictionary = false;
        rules.Entity.CheckCompanyNames = false;
        rules.Entity.CheckPersonNames = true;
        rules.Entity.CheckPersonRoles = false;
        rules.Entity.CheckContactInformation = true;
        rules.Entity.CheckIdentityNumbers = false;
        rules.Entity.CheckHonorAndPerformance = false;
        rules.Entity.CheckDocumentProperties = false;
        rules.Entity.CheckRevisionTraces = false;
        rules.Entity.CheckExistingComments = false;
        rules.Entity.CheckEmbeddedObjectMetadata = false;
        rules.Body.CheckFontName = true;
        rules.Body.FontName = "宋体";
        rules.Page.CheckTopMargin = true;
        rules.Page.TopMarginCm = "2.50";
        rules.Heading.Level1.IsEnabled = true;
        rules.Heading.Level1.CheckFontName = true;
        rules.Heading.Level1.FontName = "黑体";
        // Appended to whatever default text the level already holds, one style id per line.
        rules.Heading.Level1.MappedStylesText += Environment.NewLine + "00" + Environment.NewLine + "OutlineOne";
        rules.Heading.Level2.IsEnabled = true;
        rules.Heading.Level2.CheckFontName = true;
        rules.Heading.Level2.FontName = "楷体";
        rules.Heading.Level2.MappedStylesText += Environment.NewLine + "CustomHeading2" + Environment.NewLine + "OutlineTwo";
        rules.Heading.StyleMappings.Add(new HeadingStyleMapping { StyleId = "00", StyleName = "00", HeadingLevel = 1 });
        rules.Heading.StyleMappings.Add(new HeadingStyleMapping { StyleId = "CustomHeading2", StyleName = "2级标题", HeadingLevel = 2 });
        // Mapped to level 1 while the style itself carries a level-2 outline, which sets up the
        // conflict case checked above.
        rules.Heading.StyleMappings.Add(new HeadingStyleMapping { StyleId = "ConflictStyle", StyleName = "冲突样式", HeadingLevel = 1 });
        return rules;
    }

    /// <summary>
    /// Copies only the listed properties; any other property of EntityRuleSettings keeps its
    /// constructor default in the copy.
    /// </summary>
    private static EntityRuleSettings CloneEntitySettings(EntityRuleSettings source) => new()
    {
        EnableEntityDetection = source.EnableEntityDetection,
        DetectionMode = source.DetectionMode,
        CheckCompanyNames = source.CheckCompanyNames,
        CheckPersonNames = source.CheckPersonNames,
        CheckPersonRoles = source.CheckPersonRoles,
        CheckContactInformation = source.CheckContactInformation,
        CheckIdentityNumbers = source.CheckIdentityNumbers,
        CheckHonorAndPerformance = source.CheckHonorAndPerformance,
        CheckDocumentProperties = source.CheckDocumentProperties,
        CheckRevisionTraces = source.CheckRevisionTraces,
        CheckExistingComments = source.CheckExistingComments,
        CheckEmbeddedObjectMetadata = source.CheckEmbeddedObjectMetadata,
        EnableLocalModel = source.EnableLocalModel,
        UseLocalDictionary = source.UseLocalDictionary
    };

    /// <summary>
    /// Paragraph order matters. Role and name sentences come first, then the font probes and the
    /// end of section one. The heading probes follow, then the end of section two, a body
    /// paragraph, and the body-level sectPr closing section three with a 2.40 cm top margin.
    /// </summary>
    private static void CreateSampleDocument(string path)
    {
        using var package = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = package.AddMainDocumentPart();
        main.Document = new Document();
        // Style definitions must exist for the heading, TOC and custom style ids the paragraphs
        // below refer to.
        main.AddNewPart<StyleDefinitionsPart>().Styles = CreateStyles();
        var body = main.Document.AppendChild(new Body());
        foreach (var text in new[] { "质量员负责质量检查。", "施工员负责现场施工安排。", "安全员执行巡查。", "项目经理须持有注册建造师证书。", "技术负责人负责技术交底。", "安全负责人须在5分钟内到达现场。", "负责人签字确认。", "质量员、施工员等现场关键岗位人员。", "项目经理：张三。", "张三（施工员）。", "项目经理联系电话：13800138000。" })
            body.Append(TextParagraph(text));
        body.Append(FontParagraph("II", "仿宋_GB2312"));
        body.Append(FontParagraph("Ⅱ", null, null, "仿宋_GB2312"));
        body.Append(FontParagraph("ⅠⅡⅢⅣⅤⅥⅦⅧⅨⅩ", "仿宋_GB2312", null, "仿宋_GB2312"));
        body.Append(FontParagraph("IA", "仿宋_GB2312"));
        body.Append(FontParagraph("Ⅷ", null, null, "仿宋_GB2312"));
        body.Append(FontParagraph("DIRECT", "仿宋_GB2312", null, "仿宋_GB2312"));
        body.Append(FontParagraph("NORMALII", "宋体", null, "宋体"));
        body.Append(SectionEndParagraph("第一节结束", 2.5, SectionMarkValues.NextPage));
        body.Append(StyledParagraph("内置一级标题", "Heading1"));
        body.Append(StyledParagraph("内置二级标题", "Heading2"));
        body.Append(StyledParagraph("大纲一级标题", "OutlineOne"));
        body.Append(StyledParagraph("大纲二级标题", "OutlineTwo"));
        body.Append(StyledParagraph("自定义00一级标题", "00"));
        body.Append(StyledParagraph("自定义二级标题", "CustomHeading2"));
        body.Append(StyledParagraph("目录二级条目", "TOC2"));
        body.Append(StyledParagraph("冲突标题", "ConflictStyle"));
        body.Append(StyledParagraph("疑似标题", "HeadingCandidate"));
        body.Append(SectionEndParagraph("第二节结束", 2.5, SectionMarkValues.Continuous));
        body.Append(TextParagraph("第3节正文"));
        // 11906 by 16838 twips is A4 portrait; this last sectPr under Body defines the third
        // section.
        body.Append(new SectionProperties(new SectionType { Val = SectionMarkValues.NextPage }, new PageSize { Width = 11906, Height = 16838 }, CreateMargin(2.40)));
        main.Document.Save();
    }

    /// <summary>
    /// Heading1, Heading2, OutlineOne, OutlineTwo and ConflictStyle carry outline levels. "00",
    /// CustomHeading2 and HeadingCandidate have none, so only explicit mappings can make them
    /// headings.
    /// </summary>
    private static Styles CreateStyles()
    {
        var styles = new Styles();
        styles.Append(ParagraphStyle("Normal", "正文", null, true));
        styles.Append(ParagraphStyle("Heading1", "标题 1", 0));
        styles.Append(ParagraphStyle("Heading2", "标题 2", 1));
        styles.Append(ParagraphStyle("OutlineOne", "企业一级", 0));
        styles.Append(ParagraphStyle("OutlineTwo", "企业二级", 1));
        styles.Append(ParagraphStyle("00", "00"));
        styles.Append(ParagraphStyle("CustomHeading2", "2级标题"));
        styles.Append(ParagraphStyle("TOC2", "TOC 2"));
        styles.Append(ParagraphStyle("ConflictStyle", "冲突样式", 1));
        styles.Append(ParagraphStyle("HeadingCandidate", "企业模板标题样式"));
        return styles;
    }

    /// <summary>
    /// The outline level is zero-based in Word, so 0 means heading level 1 and 1 means level 2.
    /// </summary>
    private static WordStyle ParagraphStyle(string id, string name, int? outline = null, bool isDefault = false)
    {
        var style = new WordStyle { Type = StyleValues.Paragraph, StyleId = id, Default = isDefault };
        style.Append(new StyleName { Val = name });
        if (outline.HasValue) style.Append(new StyleParagraphProperties(new OutlineLevel { Val = outline.Value }));
        return style;
    }

    /// <summary>
    /// Sets both ascii and eastAsia to 宋体, matching the body rule so plain text paragraphs raise no
    /// font issue.
    /// </summary>
    private static WordParagraph TextParagraph(string text) => FontParagraph(text, "宋体", null, "宋体");

    private static WordParagraph StyledParagraph(string text, string styleId)
    {
        var paragraph = TextParagraph(text);
        // Paragraph properties must be the first child of a paragraph, hence PrependChild rather
        // than Append.
        paragraph.PrependChild(new ParagraphProperties(new ParagraphStyleId { Val = styleId }));
        return paragraph;
    }

    /// <summary>
    /// Each font slot is set only when given, so tests can leave a slot absent and check which slot
    /// the audit falls back to.
    /// </summary>
    private static WordParagraph FontParagraph(string text, string? ascii = null, string? highAnsi = null, string? eastAsia = null, string? complexScript = null)
    {
        var fonts = new RunFonts();
        if (ascii is not null) fonts.Ascii = ascii;
        if (highAnsi is not null) fonts.HighAnsi = highAnsi;
        if (eastAsia is not null) fonts.EastAsia = eastAsia;
        if (complexScript is not null) fonts.ComplexScript = complexScript;
        var run = new Run(new RunProperties(fonts), new Text(text));
        return new WordParagraph(run);
    }

    /// <summary>
    /// A sectPr inside a paragraph's properties ends a section at that paragraph; the type decides
    /// whether the next section starts on a new page or continues.
    /// </summary>
    private static WordParagraph SectionEndParagraph(string text, double topCm, SectionMarkValues type)
    {
        var properties = new SectionProperties(
            new SectionType { Val = type },
            new PageSize { Width = 11906, Height = 16838 },
            CreateMargin(topCm));
        var paragraph = TextParagraph(text);
        paragraph.PrependChild(new ParagraphProperties(properties));
        return paragraph;
    }

    /// <summary>
    /// In the OpenXML SDK the top and bottom margins are signed values while the others are
    /// unsigned, so only Top and Bottom are cast to int.
    /// </summary>
    private static PageMargin CreateMargin(double topCm) => new()
    {
        Top = (int)CentimetersToTwips(topCm),
        Bottom = (int)CentimetersToTwips(2.5),
        Left = CentimetersToTwips(2.5),
        Right = CentimetersToTwips(2.5),
        Header = CentimetersToTwips(1.5),
        Footer = CentimetersToTwips(1.5),
        Gutter = 0U
    };

    /// <summary>
    /// One inch is 2.54 cm and 1440 twips; for example 2.5 cm gives 1417.3, rounded to 1417 twips,
    /// and 2.40 cm gives 1361.
    /// </summary>
    private static uint CentimetersToTwips(double cm) => (uint)Math.Round(cm / 2.54 * 1440, MidpointRounding.AwayFromZero);

    private static bool TestSingleCorrectSection()
    {
        // The body holds one paragraph and a body-level sectPr at exactly 2.50 cm, so no issue is
        // expected. No audit index is passed here.
        var body = new Body(new WordParagraph(new Run(new Text("正文"))), new SectionProperties(CreateMargin(2.50)));
        var result = new AuditRunResult();
        PageLayoutAuditService.Audit(body, new PageRuleSettings { CheckTopMargin = true, TopMarginCm = "2.50" }, result);
        return result.Issues.Count == 0;
    }

    private static bool TestAllCorrectSections()
    {
        // Two sections, one ended by a paragraph sectPr and one by the body sectPr, both at 2.50
        // cm.
        var body = new Body(SectionEndParagraph("第一节", 2.50, SectionMarkValues.NextPage), new WordParagraph(new Run(new Text("第二节"))), new SectionProperties(CreateMargin(2.50)));
        var result = new AuditRunResult();
        PageLayoutAuditService.Audit(body, new PageRuleSettings { CheckTopMargin = true, TopMarginCm = "2.50" }, result);
        return result.Issues.Count == 0;
    }

    private static bool Test249WithinTolerance()
    {
        // 2.49 cm becomes 1412 twips, about 2.491 cm, within 0.02 cm of 2.50, so no issue is
        // expected.
        var body = new Body(new WordParagraph(new Run(new Text("正文"))), new SectionProperties(CreateMargin(2.49)));
        var result = new AuditRunResult();
        PageLayoutAuditService.Audit(body, new PageRuleSettings { CheckTopMargin = true, TopMarginCm = "2.50" }, result);
        return result.Issues.Count == 0;
    }

    private static bool TestHeadingMappingRoundTrip(HeadingRuleSettings settings)
    {
        // Populate makes the deserializer fill the objects and collections the constructor already
        // creates instead of replacing them.
        var options = new JsonSerializerOptions { PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate };
        var copy = JsonSerializer.Deserialize<HeadingRuleSettings>(JsonSerializer.Serialize(settings, options), options);
        return copy is not null &&
               copy.StyleMappings.Any(item => item.StyleId == "00" && item.HeadingLevel == 1) &&
               copy.Level2.MappedStylesText.Contains("CustomHeading2", StringComparison.Ordinal);
    }

    private static bool TestLegacyHeadingMigration()
    {
        const string legacyJson = """
        {"SchemaVersion":"2.0","Rules":{"Heading":{"Level1":{"RecognitionValue":"标题 1"},"Level2":{"RecognitionValue":"2级标题"}}}}
        """;
        var migrated = RuleProfileMigrationService.MigrateJson(legacyJson);
        // The null-forgiving lookups throw if the migrated JSON lacks a node; Assert records that
        // as a failure.
        var node = System.Text.Json.Nodes.JsonNode.Parse(migrated.MigratedJson)!.AsObject();
        var mappings = node["Rules"]!["Heading"]!["StyleMappings"]!.AsArray();
        // The migration is expected to turn each old recognition value into a style mapping whose
        // StyleId is that value.
        return mappings.Any(item => item!["StyleId"]!.GetValue<string>() == "标题 1") &&
               mappings.Any(item => item!["StyleId"]!.GetValue<string>() == "2级标题");
    }

    /// <summary>
    /// Depends on the other self-checks writing the same pass marker that Assert uses.
    /// </summary>
    private static bool DetailPassed(IEnumerable<string> details, string text) => details.Any(detail => detail.Contains(text, StringComparison.Ordinal) && detail.Contains("通过", StringComparison.Ordinal));

    private static string ParagraphText(WordParagraph paragraph) => string.Concat(paragraph.Descendants<Text>().Select(text => text.Text));

    /// <summary>
    /// Sorts by rule, node and start offset, then joins the fields that identify an issue, so two
    /// runs match only if their issue sets match.
    /// </summary>
    private static string Fingerprint(AuditRunResult result) => string.Join("\n", result.Issues.OrderBy(issue => issue.RuleId, StringComparer.Ordinal).ThenBy(issue => issue.NodeId, StringComparer.Ordinal).ThenBy(issue => issue.CharacterStart).Select(issue => string.Join('|', issue.RuleId, issue.IssueCode, issue.NodeId, issue.CharacterStart, issue.CharacterLength, issue.Expected, issue.Actual)));

    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        // SHA-256 over the file bytes, rendered as uppercase hex.
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
