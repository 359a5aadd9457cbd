/*
 * Builds a synthetic Word document full of deliberate rule breaks, audits it with WordAuditEngine
 * under a matching rule set, and then runs a chain of separate self-check services against the
 * same diagnostics directory. Run asks several of the audit's issue lists for expected keywords,
 * collects every service's counts, paths and detail lines, and ANDs all pass flags into one
 * verdict. Some services take earlier results as input, so the call order inside Run matters. The
 * outcome is written as a UTF-8 text report and returned with the joined detail text. Any
 * exception inside that flow becomes a failed result with the partial details.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ZenviRix.AuditSystem.Audit;
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.ExtendedProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using GraphicFrameLocks = DocumentFormat.OpenXml.Drawing.GraphicFrameLocks;
using Graphic = DocumentFormat.OpenXml.Drawing.Graphic;
using GraphicData = DocumentFormat.OpenXml.Drawing.GraphicData;
using Blip = DocumentFormat.OpenXml.Drawing.Blip;
using Stretch = DocumentFormat.OpenXml.Drawing.Stretch;
using FillRectangle = DocumentFormat.OpenXml.Drawing.FillRectangle;
using Transform2D = DocumentFormat.OpenXml.Drawing.Transform2D;
using Offset = DocumentFormat.OpenXml.Drawing.Offset;
using Extents = DocumentFormat.OpenXml.Drawing.Extents;
using PresetGeometry = DocumentFormat.OpenXml.Drawing.PresetGeometry;
using AdjustValueList = DocumentFormat.OpenXml.Drawing.AdjustValueList;
using ShapeTypeValues = DocumentFormat.OpenXml.Drawing.ShapeTypeValues;
using Shape = DocumentFormat.OpenXml.Vml.Shape;
using TextBox = DocumentFormat.OpenXml.Vml.TextBox;
using WordText = DocumentFormat.OpenXml.Wordprocessing.Text;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// Stateless: every call rebuilds the sample document, reruns all checks and writes a new report,
/// so nothing carries over between runs.
/// </summary>
public static class AuditRegressionTestService
{
    /// <summary>
    /// The preferred location only; Run and GetWritableDiagnosticsDirectory may return a fallback
    /// directory instead when this one cannot be written.
    /// </summary>
    public static string DiagnosticsDirectoryPath => LocalDataPathService.DiagnosticsDirectoryPath;

    /// <summary>
    /// Blocks the calling thread until the audit and every self-check have finished.
    /// </summary>
    public static RegressionTestResult Run()
    {
        // Called before the try block, so if even the fallback directory cannot be created, the
        // exception reaches the caller and no report is written.
        string diagnosticsDirectory = EnsureDiagnosticsDirectory();

        // Fixed name, so each run replaces the previous sample document in place.
        string samplePath = Path.Combine(diagnosticsDirectory, "RegressionSample.docx");
        // Timestamped to the second; a second run within the same second writes over the same
        // report file.
        string reportPath = Path.Combine(
            diagnosticsDirectory,
            $"Regression_{DateTime.Now:yyyyMMdd_HHmmss}.txt");

        var details = new List<string>();

        try
        {
            // The document and the rules below are built to match each other. Each rule switched
            // on in CreateRegressionRules has at least one planted case in the sample.
            CreateRegressionDocument(samplePath);
            AuditRuleSet rules = CreateRegressionRules();

            // lastProgress is captured by the callback and keeps only the most recent step text,
            // which goes into the report to show how far the audit got.
            var engine = new WordAuditEngine(null);
            string lastProgress = string.Empty;
            // GetAwaiter().GetResult() waits for the async audit and rethrows its exception
            // directly, so a failure lands in the catch below rather than arriving as an
            // AggregateException.
            AuditRunResult result = engine.RunAsync(
                samplePath,
                rules,
                new SynchronousProgress<AuditProgressInfo>(info =>
                {
                    lastProgress = info.CurrentStep;
                }),
                CancellationToken.None).GetAwaiter().GetResult();
            // These services each take only the directory or nothing, so their order among
            // themselves does not matter. Services further down depend on their results, so those
            // must run later.
            FormattingResolverSelfCheckResult resolverResult = EffectiveFormattingResolverSelfCheckService.Run();
            DocumentLocationSelfCheckResult locationResult = DocumentLocationSelfCheckService.Run(diagnosticsDirectory);
            RuleCoverageSelfCheckResult coverageResult =
                RuleCoverageSelfCheckService.Run(diagnosticsDirectory, result);
            ExportSelfCheckResult exportResult = ExportSelfCheckService.Run(diagnosticsDirectory);
            CoreStabilitySelfCheckResult coreStabilityResult = CoreStabilitySelfCheckService.Run(diagnosticsDirectory);
            CharacterDetectionSelfCheckResult characterResult = CharacterDetectionSelfCheckService.Run(diagnosticsDirectory);
            EntityDetectionSelfCheckResult entityResult = EntityDetectionSelfCheckService.Run(diagnosticsDirectory);
            EntityPostProcessingSelfCheckResult postProcessingResult =
                EntityPostProcessingSelfCheckService.Run(diagnosticsDirectory);
            V13FormatEntityShadingSelfCheckResult v13Result =
                V13FormatEntityShadingSelfCheckService.Run(diagnosticsDirectory);
            // The second flag is true only when core stability, character detection, entity
            // detection and post-processing all passed. A failure in any of those four is passed
            // into this check as well.
            Stage4OptimizationSelfCheckResult stage4Result = Stage4OptimizationSelfCheckService.Run(
                diagnosticsDirectory,
                exportResult.Passed,
                coreStabilityResult.Passed && characterResult.Passed && entityResult.Passed && postProcessingResult.Passed);
            // Takes the full export and stage-4 result objects, so it must run after both.
            PersonnelMarginHeadingSelfCheckResult personnelMarginHeadingResult =
                PersonnelMarginHeadingSelfCheckService.Run(diagnosticsDirectory, exportResult, stage4Result);
            BlankLineLocalFormatSymbolSelfCheckResult blankLocalSymbolResult =
                BlankLineLocalFormatSymbolSelfCheckService.Run(diagnosticsDirectory);
            EngineeringUnitTocWhitespaceSelfCheckResult engineeringTocResult =
                EngineeringUnitTocWhitespaceSelfCheckService.Run(diagnosticsDirectory);
            SuperscriptEffectiveFontSelfCheckResult superscriptFontResult =
                SuperscriptEffectiveFontSelfCheckService.Run(diagnosticsDirectory);
            VerticalAlignmentAndTableBlankSelfCheckResult verticalTableResult =
                VerticalAlignmentAndTableBlankSelfCheckService.Run(diagnosticsDirectory);
            SuperscriptRuntimePathSelfCheckResult superscriptRuntimeResult =
                SuperscriptRuntimePathSelfCheckService.Run(diagnosticsDirectory);
            WesternThemeFontSelfCheckResult westernThemeFontResult =
                WesternThemeFontSelfCheckService.Run(diagnosticsDirectory);
            EastAsiaFontSlotSelfCheckResult eastAsiaFontSlotResult =
                EastAsiaFontSlotSelfCheckService.Run(diagnosticsDirectory);
            RunLevelFormattingRegressionSelfCheckResult runLevelFormattingResult =
                RunLevelFormattingRegressionSelfCheckService.Run(diagnosticsDirectory);
            // Receives nine earlier results and has to stay last among the services.
            ReleaseAcceptanceSelfCheckResult releaseAcceptanceResult =
                ReleaseAcceptanceSelfCheckService.Run(
                    diagnosticsDirectory,
                    resolverResult,
                    locationResult,
                    coverageResult,
                    exportResult,
                    coreStabilityResult,
                    characterResult,
                    entityResult,
                    stage4Result);

            // The audit itself must have completed with no error text; a completed run that
            // reports an error message still fails.
            bool mainFlow = result.IsCompleted && string.IsNullOrWhiteSpace(result.ErrorMessage);
            // HasIssue matches the keyword in either the category or the message, so any issue
            // mentioning a space passes this check, not only the one planted by the single-space
            // paragraph.
            bool spaceRule = HasIssue(result, "空格");
            // Either wording counts, so the empty paragraph passes whether the engine reports it
            // as a blank line or as an empty paragraph.
            bool blankLineRule = HasIssue(result, "空行") || HasIssue(result, "空段落");
            bool italicRule = HasIssue(result, "斜体");
            bool underlineRule = HasIssue(result, "下划线");
            bool visualRule = HasIssue(result, "边框");
            // Both conditions must hold on the same issue. The shaded body run alone cannot
            // satisfy this; only a shading issue whose location mentions a table does.
            bool shadingRule = result.Issues.Any(issue =>
                issue.Message.Contains("底纹", StringComparison.OrdinalIgnoreCase)
                && issue.Location.Contains("表格", StringComparison.OrdinalIgnoreCase));
            // The check passes on !fieldRule. The sample contains an AUTHOR field and CheckFields
            // is on, yet the run passes only if no issue mentions field codes and the catalog has
            // no OTHER_FIELDS entry.
            bool fieldRule = HasIssue(result, "域代码")
                || RuleDefinitionCatalog.ById.ContainsKey("OTHER_FIELDS");
            // The footer's PAGE field conflicts with the page-number rules, so at least one
            // page-number issue is expected here.
            bool pageNumberRule = result.Issues.Any(issue =>
                issue.Category.Contains("页码", StringComparison.OrdinalIgnoreCase)
                || issue.Message.Contains("页码", StringComparison.OrdinalIgnoreCase));
            // The sample page is A4 and the rules require A4, so any page-category issue that
            // mentions paper size is counted as a false positive.
            bool paperSizeFalsePositive = result.Issues.Any(issue =>
                issue.Category.Contains("页面", StringComparison.OrdinalIgnoreCase)
                && issue.Message.Contains("纸张", StringComparison.OrdinalIgnoreCase));

            // Each line reads "name：通过" or "name：失败"; the two negated checks are inverted here so
            // that 通过 always means the expected outcome.
            AddDetail(details, "审核主流程", mainFlow);
            AddDetail(details, "单个空格检测", spaceRule);
            AddDetail(details, "单个空行检测", blankLineRule);
            AddDetail(details, "斜体禁止检测", italicRule);
            AddDetail(details, "下划线禁止检测", underlineRule);
            AddDetail(details, "表格底纹检测", shadingRule);
            AddDetail(details, "已删除域代码规则不执行", !fieldRule);
            AddDetail(details, "页码存在性检测", pageNumberRule);
            AddDetail(details, "A4纸张误报检查", !paperSizeFalsePositive);
            // For each service, the summary line is followed by that service's own detail lines,
            // so the report groups output per service in call order.
            details.Add($"有效格式解析自检：{resolverResult.PassedCount}/{resolverResult.TotalCount}通过");
            details.AddRange(resolverResult.Details);
            details.Add($"文档定位自检：{locationResult.PassedCount}/{locationResult.TotalCount}通过");
            details.Add($"历史定位回归：{locationResult.HistoricalPassedCount}/{locationResult.HistoricalTotalCount}通过");
            details.Add($"定位样本文档索引：节点{locationResult.SampleNodeCount}，文字节点{locationResult.SampleTextNodeCount}，构建{locationResult.IndexBuildMilliseconds}ms");
            details.Add($"50页生成文档索引：段落{locationResult.LargeDocumentParagraphCount}，节点{locationResult.LargeDocumentNodeCount}，构建{locationResult.LargeDocumentBuildMilliseconds}ms");
            details.Add($"定位成功率：{locationResult.LocatorSuccessRate:0.00}%");
            // Uses the main audit's statistics, not the location self-check's, so this line
            // reports how well the synthetic sample's own issues were located.
            details.Add($"主流程回归问题定位：{result.Statistics.LocatedIssueCount}/{result.Issues.Count}，成功率{result.Statistics.LocatorSuccessRate:0.00}%，" +
                        $"未定位{result.Statistics.NotLocatedIssueCount}");
            details.AddRange(locationResult.Details);
            details.Add($"规则覆盖自检：{coverageResult.PassedCount}/{coverageResult.TotalCount}通过");
            details.AddRange(coverageResult.Details);
            details.Add($"第六阶段输出自检：{exportResult.PassedCount}/{exportResult.TotalCount}通过");
            details.AddRange(exportResult.Details);
            details.Add($"核心稳定性第1步自检：{coreStabilityResult.PassedCount}/{coreStabilityResult.TotalCount}通过");
            details.AddRange(coreStabilityResult.Details);
            details.Add($"字符检测第2步自检：{characterResult.PassedCount}/{characterResult.TotalCount}通过");
            details.Add("字符检测样例：" + characterResult.SampleDocumentPath);
            details.Add("字符检测专项报告：" + characterResult.ReportFilePath);
            details.AddRange(characterResult.Details);
            details.Add($"身份实体检测第3步自检：{entityResult.PassedCount}/{entityResult.TotalCount}通过");
            details.Add("身份实体检测样例：" + entityResult.SampleDocumentPath);
            details.Add("身份实体检测专项报告：" + entityResult.ReportFilePath);
            details.AddRange(entityResult.Details);
            details.Add($"实体候选后处理专项自检：{postProcessingResult.PassedCount}通过，{postProcessingResult.FailedCount}失败");
            details.Add($"实体候选后处理误报：{postProcessingResult.FalsePositiveCount}；漏报：{postProcessingResult.FalseNegativeCount}");
            details.Add("实体候选后处理专项报告：" + postProcessingResult.ReportFilePath);
            details.AddRange(postProcessingResult.Details);
            details.Add($"v13加粗、斜体、同名实体与表格底纹专项自检：{v13Result.PassedCount}/{v13Result.TotalCount}通过");
            details.Add("v13专项合成样例：" + v13Result.SampleDocumentPath);
            details.Add("v13专项报告：" + v13Result.ReportFilePath);
            details.AddRange(v13Result.Details);
            details.Add($"通用优化第4步自检：{stage4Result.PassedCount}/{stage4Result.TotalCount}通过");
            details.Add("HTML合成样例：" + stage4Result.HtmlSamplePath);
            details.AddRange(stage4Result.Details);
            details.Add($"人员岗位、罗马数字、分节页边距与多级标题专项自检：{personnelMarginHeadingResult.PassedCount}/{personnelMarginHeadingResult.TotalCount}通过");
            details.Add("专项合成样例：" + personnelMarginHeadingResult.SampleDocumentPath);
            details.Add("专项报告：" + personnelMarginHeadingResult.ReportFilePath);
            details.Add("连续5次问题数：" + string.Join(",", personnelMarginHeadingResult.RepeatedIssueCounts));
            details.AddRange(personnelMarginHeadingResult.Details);
            details.Add($"真实空行、局部格式与符号专项自检：{blankLocalSymbolResult.PassedCount}/{blankLocalSymbolResult.TotalCount}通过");
            details.Add("专项等价样例：" + blankLocalSymbolResult.SampleDocumentPath);
            details.Add("专项报告：" + blankLocalSymbolResult.ReportFilePath);
            details.AddRange(blankLocalSymbolResult.Details);
            details.Add($"工程单位字体与目录空白专项自检：{engineeringTocResult.PassedCount}/{engineeringTocResult.TotalCount}通过");
            details.Add("专项合成样例：" + engineeringTocResult.SampleDocumentPath);
            details.Add("专项报告：" + engineeringTocResult.ReportFilePath);
            details.Add("连续5次问题数：" + string.Join(",", engineeringTocResult.RepeatedIssueCounts));
            details.AddRange(engineeringTocResult.Details);
            details.Add($"上标字符有效字体专项自检：{superscriptFontResult.PassedCount}/{superscriptFontResult.TotalCount}通过");
            details.Add("专项合成样例：" + superscriptFontResult.SampleDocumentPath);
            details.Add("专项报告：" + superscriptFontResult.ReportFilePath);
            details.Add("连续5次问题数：" + string.Join(",", superscriptFontResult.RepeatedIssueCounts));
            details.AddRange(superscriptFontResult.Details);
            details.Add($"上下标格式与表格空行专项自检：{verticalTableResult.PassedCount}/{verticalTableResult.TotalCount}通过");
            details.Add("上下标格式与表格空行样例：" + verticalTableResult.SampleDocumentPath);
            details.Add("上下标格式与表格空行报告：" + verticalTableResult.ReportFilePath);
            details.AddRange(verticalTableResult.Details);
            details.Add($"上标字符完整运行路径专项自检：{superscriptRuntimeResult.PassedCount}/{superscriptRuntimeResult.TotalCount}通过");
            details.Add("完整入口样例：" + superscriptRuntimeResult.SampleDocumentPath);
            details.Add("完整入口报告：" + superscriptRuntimeResult.ReportFilePath);
            details.Add("连续5次字体问题数：" + string.Join(",", superscriptRuntimeResult.RepeatedIssueCounts));
            details.AddRange(superscriptRuntimeResult.Details);
            details.Add($"西文数字、英文单位与主题字体专项自检：{westernThemeFontResult.PassedCount}/{westernThemeFontResult.TotalCount}通过");
            details.Add("西文主题字体专项样例：" + westernThemeFontResult.SampleDocumentPath);
            details.Add("西文主题字体专项报告：" + westernThemeFontResult.ReportFilePath);
            details.Add("西文主题字体连续5次问题数：" + string.Join(",", westernThemeFontResult.RepeatedIssueCounts));
            details.AddRange(westernThemeFontResult.Details);
            details.Add($"EastAsia font slot self-check: {eastAsiaFontSlotResult.PassedCount}/{eastAsiaFontSlotResult.TotalCount} passed");
            details.Add("EastAsia sample: " + eastAsiaFontSlotResult.SampleDocumentPath);
            details.Add("EastAsia report: " + eastAsiaFontSlotResult.ReportFilePath);
            details.Add("EastAsia repeated issue counts: " + string.Join(",", eastAsiaFontSlotResult.RepeatedIssueCounts));
            details.AddRange(eastAsiaFontSlotResult.Details);
            details.Add($"Run-level formatting self-check: {runLevelFormattingResult.PassedCount}/{runLevelFormattingResult.TotalCount} passed");
            details.Add("Run-level sample: " + runLevelFormattingResult.SampleDocumentPath);
            details.Add("Run-level report: " + runLevelFormattingResult.ReportFilePath);
            details.AddRange(runLevelFormattingResult.Details);
            details.Add($"通用优化第5步发布验收：{releaseAcceptanceResult.PassedCount}/{releaseAcceptanceResult.TotalCount}通过");
            details.AddRange(releaseAcceptanceResult.Details);
            details.Add("需人工视觉验收：" + string.Join("；", releaseAcceptanceResult.ManualChecks));
            details.Add($"问题总数：{result.Issues.Count}");
            details.Add("最后审核进度：" + lastProgress);
            details.Add("错误信息：" + result.ErrorMessage);

            // Every local keyword check and every service flag is ANDed together, including the
            // location check's separate historical flag. A single false fails the whole run, even
            // if the summary lines look mostly passed.
            bool passed = mainFlow
                && spaceRule
                && blankLineRule
                && italicRule
                && underlineRule
                && shadingRule
                && !fieldRule
                && pageNumberRule
                && !paperSizeFalsePositive
                && resolverResult.Passed
                && locationResult.Passed
                && locationResult.HistoricalPassed
                && coverageResult.Passed
                && exportResult.Passed
                && coreStabilityResult.Passed
                && characterResult.Passed
                && entityResult.Passed
                && postProcessingResult.Passed
                && v13Result.Passed
                && stage4Result.Passed
                && personnelMarginHeadingResult.Passed
                && blankLocalSymbolResult.Passed
                && engineeringTocResult.Passed
                && superscriptFontResult.Passed
                && verticalTableResult.Passed
                && superscriptRuntimeResult.Passed
                && westernThemeFontResult.Passed
                && eastAsiaFontSlotResult.Passed
                && runLevelFormattingResult.Passed
                && releaseAcceptanceResult.Passed;

            // The report repeats the details and then lists every audit issue. The returned
            // message holds only the details, joined with the platform newline.
            WriteReport(reportPath, passed, details, result.Issues);
            return new RegressionTestResult(
                passed,
                reportPath,
                string.Join(Environment.NewLine, details));
        }
        catch (Exception ex)
        {
            // ex is appended in full, including the stack trace, after whatever detail lines were
            // gathered before the failure. The returned message carries only ex.Message.
            details.Add("自检异常：" + ex);
            File.WriteAllLines(reportPath, details, new UTF8Encoding(false));
            AppLogService.WriteError("底层回归自检失败。", ex);
            return new RegressionTestResult(false, reportPath, ex.Message);
        }
    }

    /// <summary>
    /// 返回当前可用于自检报告的可写目录。
    /// 默认目录不可写时回退到程序目录下的Diagnostics。
    /// </summary>
    public static string GetWritableDiagnosticsDirectory()
    {
        return EnsureDiagnosticsDirectory();
    }

    /// <summary>
    /// Returns the configured directory only after a real write succeeds there. If creating or
    /// writing fails with an I/O or access error, it switches to a Diagnostics folder beside the
    /// application.
    /// </summary>
    private static string EnsureDiagnosticsDirectory()
    {
        try
        {
            // Creating a directory is not proof that files can be written, which is why a probe
            // file follows.
            Directory.CreateDirectory(DiagnosticsDirectoryPath);
            // A GUID in the name keeps concurrent runs from colliding on the same probe file.
            string probePath = Path.Combine(
                DiagnosticsDirectoryPath,
                ".write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(probePath, "ok", new UTF8Encoding(false));
            }
            finally
            {
                // Cleanup errors are swallowed, so a probe that cannot be deleted does not turn a
                // successful write into a fallback.
                try { if (File.Exists(probePath)) File.Delete(probePath); }
                catch { }
            }

            return DiagnosticsDirectoryPath;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
        {
            // The fallback is created but not probed. If it is also unwritable, the failure shows
            // up later when the sample or report is written.
            string fallback = Path.Combine(AppContext.BaseDirectory, "Diagnostics");
            Directory.CreateDirectory(fallback);
            AppLogService.WriteDebug("用户诊断目录不可写，底层回归自检已使用程序目录下的Diagnostics。", ex);
            return fallback;
        }
    }

    /// <summary>
    /// Case-insensitive matching only affects Latin text; the Chinese keywords used by Run match
    /// exactly. An empty issue list returns false.
    /// </summary>
    private static bool HasIssue(AuditRunResult result, string keyword)
    {
        return result.Issues.Any(issue =>
            issue.Category.Contains(keyword, StringComparison.OrdinalIgnoreCase)
            || issue.Message.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Takes ICollection so Run can pass its List directly; the verdict text is the only formatting
    /// applied.
    /// </summary>
    private static void AddDetail(ICollection<string> details, string name, bool passed)
    {
        details.Add($"{name}：{(passed ? "通过" : "失败")}");
    }

    /// <summary>
    /// Nested initializers such as Basic = { ... } set properties on the objects AuditRuleSet
    /// already holds rather than creating new ones, so those sub-objects must exist once the
    /// constructor runs. All values are strings, as the rule set stores them.
    /// </summary>
    private static AuditRuleSet CreateRegressionRules()
    {
        // The page limit of "1" is set against a sample with four page breaks. The page-number
        // rules ask for a header, right alignment, Roman numerals, 黑体 三号 and a start of "2". The
        // footer's plain Calibri PAGE field differs from these settings.
        return new AuditRuleSet
        {
            Basic =
            {
                ProjectName = "底层回归自检",
                CheckContinuousSpaces = true,
                CheckContinuousBlankLines = true,
                CheckPageCount = true,
                MaximumPageCount = "1",
                ExcludeCoverPages = true,
                CoverPageCount = "1",
                ExcludeTocPages = true,
                TocPageCount = "1",
                CheckPageNumberFormat = true,
                RequirePageNumber = true,
                PageNumberArea = "页眉",
                PageNumberAlignment = "右对齐",
                PageNumberFormat = "罗马数字",
                CheckPageNumberFont = true,
                PageNumberFontName = "黑体",
                PageNumberFontSize = "三号",
                ExcludeCoverPageNumber = true,
                CheckPageNumberStart = true,
                PageNumberStart = "2"
            },
            Page =
            {
                CheckPaperSize = true,
                PaperSize = "A4"
            },
            Body =
            {
                DisallowItalic = true,
                DisallowUnderline = true,
                DisallowBorder = true,
                DisallowShading = true,
                DisallowShadow = true
            },
            Table =
            {
                DisallowShading = true
            },
            Image =
            {
                CheckImagePolicy = true,
                ImagePolicy = "不允许图片",
                CheckColorMode = true,
                ColorMode = "仅允许黑白图片",
                CheckImageMetadata = true
            },
            Other =
            {
                CheckHiddenText = true,
                CheckTinyFont = true,
                TinyFontThreshold = "5",
                CheckSensitiveTerms = true,
                SensitiveTermsText = "测试单位",
                CheckFields = true,
                CheckFootnotesEndnotes = true,
                CheckTextBoxes = true,
                CheckAuthorProperty = true,
                CheckCompanyProperty = true,
                CheckLastSavedByProperty = true,
                CheckTemplatePath = true,
                CheckEnglishPunctuation = true,
                CheckArabicDigits = true,
                CheckFullWidthLatinLetters = true,
                CheckFullWidthDigits = true,
                CheckArrowSymbols = true,
                CheckCircledNumbers = true,
                CheckRomanNumerals = true,
                CheckBulletSymbols = true,
                CheckMathematicalSymbols = true,
                CheckCurrencySymbols = true,
                CheckUnitSymbols = true,
                CheckCustomSpecialCharacters = true,
                CustomSpecialCharactersText = "😀"
            }
        };
    }

    /// <summary>
    /// Each element here is aimed at one or more options in CreateRegressionRules, so changing
    /// either side can silently turn a keyword check in Run from pass to fail.
    /// </summary>
    private static void CreateRegressionDocument(string filePath)
    {
        // Deleted first so every run audits a freshly built package rather than one left over from
        // an earlier run.
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }

        using WordprocessingDocument document = WordprocessingDocument.Create(
            filePath,
            WordprocessingDocumentType.Document);
        MainDocumentPart mainPart = document.AddMainDocumentPart();
        mainPart.Document = new Document();
        Body body = mainPart.Document.AppendChild(new Body());
        // Non-empty creator and last-modified values give the author and last-saved-by property
        // checks something to report.
        document.PackageProperties.Creator = "Synthetic Author";
        document.PackageProperties.LastModifiedBy = "Synthetic Modifier";

        // Company and Template supply values for the company and template-path checks. Pages("5")
        // matches the at least five pages produced by the page breaks below.
        ExtendedFilePropertiesPart extended = document.AddExtendedFilePropertiesPart();
        extended.Properties = new Properties(
            new Application("ZenviRix SelfCheck"),
            new Pages("5"),
            new Company("Synthetic Company"),
            new Manager("Synthetic Manager"),
            new Template("SyntheticTemplate.dotx"));

        // CreateParagraph preserves spaces, so the single space in the next paragraph's text is
        // kept in the saved XML.
        body.Append(CreateParagraph("底层回归测试"));
        body.Append(CreateParagraph("这里 有一个单个空格"));
        // A paragraph with no runs at all, which is the blank line the blank-line check in Run
        // expects to find.
        body.Append(new Paragraph());
        body.Append(CreateParagraph("空行后的正文"));
        // Holds one sample for each character option: an ASCII comma, a full-width letter and
        // digit, an arrow, a circled number, a Roman numeral, a bullet, a math sign, a currency
        // sign, a unit symbol and the custom emoji.
        body.Append(CreateParagraph("字符覆盖,Ａ１→①Ⅳ•±¥℃😀"));
        // The first run is italic only. The second stacks underline, a small size, a border,
        // shading, shadow and hidden text, and its text begins with the configured sensitive term
        // "测试单位". FontSize is in half-points, so "8" is 4 pt.
        var formattingParagraph = new Paragraph(
            new Run(
                new RunProperties(new Italic()),
                new WordText("测试斜体")),
            new Run(
                new RunProperties(
                    new Underline { Val = UnderlineValues.Single },
                    new FontSize { Val = "8" },
                    new Border { Val = BorderValues.Single, Color = "FF0000" },
                    new Shading { Fill = "FFFF00" },
                    new Shadow(),
                    new Vanish()),
                new WordText("测试单位下划线边框底纹阴影隐藏文字")));
        body.Append(formattingParagraph);
        // Two images, one textbox and a footnote/endnote pair feed the image, metadata, textbox
        // and note checks.
        AppendSyntheticImage(mainPart, body);
        AppendFootnotesAndEndnotes(mainPart, body);
        AppendTextBox(body);

        // Four paragraphs each ending in a page break give at least five pages in total, well over
        // the MaximumPageCount of "1". The text ends in 0 to 3.
        for (int index = 0; index < 4; index++)
        {
            body.Append(new Paragraph(
                new Run(
                    new WordText("分页测试" + index.ToString()),
                    new Break { Type = BreakValues.Page })));
        }

        // Borders are set on the table so that the only unusual formatting there is the cell
        // shading, which the shading check in Run needs to see reported with a table location.
        var table = new Table(
            new TableProperties(new TableBorders(
                new TopBorder { Val = BorderValues.Single },
                new BottomBorder { Val = BorderValues.Single },
                new LeftBorder { Val = BorderValues.Single },
                new RightBorder { Val = BorderValues.Single },
                new InsideHorizontalBorder { Val = BorderValues.Single },
                new InsideVerticalBorder { Val = BorderValues.Single })),
            new TableRow(
                new TableCell(
                    new TableCellProperties(new Shading { Fill = "FFFF00" }),
                    CreateParagraph("带底纹的表格单元格"))));
        body.Append(table);

        // A simple AUTHOR field, present so that the field check in Run can confirm no field-code
        // issue is raised for it.
        var field = new SimpleField { Instruction = " AUTHOR " };
        field.Append(new Run(new WordText("作者域")));
        body.Append(new Paragraph(field));
        // The footer has a PAGE field with explicit Calibri fonts, while the rules require a
        // header, 黑体 and Roman numerals, so several page-number settings are contradicted at once.
        var footerPart = mainPart.AddNewPart<FooterPart>();
        footerPart.Footer = new Footer(
            new Paragraph(
                new SimpleField(
                    new Run(new RunProperties(new RunFonts { Ascii = "Calibri", HighAnsi = "Calibri" }), new WordText("1")))
                { Instruction = " PAGE " }));
        // The relationship id links the section's footer reference to this part; without it the
        // footer would exist in the package but never be shown.
        string footerRelationshipId = mainPart.GetIdOfPart(footerPart);

        // WordprocessingML expects the body's final section properties as its last child, so this
        // is appended after all content. Sizes are in twentieths of a point: 11906 by 16838 is A4,
        // and 1440 gives one-inch margins.
        body.Append(new SectionProperties(
            new FooterReference { Id = footerRelationshipId, Type = HeaderFooterValues.Default },
            new PageSize { Width = 11906U, Height = 16838U },
            new PageMargin
            {
                Top = 1440,
                Right = 1440U,
                Bottom = 1440,
                Left = 1440U,
                Header = 720U,
                Footer = 720U,
                Gutter = 0U
            }));
        // The footer and property parts are saved explicitly before the document is disposed at
        // the end of the using scope.
        footerPart.Footer.Save();
        extended.Properties.Save();
        mainPart.Document.Save();
    }

    /// <summary>
    /// Adds the same bitmap twice: once as a plain colour picture and once with extra text bytes,
    /// under names and descriptions that mention a logo and metadata.
    /// </summary>
    private static void AppendSyntheticImage(MainDocumentPart mainPart, Body body)
    {
        var pixels = new byte[]
        {
            0, 0, 255, 255,
            0, 255, 0, 255,
            255, 0, 0, 255,
            0, 255, 255, 255
        };
        // The image is 2 x 2 pixels in Bgra32, written as a 32-bit BMP without WPF so the sample
        // can also be built where WPF does not run: a 14-byte file header, a 40-byte info header
        // (a negative height stores the rows top-down, as listed) and the 16 pixel bytes.
        using var memory = new MemoryStream();
        using (var writer = new BinaryWriter(memory, Encoding.ASCII, leaveOpen: true))
        {
            // File header: the file size field is 54 + 16 = 70, two reserved bytes written as one
            // zero int, and a pixel data offset of 54, which is both headers together.
            writer.Write((byte)'B'); writer.Write((byte)'M'); writer.Write(54 + pixels.Length); writer.Write(0); writer.Write(54);
            // Info header: its own size of 40, width 2, height -2, one colour plane and 32 bits
            // per pixel.
            writer.Write(40); writer.Write(2); writer.Write(-2); writer.Write((short)1); writer.Write((short)32);
            // No compression, an image size of 16 bytes, the two resolution fields, and zero
            // palette and important-colour counts.
            writer.Write(0); writer.Write(pixels.Length); writer.Write(3780); writer.Write(3780); writer.Write(0); writer.Write(0);
            writer.Write(pixels);
        }
        // Read only after the writer is disposed, which flushes it; leaveOpen keeps the stream
        // usable for this call.
        byte[] colorImage = memory.ToArray();
        // Readable ASCII words appended after the pixel data. The header still declares 70 bytes,
        // so these bytes sit past the bitmap's declared end and do not change the picture.
        var exifMarker = Encoding.ASCII.GetBytes("Exif GPSLatitude GPSLongitude Artist Copyright xmpmeta dc:creator");
        // drawingId is 1 and 2 for the two calls, so each inline drawing gets a distinct id in the
        // document.
        AppendImagePart(mainPart, body, colorImage,
            "color-sample.bmp", "彩色测试图片", 1);
        AppendImagePart(mainPart, body, colorImage.Concat(exifMarker).ToArray(),
            "company-logo-metadata.bmp", "company logo Exif author", 2);
    }

    /// <summary>
    /// Embeds content as a BMP image part and appends an inline picture paragraph that points to
    /// it. drawingId must be unique within the document because it is used for both the doc
    /// properties and the picture properties.
    /// </summary>
    private static void AppendImagePart(MainDocumentPart mainPart, Body body, byte[] content,
        string name, string description, uint drawingId)
    {
        // The part type is always BMP, whatever the content holds.
        var imagePart = mainPart.AddImagePart(ImagePartType.Bmp);
        using (var source = new MemoryStream(content, writable: false))
        {
            imagePart.FeedData(source);
        }
        // The Blip's Embed must carry this relationship id, or the drawing would reference no
        // image.
        string relationshipId = mainPart.GetIdOfPart(imagePart);
        // The extent is in EMUs and is repeated in the shape transform; both must agree for the
        // picture to show at the declared size.
        var drawing = new Drawing(
            new DW.Inline(
                new DW.Extent { Cx = 990000, Cy = 792000 },
                new DW.EffectExtent
                {
                    LeftEdge = 0,
                    TopEdge = 0,
                    RightEdge = 0,
                    BottomEdge = 0
                },
                new DW.DocProperties { Id = drawingId, Name = name, Description = description },
                new DW.NonVisualGraphicFrameDrawingProperties(
                    new GraphicFrameLocks { NoChangeAspect = true }),
                new Graphic(
                    new GraphicData(
                        new PIC.Picture(
                            new PIC.NonVisualPictureProperties(
                                new PIC.NonVisualDrawingProperties { Id = drawingId, Name = name },
                                new PIC.NonVisualPictureDrawingProperties()),
                            new PIC.BlipFill(
                                new Blip { Embed = relationshipId },
                                new Stretch(new FillRectangle())),
                            new PIC.ShapeProperties(
                                new Transform2D(
                                    new Offset { X = 0, Y = 0 },
                                    new Extents { Cx = 990000, Cy = 792000 }),
                                new PresetGeometry(new AdjustValueList())
                                { Preset = ShapeTypeValues.Rectangle })))
                    {
                        // GraphicData must name the picture namespace so readers interpret the
                        // child as a picture.
                        Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture"
                    }))
            {
                DistanceFromTop = 0,
                DistanceFromBottom = 0,
                DistanceFromLeft = 0,
                DistanceFromRight = 0
            });
        // Each image gets its own paragraph, appended after the formatted paragraph and before the
        // notes.
        body.Append(new Paragraph(new Run(drawing)));
    }

    /// <summary>
    /// Creates one footnote and one endnote, both with id 1, and a body paragraph whose two
    /// references use those same ids. A reference with no matching id would point at nothing.
    /// </summary>
    private static void AppendFootnotesAndEndnotes(MainDocumentPart mainPart, Body body)
    {
        var footnotesPart = mainPart.AddNewPart<FootnotesPart>();
        footnotesPart.Footnotes = new Footnotes(
            new Footnote(
                new Paragraph(new Run(new WordText("Synthetic footnote")))) { Id = 1 });
        var endnotesPart = mainPart.AddNewPart<EndnotesPart>();
        endnotesPart.Endnotes = new Endnotes(
            new Endnote(
                new Paragraph(new Run(new WordText("Synthetic endnote")))) { Id = 1 });

        body.Append(new Paragraph(
            new Run(
                new WordText("脚注引用"),
                new FootnoteReference { Id = 1 }),
            new Run(
                new WordText("尾注引用"),
                new EndnoteReference { Id = 1 })));
        // Both note parts are saved here because they are separate parts from the main document.
        footnotesPart.Footnotes.Save();
        endnotesPart.Endnotes.Save();
    }

    /// <summary>
    /// Adds a VML textbox inside a w:pict element, the legacy textbox form, so the textbox check
    /// has content to find.
    /// </summary>
    private static void AppendTextBox(Body body)
    {
        var textbox = new TextBoxContent(
            new Paragraph(new Run(new WordText("Synthetic text box"))));
        // The Style string gives the shape its size in points.
        var shape = new Shape(new TextBox(textbox))
        {
            Id = "SyntheticTextBox",
            Style = "width:100pt;height:20pt"
        };
        // Placed after the notes paragraph and before the page-break paragraphs.
        body.Append(new Paragraph(new Run(new Picture(shape))));
    }

    /// <summary>
    /// Preserve keeps leading, trailing and inner spaces in the saved text, which the single-space
    /// sample relies on.
    /// </summary>
    private static Paragraph CreateParagraph(string text)
    {
        return new Paragraph(new Run(new WordText(text)
        {
            Space = SpaceProcessingModeValues.Preserve
        }));
    }

    /// <summary>
    /// The details and issues are enumerated once each, while the report is built in memory before
    /// the single file write.
    /// </summary>
    private static void WriteReport(
        string reportPath,
        bool passed,
        IEnumerable<string> details,
        IEnumerable<AuditIssue> issues)
    {
        // Four header lines: the title, the execution time, the overall verdict and a blank
        // separator.
        var lines = new List<string>
        {
            "云帆技术方案审核系统底层回归自检",
            $"执行时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            "总体结果：" + (passed ? "通过" : "失败"),
            string.Empty
        };
        lines.AddRange(details);
        lines.Add(string.Empty);
        lines.Add("审核问题明细：");
        // One line per issue in the form [category][rule id][issue code] location：message, in the
        // order the audit returned them.
        lines.AddRange(issues.Select(issue =>
            $"[{issue.Category}][{issue.RuleId}][{issue.IssueCode}] {issue.Location}：{issue.Message}"));
        // Written as UTF-8 without a byte-order mark, overwriting any file already at that path.
        File.WriteAllLines(reportPath, lines, new UTF8Encoding(false));
    }
}
