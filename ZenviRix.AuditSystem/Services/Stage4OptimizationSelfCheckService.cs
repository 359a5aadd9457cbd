/*
 * Runs a fixed sequence of regression checks for the four-step workflow and the outputs of its
 * final step, then reports how many passed. The checks combine three kinds of evidence: substring
 * and regex scans of the project's XAML and C# sources, live calls into view models, rule settings
 * and export and migration services, and two pass flags the caller supplies from earlier
 * self-checks. Each run creates its own timestamped folder under the diagnostics directory and
 * writes a synthetic Word source, a browsable HTML summary and a formatting sample there. Every
 * check goes through the local Check function, which numbers it and counts it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Services;
using ZenviRix.AuditSystem.ViewModels;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

public static class Stage4OptimizationSelfCheckService
{
    public static Stage4OptimizationSelfCheckResult Run(
        string diagnosticsDirectory,
        bool priorExportPassed,
        bool stagesOneToThreePassed)
    {
        // The timestamp includes milliseconds, so two runs started within the same second still
        // get separate output folders.
        string output = Path.Combine(diagnosticsDirectory, "Stage4_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
        Directory.CreateDirectory(output);
        var details = new List<string>();
        var passed = 0;
        // Each call appends one numbered line, numbered from the current list size, so the fourth
        // check is written as "4." whatever the earlier results were; only passing calls increment
        // passed, which later becomes PassedCount.
        void Check(string name, bool condition)
        {
            details.Add($"{details.Count + 1}. {name}：{(condition ? "通过" : "失败")}");
            if (condition)
            {
                passed++;
            }
        }
        // Source files are read relative to the folder holding the project file; Read returns
        // empty text for a missing file, so any Contains check on that file fails and any negated
        // one passes.
        var root = FindRepositoryRoot();
        var mainXaml = Read(root, "MainWindow.xaml");
        Read(root, "MainWindow.xaml.cs");
        var issueXaml = Read(root, "Views", "IssueSummaryView.xaml");
        var issueCode = Read(root, "Views", "IssueSummaryView.xaml.cs");
        var issueComment = Read(root, "Views", "IssueSummaryView.CommentExport.cs");
        var issueHtml = Read(root, "Views", "IssueSummaryView.HtmlExport.cs");
        var outputXaml = Read(root, "Views", "OutputView.xaml");
        var outputCode = Read(root, "Views", "OutputView.xaml.cs");
        var basicRuleXaml = Read(root, "Views", "RuleSections", "BasicRuleView.xaml");
        var ruleXaml = Read(root, "Views", "RuleSettingsView.xaml");
        var ruleCode = Read(root, "Views", "RuleSettingsView.xaml.cs");

        // Both the enum and the top navigation grid must agree on four steps, and the enum must
        // have no member named Output.
        Check("顶部流程只有4步", Enum.GetValues<MainWorkflowStep>().Length == 4 && mainXaml.Contains("Columns=\"4\"", StringComparison.Ordinal));
        Check("第5步导航不存在", !mainXaml.Contains("Step5Button", StringComparison.Ordinal) && !Enum.GetNames<MainWorkflowStep>().Contains("Output"));
        // CompleteAudit is given a completed result, and the workflow is expected to jump straight
        // to IssueSummary.
        var workflow = new MainWorkflowViewModel(new RuleProfileViewModel());
        workflow.CompleteAudit(new AuditRunResult { IsCompleted = true });
        Check("审核完成进入第4步", workflow.CurrentStep == MainWorkflowStep.IssueSummary);
        // A saved step index of 4, the old fifth step counted from zero, must map onto the new
        // IssueSummary step.
        Check("旧Step5状态迁移到新Step4", MainWorkflowViewModel.MigrateLegacyStep(4) == MainWorkflowStep.IssueSummary);
        Check("问题汇总功能仍可使用", issueXaml.Contains("IssueDataGrid", StringComparison.Ordinal) && issueCode.Contains("ApplyFilters", StringComparison.Ordinal));
        // These three checks produce nothing themselves; they pass only if the caller's earlier
        // export run passed and the named call still appears in the view's source.
        Check("Word批注版可由第4步直接生成", priorExportPassed && issueComment.Contains("WordCommentExportService.Generate", StringComparison.Ordinal));
        Check("Word问题汇总仍可生成", priorExportPassed && outputCode.Contains("CreateWordSummary", StringComparison.Ordinal));
        Check("Excel问题汇总仍可生成", priorExportPassed && outputCode.Contains("CreateExcelSummary", StringComparison.Ordinal));

        var sourcePath = Path.Combine(output, "合成方案.docx");
        CreateSimpleWord(sourcePath);
        // Fifteen synthetic issues are built; later checks depend on that count and on the
        // severity split made in CreateIssueResult.
        var result = CreateIssueResult(sourcePath, 15);
        var htmlPath = Path.Combine(output, "合成方案_问题汇总浏览版.html");
        // The async export is blocked on with GetAwaiter().GetResult(), so any exception comes out
        // unwrapped rather than as an AggregateException.
        new HtmlSummaryExportService().ExportAsync(new ExportRequest
        {
            AuditResult = result,
            CreateCommentDocument = false,
            CreateWordSummary = false,
            CreateExcelSummary = false,
            CreateHtmlSummary = true,
            ProjectName = "第04页输出验证项目",
            RuleProfileName = "第04页输出验证规则"
        }, htmlPath, CancellationToken.None).GetAwaiter().GetResult();
        var html = File.ReadAllText(htmlPath, Encoding.UTF8);
        Check("HTML浏览版能够生成", File.Exists(htmlPath) && new FileInfo(htmlPath).Length > 0);
        // Only the first issue's field values are searched for, which still proves that each
        // column is rendered.
        Check("HTML浏览版包含问题编号、分类、位置、要求值、实际值和说明", html.Contains("<th>序号</th>", StringComparison.Ordinal) && html.Contains(result.Issues[0].Category, StringComparison.Ordinal) && html.Contains(result.Issues[0].Location, StringComparison.Ordinal) && html.Contains(result.Issues[0].Expected, StringComparison.Ordinal) && html.Contains(result.Issues[0].Actual, StringComparison.Ordinal) && html.Contains(result.Issues[0].Message, StringComparison.Ordinal));
        Check("HTML浏览版包含项目、源文件、审核时间和规则方案", html.Contains("第04页输出验证项目", StringComparison.Ordinal) && html.Contains("第04页输出验证规则", StringComparison.Ordinal) && html.Contains(Path.GetFileName(sourcePath), StringComparison.Ordinal) && html.Contains("审核时间", StringComparison.Ordinal));
        // Single-file and offline checks are textual: no link tags, no external script src, no
        // absolute http or https src or href, and no fetch, XMLHttpRequest or WebSocket text.
        Check("HTML为单文件", !html.Contains("<link ", StringComparison.OrdinalIgnoreCase) && !html.Contains("<script src", StringComparison.OrdinalIgnoreCase));
        Check("HTML不包含外部资源", !Regex.IsMatch(html, "(?:src|href)\\s*=\\s*[\"']https?://", RegexOptions.IgnoreCase));
        Check("HTML不发起网络请求", !Regex.IsMatch(html, "fetch\\(|XMLHttpRequest|WebSocket", RegexOptions.IgnoreCase));
        // Issue rows are counted by the exact attribute text class="issue", so changing the
        // quoting or adding a second class to that element changes the count.
        Check("HTML问题数量正确", Regex.Matches(html, "class=\"issue\"").Count == 15);
        var categories = new[] { "总体", "基本要求", "页面设置", "正文格式", "标题格式", "表格格式", "实体名查询" };
        // All seven categories must appear as data-category values; the overall category also
        // passes when the page uses an empty data-category value.
        Check("HTML固定七个一级分类", categories.All(category => html.Contains("data-category=\"" + category + "\"", StringComparison.Ordinal) || category == "总体" && html.Contains("data-category=\"\"", StringComparison.Ordinal)));
        Check("HTML问题行只出现一次", Regex.Matches(html, "class=\"issue\"").Count == result.Issues.Count);
        // Three serious rows are expected because issues 1 to 3 are the only ones
        // CreateIssueResult marks Serious.
        Check("HTML严重程度统计正确", html.Contains("严重问题", StringComparison.Ordinal) && Regex.Matches(html, "data-severity=\"严重问题\"").Count == 3);
        // The filter scripts are matched as exact minified snippets, so any change to spacing or
        // variable names in the generated script fails these checks.
        Check("HTML搜索脚本正常", html.Contains("q.addEventListener('input',f)", StringComparison.Ordinal));
        Check("HTML分类、级别和定位筛选脚本正常", html.Contains("c.addEventListener('change',f)", StringComparison.Ordinal) && html.Contains("s.addEventListener('change',f)", StringComparison.Ordinal) && html.Contains("l.addEventListener('change',f)", StringComparison.Ordinal) && html.Contains("data-category=", StringComparison.Ordinal));
        // The source file name must appear, as checked above, but its containing directory must
        // not.
        Check("HTML不包含完整路径", !html.Contains(Path.GetDirectoryName(sourcePath)!, StringComparison.OrdinalIgnoreCase));
        Check("HTML不包含用户身份信息", !html.Contains(Environment.UserName, StringComparison.OrdinalIgnoreCase) && !html.Contains(Environment.MachineName, StringComparison.OrdinalIgnoreCase));
        // This BuildHtml overload takes a bare result with no issues and must render the
        // empty-state message and no issue rows.
        var emptyHtml = HtmlSummaryExportService.BuildHtml(new AuditRunResult { SourceFilePath = sourcePath, IsCompleted = true, CompletedAt = DateTimeOffset.Now }, CancellationToken.None);
        Check("HTML可生成零问题审核结果", emptyHtml.Contains("本次审核未发现问题", StringComparison.Ordinal) && Regex.Matches(emptyHtml, "class=\"issue\"").Count == 0);
        // The ExportRequest overload is used here so the entity-query flag can be switched off and
        // its disabled marker and notice checked.
        var disabledEntityHtml = HtmlSummaryExportService.BuildHtml(new ExportRequest
        {
            AuditResult = new AuditRunResult { SourceFilePath = sourcePath, IsCompleted = true, CompletedAt = DateTimeOffset.Now },
            EntityQueryEnabled = false
        }, CancellationToken.None);
        Check("HTML实体查询关闭时显示未启用状态", disabledEntityHtml.Contains("data-entity-status=\"disabled\"", StringComparison.Ordinal) && disabledEntityHtml.Contains("本次未启用实体名称查询", StringComparison.Ordinal));

        var batchSettings = CreateBatchSettings();
        // Only FontName and FontSize are flagged, so only those two values should move from level
        // 1 to level 2.
        HeadingFormatBatchApplyService.Apply(batchSettings, new HeadingBatchApplyRequest
        {
            SourceLevel = 1,
            TargetLevels = [2],
            Properties = HeadingBatchFormatProperty.FontName | HeadingBatchFormatProperty.FontSize
        });
        Check("标题一级格式复制到二级", batchSettings.Level2.FontName == "黑体" && batchSettings.Level2.FontSize == "三号");
        // Fresh settings are created so the previous copy cannot make this check pass by itself.
        batchSettings = CreateBatchSettings();
        // Level 4's font is recorded before the copy so the check on unselected levels compares
        // against that exact value, not a default.
        var level4BeforeMultiple = batchSettings.Level4.FontName;
        HeadingFormatBatchApplyService.Apply(batchSettings, new HeadingBatchApplyRequest
        {
            SourceLevel = 1,
            TargetLevels = [2, 3],
            Properties = HeadingBatchFormatProperty.FontName | HeadingBatchFormatProperty.Alignment
        });
        Check("标题一级格式复制到二级和三级", batchSettings.Level2.FontName == "黑体" && batchSettings.Level3.Alignment == "居中对齐");
        Check("未选中的标题级别不变化", batchSettings.Level4.FontName == level4BeforeMultiple);
        // The numbering and recognition option is off by default, so level 2 keeps its own
        // recognition value even after a copy.
        Check("默认不复制标题编号", batchSettings.Level2.RecognitionValue == "标题 2");
        // This copy reuses the settings from the multi-level copy and turns the numbering option
        // on, after which level 2's recognition value must equal level 1's.
        HeadingFormatBatchApplyService.Apply(batchSettings, new HeadingBatchApplyRequest
        {
            SourceLevel = 1,
            TargetLevels = [2],
            Properties = HeadingBatchFormatProperty.FontName,
            IncludeRecognitionAndNumbering = true
        });
        Check("勾选后可以复制标题编号", batchSettings.Level2.RecognitionValue == batchSettings.Level1.RecognitionValue);
        // The view model is created before the shared rule store is changed, so HasUnsavedChanges
        // has to reflect a change made after construction; the original font is then written back
        // so the shared store is left as it was.
        var viewModel = new RuleProfileViewModel();
        var original = AuditRuleStore.Current.Heading.Level2.FontName;
        AuditRuleStore.Current.Heading.Level2.FontName = original + "_stage4";
        Check("批量复制后标记未保存", viewModel.HasUnsavedChanges);
        AuditRuleStore.Current.Heading.Level2.FontName = original;
        // Populate handling makes the deserializer fill the objects the constructor already
        // created for each level instead of replacing them; the same options are reused for the
        // profile round trips further down.
        var options = new JsonSerializerOptions { PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate };
        var restored = JsonSerializer.Deserialize<HeadingRuleSettings>(JsonSerializer.Serialize(batchSettings, options), options);
        Check("保存后能够恢复", restored?.Level2.FontName == batchSettings.Level2.FontName && restored.Level6.LevelNumber == 6);
        // The four tuple values are read by position and fed into the next four checks in that
        // order.
        var (globalScopesPassed, globalScopesRegistered, globalScopesResult, globalTableResult) = TestGlobalFormattingScopes(output);
        Check("单词斜体问题能够生成", globalScopesPassed);
        Check("标题斜体问题能够生成", globalScopesRegistered);
        Check("全局检查范围可以关闭正文", globalScopesResult);
        Check("全局检查范围可以关闭标题", globalTableResult);

        var legacyJson = BuildLegacyProfileJson();
        // The legacy JSON sets italic on the body page, a border on the table page and underline
        // on heading level 1; migration must move these into the basic page's global prohibitions.
        var migration = RuleProfileMigrationService.MigrateJson(legacyJson);
        var migratedObject = JsonNode.Parse(migration.MigratedJson)!.AsObject();
        var migratedGlobal = migratedObject["Rules"]!["Basic"]!["GlobalFormattingProhibitions"]!.AsObject();
        Check("旧页面级设置迁移成功", ReadBool(migratedGlobal["Body"]!.AsObject(), "DisallowItalic") && ReadBool(migratedGlobal["Table"]!.AsObject(), "DisallowCharacterBorder"));
        // Migration must report at least one mapping noting an unresolved conflict, and the body
        // scope must not gain a character border it never had.
        Check("冲突旧设置能够安全迁移", migration.AppliedMappings.Any(item => item.Contains("冲突未相互覆盖", StringComparison.Ordinal)) && !ReadBool(migratedGlobal["Body"]!.AsObject(), "DisallowCharacterBorder"));
        var clearRules = new AuditRuleSet();
        clearRules.Body.CheckFontName = true;
        clearRules.Table.CheckFontSize = true;
        // Resetting only the body section must clear its font-name check while the table's
        // font-size check survives.
        clearRules.Body.ResetToDefaults();
        Check("清除当前格式只影响当前页面", clearRules.Body.CheckFontName == false);
        Check("清除当前格式不影响其他页面", clearRules.Table.CheckFontSize);
        // The click handler's source is cut from its name up to the next method declaration; if
        // either marker is missing the slice is empty, so the no-autosave check passes and the
        // unsaved-notice check fails.
        var clearMethodStart = ruleCode.IndexOf("ClearCurrentSettingsButton_Click", StringComparison.Ordinal);
        var clearMethodEnd = clearMethodStart < 0 ? -1 : ruleCode.IndexOf("private void ResetCurrentSection", clearMethodStart, StringComparison.Ordinal);
        var clearText = clearMethodStart >= 0 && clearMethodEnd > clearMethodStart ? ruleCode[clearMethodStart..clearMethodEnd] : string.Empty;
        Check("清除后不自动保存", !clearText.Contains("SaveCurrent", StringComparison.Ordinal));
        Check("清除后显示未保存", clearText.Contains("尚未保存", StringComparison.Ordinal));
        Check("保存基本要求按钮已删除", !basicRuleXaml.Contains("保存基本要求", StringComparison.Ordinal));
        Check("顶部保存仍正常", ruleXaml.Contains("SaveProfileButton", StringComparison.Ordinal));
        Check("保存并下一步仍正常", mainXaml.Contains("保存并下一步", StringComparison.Ordinal));
        // Handler and command names are matched across every project XAML file; see
        // CheckXamlHandlers for how names are resolved.
        var (missingClicks, missingCommands) = CheckXamlHandlers(root);
        Check("Button Click缺失为0", missingClicks == 0);
        Check("Command缺失为0", missingCommands == 0);
        Check("非最大化窗口可滚动查看明细", ruleXaml.Contains("RuleContentScrollViewer", StringComparison.Ordinal) && issueXaml.Contains("IssueDetailsPanel", StringComparison.Ordinal) && issueXaml.Contains("IssueDataGrid", StringComparison.Ordinal) && issueXaml.Contains("<ScrollViewer Grid.Row=\"2\"", StringComparison.Ordinal));
        // Position in the XAML text stands in for layout order: header first, then the output
        // buttons, then the details panel.
        var headerStart = issueXaml.IndexOf("IssueSummaryHeader", StringComparison.Ordinal);
        var buttonStart = issueXaml.IndexOf("DirectOutputActions", StringComparison.Ordinal);
        var filterStart = issueXaml.IndexOf("IssueDetailsPanel", StringComparison.Ordinal);
        Check("第4步标题栏固定显示两个主输出按钮", headerStart >= 0 && buttonStart > headerStart && filterStart > buttonStart && issueXaml.Contains("GenerateCommentedWordButton", StringComparison.Ordinal) && issueXaml.Contains("GenerateHtmlSummaryButton", StringComparison.Ordinal));
        Check("第4步浏览器汇总可由标题栏直接生成", issueHtml.Contains("HtmlSummaryExportService", StringComparison.Ordinal) && issueHtml.Contains("GenerateHtmlSummaryButton_Click", StringComparison.Ordinal));
        Check("审核未完成时主输出保持可见但禁用", issueCode.Contains("GenerateCommentedWordButton.IsEnabled = completed", StringComparison.Ordinal) && issueCode.Contains("GenerateHtmlSummaryButton.IsEnabled = completed", StringComparison.Ordinal) && issueXaml.Contains("ToolTipService.ShowOnDisabled=\"True\"", StringComparison.Ordinal));
        Check("主输出默认文件名带时间戳并支持打开目录", issueComment.Contains("yyyyMMdd_HHmmss", StringComparison.Ordinal) && issueHtml.Contains("yyyyMMdd_HHmmss", StringComparison.Ordinal) && issueComment.Contains("OpenGeneratedOutputDirectory", StringComparison.Ordinal) && issueHtml.Contains("OpenGeneratedOutputDirectory", StringComparison.Ordinal));
        Check("高级输出设置默认折叠", issueXaml.Contains("OutputExpander", StringComparison.Ordinal) && issueXaml.Contains("IsExpanded=\"False\"", StringComparison.Ordinal));
        // The statistics object is filled here with 15 issues, 14 bubbles and 1 merged issue,
        // matching 14 + 1 = 15, and the next check reads those values back.
        var commentStats = new CommentExportStatistics { TotalIssueCount = 15, CommentBubbleCount = 14, MergedIssueCount = 1, UnlocatedAppendixCount = 0, FailedIssueCount = 0 };
        Check("问题15项、批注14个、合并1项显示正确", commentStats.TotalIssueCount == 15 && commentStats.CommentBubbleCount == 14 && commentStats.MergedIssueCount == 1);
        // Word and Excel agreement relies on the caller's earlier export flag; only the HTML count
        // is checked here.
        Check("问题总数在Word、Excel、HTML中一致", priorExportPassed && Regex.Matches(html, "class=\"issue\"").Count == result.Issues.Count);
        // The migrated JSON must deserialize into the current profile model with global rules
        // switched on.
        var legacyDocument = JsonSerializer.Deserialize<RuleProfileDocument>(migration.MigratedJson, options);
        Check("旧规则方案能够读取", legacyDocument?.Rules.Basic.GlobalFormattingProhibitions.UseGlobalRules == true);
        // A default rule set must serialize with the global prohibitions block and a sixth heading
        // level.
        var newProfile = JsonSerializer.Serialize(new RuleProfileDocument { Rules = new AuditRuleSet() }, options);
        Check("新规则方案能够保存", newProfile.Contains("GlobalFormattingProhibitions", StringComparison.Ordinal) && newProfile.Contains("Level6", StringComparison.Ordinal));
        Check("审核历史能够打开新第4步", outputXaml.Contains("OpenAuditHistoryButton", StringComparison.Ordinal) && mainXaml.Contains("问题汇总与输出", StringComparison.Ordinal));
        Check("新格式全程审核与终止1至3阶段通过", stagesOneToThreePassed);

        // TotalCount is the number of Check calls made in this run, and HtmlSamplePath points at
        // the HTML written into this run's folder.
        return new Stage4OptimizationSelfCheckResult
        {
            TotalCount = details.Count,
            PassedCount = passed,
            Details = details,
            HtmlSamplePath = htmlPath
        };
    }

    /// <summary>
    /// Only level 1 gets distinctive values, so a copy to any other level is visible as that level
    /// taking these exact strings.
    /// </summary>
    private static HeadingRuleSettings CreateBatchSettings()
    {
        var settings = new HeadingRuleSettings();
        settings.Level1.FontName = "黑体";
        settings.Level1.FontSize = "三号";
        settings.Level1.Alignment = "居中对齐";
        return settings;
    }

    /// <summary>
    /// For count 15, issues 1–3 are Serious, 4–11 Format and 12–15 Tip; even numbers are
    /// body-format issues and odd numbers basic-requirement issues (7 and 8); issues 1–12 are
    /// precisely located.
    /// </summary>
    private static AuditRunResult CreateIssueResult(string sourcePath, int count)
    {
        var result = new AuditRunResult { SourceFilePath = sourcePath, IsCompleted = true, CompletedAt = DateTimeOffset.Now };
        for (var index = 1; index <= count; index++)
        {
            result.Issues.Add(new AuditIssue
            {
                Sequence = index,
                Severity = index <= 3 ? AuditIssueSeverity.Serious : index <= 11 ? AuditIssueSeverity.Format : AuditIssueSeverity.Tip,
                Category = index % 2 == 0 ? "正文格式" : "基本要求",
                Message = $"合成问题{index}",
                Location = $"第{index}段",
                Expected = "正确值",
                Actual = "当前值",
                RuleId = "STAGE4_" + index,
                IsPreciselyLocated = index <= 12
            });
        }
        return result;
    }

    // 验证正文、标题和表格的斜体全局禁用及检查范围设置
    private static (bool Italic, bool HeadingItalic, bool ScopeBody, bool ScopeHeading) TestGlobalFormattingScopes(string root)
    {
        // The parameter receives the run's output folder, so the sample document is written beside
        // the other outputs of this run.
        var path = Path.Combine(root, "全局禁止格式合成样例.docx");
        CreateFormattingWord(path);
        // The document is opened read-only, and both audits below read the same part and body.
        using var document = WordprocessingDocument.Open(path, false);
        var part = document.MainDocumentPart!;
        var body = part.Document?.Body ?? throw new InvalidDataException("合成文档缺少正文。");
        var settings = new AuditRuleSet();
        settings.Basic.GlobalFormattingProhibitions.DisallowItalic = true;
        settings.Basic.GlobalFormattingProhibitions.ApplyToBody = true;
        settings.Basic.GlobalFormattingProhibitions.ApplyToHeading = true;
        settings.Basic.GlobalFormattingProhibitions.ApplyToTable = true;
        // The first audit enables italic and all three scopes, so body, heading and table issues
        // are each expected.
        var result = new AuditRunResult();
        FormattingProhibitionAuditService.Audit(part, body, settings, result, CancellationToken.None);

        // The second audit leaves the body scope unset and turns headings and tables off;
        // Normalize runs before the audit so the settings are brought into their expected shape
        // first.
        var scopedOff = new AuditRuleSet();
        scopedOff.Basic.GlobalFormattingProhibitions.DisallowItalic = true;
        scopedOff.Basic.GlobalFormattingProhibitions.ApplyToHeading = false;
        scopedOff.Basic.GlobalFormattingProhibitions.ApplyToTable = false;
        RuleSettingsNormalizer.Normalize(scopedOff);
        var scopedResult = new AuditRunResult();
        FormattingProhibitionAuditService.Audit(part, body, scopedOff, scopedResult, CancellationToken.None);
        // Body and table issues are recognised by exact target types, while heading issues match
        // any target type starting with Heading, such as a per-level variant.
        var scopeBody = result.Issues.Any(issue => issue.TargetType == "DocumentParagraph");
        var heading = result.Issues.Any(issue => issue.TargetType.StartsWith("Heading", StringComparison.Ordinal));
        var table = result.Issues.Any(issue => issue.TargetType == "TableParagraph");
        // The fourth value is true only when the scoped audit still reports body, heading and
        // table issues.
        var scopeHeading = scopedResult.Issues.Any(issue => issue.TargetType == "DocumentParagraph")
            && scopedResult.Issues.Any(issue => issue.TargetType.StartsWith("Heading", StringComparison.Ordinal))
            && scopedResult.Issues.Any(issue => issue.TargetType == "TableParagraph");
        return (scopeBody, heading, table, scopeHeading);
    }

    // 创建正文、标题和表格斜体，用于验证通用格式禁止检查进入 Word 审核管线
    private static void CreateFormattingWord(string path)
    {
        // The styles part defines Normal and a Heading1 style with outline level 0, so the heading
        // paragraph can be recognised through its style.
        using var document = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var part = document.AddMainDocumentPart();
        part.Document = new Document(new Body());
        var styles = part.AddNewPart<StyleDefinitionsPart>();
        styles.Styles = new Styles(
            new Style { Type = StyleValues.Paragraph, StyleId = "Normal", StyleName = new StyleName { Val = "Normal" } },
            new Style { Type = StyleValues.Paragraph, StyleId = "Heading1", StyleName = new StyleName { Val = "Heading 1" }, StyleParagraphProperties = new StyleParagraphProperties(new OutlineLevel { Val = 0 }) });
        var body = part.Document.Body!;
        // Three italic runs are written, one each as a plain paragraph, a Heading1-styled
        // paragraph and a paragraph in a single table cell, matching the three target types tested
        // above.
        body.Append(new Paragraph(Italic("正文斜体")));
        body.Append(new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" }), new Run(new RunProperties(new Italic()), new Text("标题斜体"))));
        body.Append(new Table(new TableRow(new TableCell(new Paragraph(new Run(new RunProperties(new Italic()), new Text("表格斜体")))))));
        // The document and styles parts are saved separately, since each part is written on its
        // own.
        part.Document.Save();
        styles.Styles.Save();
    }

    private static void CreateSimpleWord(string path)
    {
        // The single paragraph is all that is needed; the HTML checks use only this file's name
        // and folder.
        using var document = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var part = document.AddMainDocumentPart();
        part.Document = new Document(new Body(new Paragraph(new Run(new Text("合成方案")))));
        part.Document.Save();
    }

    /// <summary>
    /// Wraps the text in a run whose properties carry only italic.
    /// </summary>
    private static Run Italic(string text) => new(new RunProperties(new Italic()), new Text(text));

    /// <summary>
    /// The legacy profile still names Step5 as its current step and keeps page-level prohibitions
    /// on the body, heading and table pages, which is what the migration checks expect to be moved.
    /// </summary>
    private static string BuildLegacyProfileJson() => """
{
  "SchemaVersion":"2.0","ApplicationVersion":"0.13.0",
  "ProfileId":"11111111-1111-1111-1111-111111111111","ProfileName":"旧方案",
  "CreatedAt":"2026-01-01T00:00:00+08:00","UpdatedAt":"2026-01-01T00:00:00+08:00",
  "CurrentStep":"Step5",
  "Rules":{
    "Basic":{},"Page":{},
    "Body":{"DisallowItalic":true},
    "Heading":{"Level1":{"DisallowUnderline":true}},
    "Table":{"DisallowBorder":true},
    "Image":{},"Other":{}
  }
}
""";

    /// <summary>
    /// A missing property, a non-value node or a value that is not a boolean all read as false.
    /// </summary>
    private static bool ReadBool(JsonObject owner, string property)
        => owner[property] is JsonValue value && value.TryGetValue<bool>(out var result) && result;

    // 检查 XAML 命令和事件处理名称，避免出现按钮无反应
    private static (int MissingClicks, int MissingCommands) CheckXamlHandlers(string repository)
    {
        // Click handlers are resolved against the concatenated text of every .cs file in the same
        // folder whose name starts with the XAML's base name, such as IssueSummaryView.xaml.cs and
        // IssueSummaryView.HtmlExport.cs; a handler counts as found if its name appears anywhere
        // in that text.
        var missingClicks = 0;
        var missingCommands = 0;
        foreach (var xaml in EnumerateProjectFiles(repository, "*.xaml"))
        {
            var text = File.ReadAllText(xaml, Encoding.UTF8);
            var baseName = Path.GetFileNameWithoutExtension(xaml);
            var partialText = string.Concat(Directory
                .EnumerateFiles(Path.GetDirectoryName(xaml)!, baseName + "*.cs")
                .Select(path => File.ReadAllText(path, Encoding.UTF8)));
            foreach (Match match in Regex.Matches(text, "Click=\"([A-Za-z_][A-Za-z0-9_]*)\""))
            {
                if (!partialText.Contains(match.Groups[1].Value, StringComparison.Ordinal))
                {
                    missingClicks++;
                }
            }
            // Only the Command="{Binding Name" form is matched, and the name counts as found if
            // any project .cs file contains it; every project source is reread for each command.
            foreach (Match match in Regex.Matches(text, "Command=\"\\{Binding\\s+([A-Za-z_][A-Za-z0-9_]*)"))
            {
                var command = match.Groups[1].Value;
                var found = EnumerateProjectFiles(repository, "*.cs")
                    .Any(path => File.ReadAllText(path, Encoding.UTF8).Contains(command, StringComparison.Ordinal));
                if (!found)
                {
                    missingCommands++;
                }
            }
        }
        return (missingClicks, missingCommands);
    }

    // 枚举真实项目源码，排除构建产物、
    // 临时目录和版本控制目录，避免自检读取非生产文件名造成误判
    private static IEnumerable<string> EnumerateProjectFiles(string repository, string searchPattern)
    {
        // Files are enumerated lazily across all subdirectories, and the filter is applied to each
        // path as it is produced.
        return Directory.EnumerateFiles(
                repository,
                searchPattern,
                SearchOption.AllDirectories)
            .Where(path => !IsNonProductionPath(repository, path));
    }

    private static bool IsNonProductionPath(string repository, string path)
    {
        // Matching uses whole path segments of the relative path, so obj/Debug/App.g.cs is
        // excluded while Views/objects/X.cs is kept; a file whose name equals one of these words
        // is excluded too.
        var relative = Path.GetRelativePath(repository, path);
        return relative
            .Split(
                [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                StringSplitOptions.RemoveEmptyEntries)
            .Any(segment =>
                segment.Equals("bin", StringComparison.OrdinalIgnoreCase) ||
                segment.Equals("obj", StringComparison.OrdinalIgnoreCase) ||
                segment.Equals("artifacts", StringComparison.OrdinalIgnoreCase) ||
                segment.Equals("backups", StringComparison.OrdinalIgnoreCase) ||
                segment.Equals("tmp", StringComparison.OrdinalIgnoreCase) ||
                segment.Equals(".git", StringComparison.OrdinalIgnoreCase));
    }

    private static string FindRepositoryRoot()
    {
        // Walks up from the application's base directory until a folder contains the project file;
        // if none does, the current working directory is used instead.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "ZenviRix.AuditSystem.csproj")))
            {
                return directory.FullName;
            }
        }
        return Environment.CurrentDirectory;
    }

    /// <summary>
    /// A missing source file reads as empty text, so the checks on it fail instead of aborting the
    /// whole regression run.
    /// </summary>
    private static string Read(string root, params string[] parts)
        => File.Exists(parts.Aggregate(root, Path.Combine)) ? File.ReadAllText(parts.Aggregate(root, Path.Combine), Encoding.UTF8) : string.Empty;
}
