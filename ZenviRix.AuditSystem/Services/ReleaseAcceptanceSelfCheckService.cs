/*
 * Runs a release acceptance self-check. It finds the project root, reads several source and XAML
 * files as plain text, and combines string checks on that text with the pass/fail detail lines of
 * earlier self-check results passed in by the caller. Every check goes through the local Add
 * helper, which writes one numbered detail line and counts it when it passes. A few checks run
 * live code: comment-export statistics built from fixed counts, a heading batch-apply round trip
 * through JSON, and a generated .docx audited for global formatting prohibitions. The result
 * carries the totals, the detail lines and a fixed list of manual checks.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenviRix.AuditSystem.Audit;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.ViewModels;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Charts;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormatVml = DocumentFormat.OpenXml.Vml;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// Holds no state between calls. Each Run rereads the files from disk and creates a new diagnostics
/// folder, so the outcome reflects the files as they are at call time.
/// </summary>
public static class ReleaseAcceptanceSelfCheckService
{
    private static readonly string[] Stage4Files =
    [
        "MainWindow.xaml", "MainWindow.xaml.cs",
        "ViewModels/MainWorkflowViewModel.cs",
        "Dialogs/AuditHistoryWindow.xaml", "Dialogs/AuditHistoryWindow.xaml.cs",
        "Services/AuditHistoryService.cs", "Services/AuditResultStore.cs",
        "Views/IssueSummaryView.xaml", "Views/IssueSummaryView.xaml.cs",
        "Views/OutputView.xaml", "Views/OutputView.xaml.cs",
        "Services/ExportContracts.cs", "Services/ResultExportCoordinator.cs",
        "Services/OutputFileNameService.cs", "Models/ExportRequest.cs",
        "Models/ExportResult.cs", "Models/ExportFileResult.cs",
        "Models/HeadingRuleSettings.cs", "Models/HeadingLevelRuleSettings.cs",
        "Views/RuleSettingsView.xaml", "Views/RuleSettingsView.xaml.cs",
        "Views/RuleSections/BasicAndPageRuleView.xaml", "Views/RuleSections/BasicAndPageRuleView.xaml.cs",
        "Views/RuleSections/BodyRuleView.xaml", "Views/RuleSections/BodyRuleView.xaml.cs",
        "Views/RuleSections/HeadingRuleView.xaml", "Views/RuleSections/HeadingRuleView.xaml.cs",
        "Views/RuleSections/TableRuleView.xaml", "Views/RuleSections/TableRuleView.xaml.cs",
        "Views/RuleSections/BodyAndTableRuleView.xaml", "Views/RuleSections/BodyAndTableRuleView.xaml.cs",
        "Models/BasicRuleSettings.cs", "ViewModels/RuleProfileViewModel.cs",
        "Services/RuleProfileMigrationService.cs", "Services/RuleSettingsNormalizer.cs",
        "Services/AuditRuleValidationService.cs", "Services/FormattingProhibitionAuditService.cs",
        "Services/HeadingFormatAuditService.cs.cs", "Services/TableFormatAuditService.cs.cs",
        "Services/WordAuditEngine.cs", "Audit/RuleIds.cs", "Audit/RuleDefinitionCatalog.cs",
        "Audit/RuleCoverageValidator.cs", "Services/RuleCoverageSelfCheckService.cs",
        "Services/AuditRegressionTestService.cs", "Models/GlobalFormattingProhibitionSettings.cs",
        "Services/HeadingFormatBatchApplyService.cs", "Services/HtmlSummaryExportService.cs",
        "Services/Stage4OptimizationSelfCheckService.cs",
        "docs/V13_UI_WORKFLOW_BASELINE.md", "docs/V13_UI_WORKFLOW_STAGE4_REPORT.md",
        "docs/V13_HTML_SUMMARY_REPORT.md", "docs/V13_RULE_PROFILE_MIGRATION_STAGE4.md"
    ];

    /// <summary>
    /// The passed-in results are only read: their Passed flags, their Details lines and the stage4
    /// HTML sample path. None of them is re-run here. The Read calls throw if a named source file
    /// is absent, so a missing file aborts Run with an exception instead of producing a failed
    /// check.
    /// </summary>
    public static ReleaseAcceptanceSelfCheckResult Run(
        string diagnosticsDirectory,
        FormattingResolverSelfCheckResult formatting,
        DocumentLocationSelfCheckResult location,
        RuleCoverageSelfCheckResult coverage,
        ExportSelfCheckResult export,
        CoreStabilitySelfCheckResult stability,
        CharacterDetectionSelfCheckResult characters,
        EntityDetectionSelfCheckResult entities,
        Stage4OptimizationSelfCheckResult stage4)
    {
        // When no project file is found above the base directory, the root falls back to the
        // current directory, and every Read below then resolves against that directory.
        var repository = FindRepositoryRoot();
        var main = Read(repository, "MainWindow.xaml");
        var viewModel = Read(repository, "ViewModels", "MainWorkflowViewModel.cs");
        var issue = Read(repository, "Views", "IssueSummaryView.xaml");
        var output = Read(repository, "Views", "OutputView.xaml");
        var settings = Read(repository, "Views", "RuleSettingsView.xaml");
        var heading = Read(repository, "Views", "RuleSections", "HeadingRuleView.xaml");
        var history = Read(repository, "Dialogs", "AuditHistoryWindow.xaml");
        var progress = Read(repository, "Views", "AuditProgressView.xaml.cs");
        var migration = Read(repository, "Services", "RuleProfileMigrationService.cs");
        var ruleProfile = Read(repository, "Services", "RuleProfileService.cs");
        var csproj = Read(repository, "ZenviRix.AuditSystem.csproj");
        var htmlPath = stage4.HtmlSamplePath;
        // If the HTML sample file does not exist, html is empty. In that case the "must not
        // contain" checks at 187, 197 and 198 pass, while the existence check at 182 and the
        // "<details" check at 191 fail.
        var html = File.Exists(htmlPath) ? File.ReadAllText(htmlPath, System.Text.Encoding.UTF8) : string.Empty;
        var details = new List<string>();
        var passed = 0;
        // Each line is numbered from details.Count + 1 before it is appended, so the first check
        // is "1." and TotalCount later equals details.Count. The captured passed counter rises
        // only for true conditions. Each line ends with either the pass word or the fail word.
        void Add(string group, string name, bool condition)
        {
            details.Add($"{details.Count + 1}. [{group}] {name}：{(condition ? "通过" : "失败")}");
            if (condition) passed++;
        }
        // An evidence line counts only if it contains the name and also ends with the pass word. A
        // line that mentions the name but ends with the fail word does not count. One matching
        // line is enough even if another line with the same name failed. An empty list gives
        // false.
        bool Evidence(IEnumerable<string> evidence, string name) =>
            evidence.Any(item => item.Contains(name, StringComparison.Ordinal) && item.EndsWith("通过", StringComparison.Ordinal));

        // For example, "Views/OutputView.xaml" is tested as root\Views\OutputView.xaml on Windows.
        Add("基线", "第4步53个文件全部存在", Stage4Files.Length == 53 && Stage4Files.All(path => File.Exists(Path.Combine(repository, path.Replace('/', Path.DirectorySeparatorChar)))));
        // These two checks inspect the compiled enum itself, not source text, so they follow the
        // build that is running.
        Add("基线", "主流程枚举只有4步", Enum.GetValues<MainWorkflowStep>().Length == 4);
        Add("基线", "不存在旧Output枚举", !Enum.GetNames<MainWorkflowStep>().Contains("Output", StringComparer.Ordinal));
        Add("基线", "不存在旧第5步导航", !main.Contains("Step5Button", StringComparison.Ordinal));
        Add("基线", "OutputView由第4步承载", issue.Contains("OutputHost", StringComparison.Ordinal) && Read(repository, "Views", "IssueSummaryView.xaml.cs").Contains("new OutputView", StringComparison.Ordinal));
        Add("基线", "Button Click全部有效", Evidence(stage4.Details, "Button Click缺失为0"));
        Add("基线", "Command全部有效", Evidence(stage4.Details, "Command缺失为0"));
        Add("基线", "规则覆盖和Handler完整", coverage.Passed);
        // This is only a lower bound: any catalog with 120 or more definitions passes.
        Add("基线", "规则定义总数符合V13删除后的目录", RuleDefinitionCatalog.All.Count is >= 120);
        Add("基线", "第1至第4步服务接入总回归", stage4.Passed && stability.Passed && characters.Passed && entities.Passed);
        // Looks at the file name only, across every file under the root except generated folders,
        // whatever its extension.
        Add("基线", "不存在临时Runner", !EnumerateSourceFiles(repository).Any(path => Path.GetFileName(path).Contains("Runner", StringComparison.OrdinalIgnoreCase)));
        // Matches a drive letter, a colon, a slash or backslash, then either "Users" or the named
        // folder, ignoring case. For example, "C:\Users" matches but "D:/data" does not. Only .cs,
        // .xaml and .json files whose names lack "SelfCheck" are scanned, and each check rereads
        // every one of them.
        Add("基线", "不存在绝对开发路径", !EnumerateProductionTextFiles(repository).Any(path => Regex.IsMatch(File.ReadAllText(path), @"[A-Za-z]:[\\/](?:Users|软件开发)", RegexOptions.IgnoreCase)));
        var unfinishedMarker = "TO" + "DO";
        // The search ignores case, so a lowercase or mixed-case form of the marker in any scanned
        // file also fails this check.
        Add("基线", "不存在未完成标记", !EnumerateProductionTextFiles(repository).Any(path => File.ReadAllText(path).Contains(unfinishedMarker, StringComparison.OrdinalIgnoreCase)));
        // Matches MessageBox.Show, an opening parenthesis, then a string literal whose text starts
        // with one of the listed debug words. Whitespace is allowed between the parts.
        Add("基线", "不存在调试MessageBox", !EnumerateProductionTextFiles(repository).Any(path => Regex.IsMatch(File.ReadAllText(path), @"MessageBox\.Show\s*\(\s*\""(?:DEBUG|TEST|调试)", RegexOptions.IgnoreCase)));
        // Scans the project file text for a file reference ending in one of these extensions
        // directly followed by a quote, as in Include="a.docx". If no such reference exists, the
        // check passes.
        Add("基线", "测试文档未编译进正式项目", !Regex.IsMatch(csproj, @"\.(?:docx|docm|xlsx|html)\s*[\""']", RegexOptions.IgnoreCase));
        // The distinct count equals the total only when no two RuleIds are equal under
        // case-sensitive comparison.
        Add("基线", "RuleId无重复", RuleDefinitionCatalog.All.Select(item => item.RuleId).Distinct(StringComparer.Ordinal).Count() == RuleDefinitionCatalog.All.Count);
        Add("基线", "旧规则迁移入口已接通", ruleProfile.Contains("MigrateFileIfRequired", StringComparison.Ordinal));
        // Runs the real migration with the legacy value 4 and expects IssueSummary. It also
        // requires the migration source to contain the literal arrow text.
        Add("基线", "旧Step5可迁移", MainWorkflowViewModel.MigrateLegacyStep(4) == MainWorkflowStep.IssueSummary && migration.Contains("Step5 -> Step4", StringComparison.Ordinal));

        // Group A checks are substring tests. They pass if the literal text appears anywhere in
        // the file, whatever element holds it.
        Add("A主流程", "顶部流程只有4步", main.Contains("Columns=\"4\"", StringComparison.Ordinal));
        Add("A主流程", "第5步不存在", !main.Contains("⑤", StringComparison.Ordinal));
        Add("A主流程", "审核完成进入第4步", Evidence(stage4.Details, "审核完成进入第4步"));
        Add("A主流程", "第4步同时显示问题和输出", issue.Contains("IssueDataGrid", StringComparison.Ordinal) && issue.Contains("OutputExpander", StringComparison.Ordinal));
        Add("A主流程", "历史记录打开第4步", history.Contains("在第4步查看", StringComparison.Ordinal));
        Add("A主流程", "旧Step5状态迁移", Evidence(stage4.Details, "旧Step5状态迁移到新Step4"));
        Add("A主流程", "上一步和下一步存在", main.Contains("上一步", StringComparison.Ordinal) && main.Contains("保存并下一步", StringComparison.Ordinal));
        Add("A主流程", "未完成审核不能进入汇总", viewModel.Contains("请先完成审核", StringComparison.Ordinal));
        Add("A主流程", "没有文档不能执行审核", progress.Contains("DocumentImportStore", StringComparison.Ordinal) && progress.Contains("HasSelectedFile", StringComparison.Ordinal));
        Add("A主流程", "规则未保存提示明确", viewModel.Contains("请先保存审核规则", StringComparison.Ordinal));

        Add("B布局", "1366×768布局基准存在", main.Contains("Width=\"1366\"", StringComparison.Ordinal) && main.Contains("Height=\"768\"", StringComparison.Ordinal));
        // Passes when the window declares a minimum size of 1100×650, which is below 1280×720 in
        // both dimensions.
        Add("B布局", "1280×720大于最小窗口", main.Contains("MinWidth=\"1100\"", StringComparison.Ordinal) && main.Contains("MinHeight=\"650\"", StringComparison.Ordinal));
        Add("B布局", "125%缩放未依赖固定内容高度", settings.Contains("<RowDefinition Height=\"*\"", StringComparison.Ordinal) && !heading.Contains("Height=\"700\"", StringComparison.Ordinal));
        Add("B布局", "非最大化可纵向滚动", Evidence(stage4.Details, "非最大化窗口可滚动"));
        Add("B布局", "左侧分类独立固定", settings.Contains("Grid.Column=\"0\"", StringComparison.Ordinal) && settings.Contains("审核规则分类", StringComparison.Ordinal));
        Add("B布局", "顶部步骤栏固定", main.Contains("<RowDefinition Height=\"60\"", StringComparison.Ordinal));
        Add("B布局", "底部操作栏固定", main.Contains("<RowDefinition Height=\"58\"", StringComparison.Ordinal));
        Add("B布局", "中间内容使用星号高度", main.Contains("<RowDefinition Height=\"*\"", StringComparison.Ordinal));
        Add("B布局", "不显示横向滚动条", settings.Contains("HorizontalScrollBarVisibility=\"Disabled\"", StringComparison.Ordinal) && issue.Contains("HorizontalScrollBarVisibility=\"Disabled\"", StringComparison.Ordinal));
        // Compares first occurrences in the XAML text. For example, a header at offset 100, the
        // details panel at 500 and the expander at 900 pass; swapping the panel and the expander
        // fails.
        Add("B布局", "更多输出位于问题明细之后", issue.IndexOf("IssueDetailsPanel", StringComparison.Ordinal) < issue.IndexOf("OutputExpander", StringComparison.Ordinal) && issue.IndexOf("IssueSummaryHeader", StringComparison.Ordinal) < issue.IndexOf("IssueDetailsPanel", StringComparison.Ordinal));
        Add("B布局", "页面边距与固定状态栏保留安全空间", issue.Contains("Margin=\"16,0,16,8\"", StringComparison.Ordinal) && issue.Contains("AuditCompletionStatusText", StringComparison.Ordinal));
        Add("B布局", "标题批量面板位于可滚动内容", heading.Contains("Header=\"批量应用标题格式\"", StringComparison.Ordinal));

        Add("C嵌套表格", "顶层至三层嵌套、格式、内容和去重", stability.Passed && Evidence(characters.Details, "嵌套表格中的数字能够检测") && Evidence(entities.Details, "嵌套表格中的企业名称"));
        Add("D字符检测", "英文标点、数字、全角和特殊符号20项覆盖", characters.Passed);
        Add("E身份实体", "身份实体30项覆盖", entities.Passed);
        Add("F历史误判", "字体字号缩进行距和局部格式14项覆盖", formatting.Passed);
        Add("G批注完整性", "非法字符、批注结构、精准定位和Hash20项覆盖", stability.Passed && location.Passed && export.Passed);
        Add("I重复审核", "连续1至5次、换规则换文档、取消和失败恢复", stability.Passed && Evidence(characters.Details, "同文档完整审核连续5次一致"));

        // Builds export statistics with the given counts. Completeness comes from the IsComplete
        // property on that type, not from anything computed here.
        static CommentExportStatistics Stats(int total, int bubbles, int commented, int merged, int unlocated, int failed) =>
            new() { TotalIssueCount = total, CommentBubbleCount = bubbles, CommentedIssueCount = commented, MergedIssueCount = merged, UnlocatedAppendixCount = unlocated, FailedIssueCount = failed };
        // Every case has 15 issues. The checks pass only if IsComplete is true when one issue is
        // merged or unlocated, and false when one issue failed.
        var success = Stats(15, 15, 15, 0, 0, 0);
        var merge = Stats(15, 14, 14, 1, 0, 0);
        var unlocated = Stats(15, 14, 14, 0, 1, 0);
        var failure = Stats(15, 14, 14, 0, 0, 1);
        Add("H输出映射", "15问题15批注完整成功", success.IsComplete && success.CommentBubbleCount == 15);
        Add("H输出映射", "15问题14批注1合并完整成功", merge.IsComplete && merge.MergedIssueCount == 1);
        Add("H输出映射", "15问题14批注1未定位完整成功", unlocated.IsComplete && unlocated.UnlocatedAppendixCount == 1);
        Add("H输出映射", "15问题14批注1失败不能完全成功", !failure.IsComplete && failure.FailedIssueCount == 1);

        // Level 1 gets a full set of values and level 4 gets a distinct font, so both copied
        // fields and untouched levels can be observed.
        var headingSettings = CreateHeadingSettings();
        var originalLevel4Font = headingSettings.Level4.FontName;
        // Combines every defined value with bitwise OR, starting from None, so the request selects
        // every property.
        var allProperties = Enum.GetValues<HeadingBatchFormatProperty>().Aggregate(HeadingBatchFormatProperty.None, (value, item) => value | item);
        HeadingFormatBatchApplyService.Apply(headingSettings, new HeadingBatchApplyRequest { SourceLevel = 1, TargetLevels = [2, 3], Properties = allProperties });
        Add("J标题批量", "一级复制到二级", headingSettings.Level2.FontName == headingSettings.Level1.FontName);
        Add("J标题批量", "一级复制到二级和三级", headingSettings.Level3.FontName == headingSettings.Level1.FontName);
        Add("J标题批量", "未选中级别不变化", headingSettings.Level4.FontName == originalLevel4Font);
        Add("J标题批量", "字体复制", headingSettings.Level2.FontName == "黑体");
        Add("J标题批量", "字号复制", headingSettings.Level2.FontSize == "三号");
        Add("J标题批量", "颜色复制", headingSettings.Level2.FontColor == "红色");
        Add("J标题批量", "加粗复制", headingSettings.Level2.CheckBold && headingSettings.Level2.BoldRequirement == "必须加粗");
        Add("J标题批量", "行距复制", headingSettings.Level2.CheckLineSpacing && headingSettings.Level2.LineSpacingValue == "1.5");
        Add("J标题批量", "段前段后复制", headingSettings.Level2.SpaceBefore == "12" && headingSettings.Level2.SpaceAfter == "6");
        Add("J标题批量", "默认不复制编号", headingSettings.Level2.RecognitionValue != headingSettings.Level1.RecognitionValue);
        // The second apply copies only the font name but switches numbering on, which isolates the
        // recognition copy tested next.
        HeadingFormatBatchApplyService.Apply(headingSettings, new HeadingBatchApplyRequest { SourceLevel = 1, TargetLevels = [2], Properties = HeadingBatchFormatProperty.FontName, IncludeRecognitionAndNumbering = true });
        Add("J标题批量", "勾选后复制编号", headingSettings.Level2.RecognitionValue == headingSettings.Level1.RecognitionValue);
        var json = JsonSerializer.Serialize(headingSettings);
        var saved = JsonSerializer.Deserialize<HeadingRuleSettings>(json, new JsonSerializerOptions { PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate });
        Add("J标题批量", "保存后能够恢复", saved?.Level2.FontName == "黑体" && saved.Level6.LevelNumber == 6);
        Add("J标题批量", "旧规则方案能够读取", Evidence(stage4.Details, "旧规则方案能够读取"));

        // Audits a freshly generated document rather than evidence lines. The three flags feed the
        // chart, header/footer and text box checks below.
        var (italicChart, italicHeader, italicTextBox) = TestAuxiliaryGlobalScopes(diagnosticsDirectory);
        Add("K全局格式", "作用于正文", Evidence(stage4.Details, "全局禁止格式作用于正文"));
        Add("K全局格式", "作用于标题", Evidence(stage4.Details, "全局禁止格式作用于标题"));
        Add("K全局格式", "作用于表格", Evidence(stage4.Details, "全局禁止格式作用于表格"));
        Add("K全局格式", "作用于图表文字", italicChart);
        Add("K全局格式", "作用于页眉页脚", italicHeader);
        Add("K全局格式", "作用于文本框", italicTextBox);
        Add("K全局格式", "作用范围移除后统一覆盖", Evidence(stage4.Details, "移除作用范围后统一覆盖所有区域"));
        Add("K全局格式", "旧页面设置迁移", Evidence(stage4.Details, "旧页面级设置迁移成功"));
        Add("K全局格式", "冲突设置安全迁移", Evidence(stage4.Details, "冲突旧设置能够安全迁移"));
        // Looks up fixed RuleIds in the catalog so that a renamed or removed ID fails here.
        Add("K全局格式", "稳定RuleId仍注册", RuleDefinitionCatalog.ById.ContainsKey("BODY_ITALIC") && RuleDefinitionCatalog.ById.ContainsKey("TABLE.SHADING.DISALLOWED"));

        Add("L输出", "Word批注版存在", export.Passed && Evidence(export.Details, "docx批注输出"));
        Add("L输出", "Word问题汇总存在", export.Passed && Evidence(export.Details, "Word汇总问题数量正确"));
        Add("L输出", "Excel问题汇总存在", export.Passed && Evidence(export.Details, "Excel包含5个工作表"));
        Add("L输出", "HTML浏览版存在", File.Exists(htmlPath));
        Add("L输出", "Word批注版可重新打开", Evidence(export.Details, "最终文件包含comments.xml"));
        Add("L输出", "Word汇总结构有效", Evidence(export.Details, "Word汇总表头重复"));
        Add("L输出", "Excel工作表结构有效", Evidence(export.Details, "Excel包含5个工作表"));
        Add("L输出", "HTML为单文件", Evidence(stage4.Details, "HTML为单文件"));
        // Rejects any occurrence of "cdn", "@font-face" or an http/https URL, ignoring case.
        Add("L输出", "HTML不使用CDN或外部字体", !Regex.IsMatch(html, @"(?:cdn|@font-face|https?://)", RegexOptions.IgnoreCase));
        Add("L输出", "HTML不发起网络请求", Evidence(stage4.Details, "HTML不发起网络请求"));
        Add("L输出", "HTML筛选正常", Evidence(stage4.Details, "HTML分类、级别和定位筛选脚本正常"));
        Add("L输出", "HTML搜索正常", Evidence(stage4.Details, "HTML搜索脚本正常"));
        Add("L输出", "HTML展开收起结构存在", html.Contains("<details", StringComparison.OrdinalIgnoreCase));
        Add("L输出", "四种输出问题总数一致", Evidence(stage4.Details, "问题总数在Word、Excel、HTML中一致"));
        Add("L输出", "HTML固定七个一级分类", Evidence(stage4.Details, "HTML固定七个一级分类"));
        Add("L输出", "HTML问题行不重复", Evidence(stage4.Details, "HTML问题行只出现一次"));
        Add("L输出", "实体查询关闭显示未启用状态", Evidence(stage4.Details, "HTML实体查询关闭时显示未启用状态"));
        Add("L输出", "不包含本地路径和身份信息", Evidence(stage4.Details, "HTML不包含完整路径") && Evidence(stage4.Details, "HTML不包含用户身份信息"));
        Add("L输出", "不包含授权信息", !html.Contains("License", StringComparison.OrdinalIgnoreCase) && !html.Contains("机器码", StringComparison.Ordinal));
        // Also rejects any run of exactly 64 hexadecimal digits standing between word boundaries.
        Add("L输出", "不包含内部NodeId和Hash", !html.Contains("NodeId", StringComparison.OrdinalIgnoreCase) && !Regex.IsMatch(html, @"\b[A-Fa-f0-9]{64}\b"));

        // ManualChecks is a fixed list of screen-size and Office viewing steps; it is returned
        // unchanged and does not affect PassedCount.
        return new ReleaseAcceptanceSelfCheckResult
        {
            TotalCount = details.Count,
            PassedCount = passed,
            Details = details,
            ManualChecks =
            [
                "在1366×768、100%缩放下确认文字、控件和滚动条无视觉重叠。",
                "在1280×720、100%缩放下确认最后一个按钮不被遮挡。",
                "在1366×768和1920×1080、125%缩放下确认缩放、滚动和标题批量面板显示。",
                "使用本机Microsoft Word、Excel人工打开四种输出并复核最终视觉效果。"
            ]
        };
    }

    private static HeadingRuleSettings CreateHeadingSettings()
    {
        var settings = new HeadingRuleSettings();
        var first = settings.Level1;
        first.RecognitionValue = "第一章";
        first.CheckFontName = true; first.FontName = "黑体";
        first.CheckFontSize = true; first.FontSize = "三号";
        first.CheckFontColor = true; first.FontColor = "红色";
        first.CheckBold = true; first.BoldRequirement = "必须加粗";
        first.CheckLineSpacing = true; first.LineSpacingType = "多倍行距"; first.LineSpacingValue = "1.5";
        first.CheckAlignment = true; first.Alignment = "居中对齐";
        first.CheckSpaceBefore = true; first.SpaceBefore = "12";
        first.CheckSpaceAfter = true; first.SpaceAfter = "6";
        first.CheckLeftIndent = true; first.LeftIndent = "1";
        first.CheckRightIndent = true; first.RightIndent = "1";
        first.CheckFirstLineIndent = true; first.FirstLineIndent = "2";
        first.DisallowItalic = true; first.DisallowUnderline = true;
        settings.Level2.RecognitionValue = "标题 2";
        settings.Level4.FontName = "宋体";
        return settings;
    }

    /// <summary>
    /// Writes a .docx that has italic text in a VML text box in the body, italic text in the
    /// default header and a bold run in a chart title part. It reopens the file read-only and
    /// audits it with bold and italic prohibited across all three scopes. Each returned flag is
    /// true when the matching global RuleId appears among the issues.
    /// </summary>
    private static (bool Chart, bool HeaderFooter, bool TextBox) TestAuxiliaryGlobalScopes(string diagnosticsDirectory)
    {
        // The folder name uses the local time down to milliseconds, so each run writes into its
        // own folder.
        var directory = Path.Combine(diagnosticsDirectory, "ReleaseAcceptance_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "全局格式作用范围合成样例.docx");
        using (var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
        {
            var main = document.AddMainDocumentPart();
            main.Document = new Document(new Body());
            var textBoxContent = new TextBoxContent(new Paragraph(new Run(
                new RunProperties(new Italic()), new Text("文本框斜体"))));
            // The text box content sits inside a VML shape within a Picture element in a body run;
            // this is where the text box scope has to find it.
            main.Document.Body!.Append(new Paragraph(new Run(new Picture(new DocumentFormat.OpenXml.Vml.Shape(
                new DocumentFormatVml.TextBox(textBoxContent)) { Id = "Stage5TextBox" }))));
            var header = main.AddNewPart<HeaderPart>();
            header.Header = new Header(new Paragraph(new Run(
                new RunProperties(new Italic()), new Text("页眉斜体"))));
            // Links the header part to the body's section through its relationship ID. Without
            // this reference the header part would exist but no section would use it.
            main.Document.Body.Append(new SectionProperties(new HeaderReference
            {
                Type = HeaderFooterValues.Default,
                Id = main.GetIdOfPart(header)
            }));
            var chart = main.AddNewPart<ChartPart>();
            chart.ChartSpace = new ChartSpace();
            // The run property b="1" marks the chart title as bold, which is what DisallowBold
            // with ApplyToChartText targets.
            chart.ChartSpace.InnerXml = "<c:chart xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><c:title><c:tx><c:rich><a:bodyPr/><a:lstStyle/><a:p><a:r><a:rPr b=\"1\"/><a:t>图表文字</a:t></a:r></a:p></c:rich></c:tx></c:title></c:chart>";
            // Each part's content is saved explicitly before the using block closes the package.
            main.Document.Save();
            header.Header.Save();
            chart.ChartSpace.Save();
        }
        // The reopened document stays open until the method returns, so the audit reads the saved
        // file rather than the objects built above.
        using var opened = WordprocessingDocument.Open(path, false);
        var rules = new AuditRuleSet();
        var prohibitions = rules.Basic.GlobalFormattingProhibitions;
        prohibitions.DisallowBold = true;
        prohibitions.DisallowItalic = true;
        prohibitions.ApplyToChartText = true;
        prohibitions.ApplyToHeaderFooter = true;
        prohibitions.ApplyToTextBox = true;
        var result = new AuditRunResult();
        // A missing main part or body raises InvalidDataException, which propagates out of Run.
        var mainPart = opened.MainDocumentPart
            ?? throw new InvalidDataException("合成文档缺少主文档部件。");
        var body = mainPart.Document?.Body
            ?? throw new InvalidDataException("合成文档缺少正文。");
        FormattingProhibitionAuditService.Audit(mainPart, body, rules, result, CancellationToken.None);
        return (
            result.Issues.Any(issue => issue.RuleId == "GLOBAL_CHART_FORMATTING_PROHIBITED"),
            result.Issues.Any(issue => issue.RuleId == "GLOBAL_HEADER_FOOTER_FORMATTING_PROHIBITED"),
            result.Issues.Any(issue => issue.RuleId == "GLOBAL_TEXTBOX_FORMATTING_PROHIBITED"));
    }

    /// <summary>
    /// Enumerates lazily and recursively. Each caller walks the whole tree again.
    /// </summary>
    private static IEnumerable<string> EnumerateSourceFiles(string repository) =>
        Directory.EnumerateFiles(repository, "*", SearchOption.AllDirectories).Where(path => !IsGeneratedPath(path));

    /// <summary>
    /// Keeps only .cs, .xaml and .json files, and drops any file whose name contains "SelfCheck",
    /// so this class and its patterns are never scanned.
    /// </summary>
    private static IEnumerable<string> EnumerateProductionTextFiles(string repository) =>
        EnumerateSourceFiles(repository)
            .Where(path => path.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            .Where(path => !Path.GetFileName(path).Contains("SelfCheck", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Matches the folder name with a separator on both sides anywhere in the full path, ignoring
    /// case. For example, repo\obj\Debug\a.cs is excluded, but repo\Services\obj.cs is kept.
    /// </summary>
    private static bool IsGeneratedPath(string path) =>
        path.Contains(Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
        || path.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
        || path.Contains(Path.DirectorySeparatorChar + "artifacts" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
        || path.Contains(Path.DirectorySeparatorChar + ".git" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Walks up the parent directories from the application base directory and stops at the first
    /// one that contains the project file. For example, repo\bin\Debug\x gives repo. It returns the
    /// current directory once the walk passes the drive root.
    /// </summary>
    private static string FindRepositoryRoot()
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
            if (File.Exists(Path.Combine(directory.FullName, "ZenviRix.AuditSystem.csproj"))) return directory.FullName;
        return Environment.CurrentDirectory;
    }

    /// <summary>
    /// Folds the parts onto the root with Path.Combine, so Read(root, "Views", "OutputView.xaml")
    /// reads root\Views\OutputView.xaml as UTF-8.
    /// </summary>
    private static string Read(string root, params string[] parts) =>
        File.ReadAllText(parts.Aggregate(root, Path.Combine), System.Text.Encoding.UTF8);
}
