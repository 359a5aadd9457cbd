/*
 * Runs each diagnostic self-check behind the startup switches in-process, and asserts their pass
 * flags, counts and report lines. Where a service needs a Word input, the test builds one with the
 * Open XML SDK in a temporary folder made for that test and deleted in Dispose. TextRun fixes
 * every font slot and both size elements, so a run's font and size hold whichever script its
 * characters use. Tests that set an environment variable or the current directory change
 * process-wide state, so they restore it in finally blocks.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Services;

namespace ZenviRix.AuditSystem.Tests;

/// <summary>
/// Two of the entity checks rename the deployed model file for a while, so these tests run alone.
/// </summary>
[CollectionDefinition(nameof(SelfCheckSwitchTests), DisableParallelization = true)]
public sealed class SelfCheckSwitchCollection;

/// <summary>
/// One test per diagnostic switch of App.OnStartup, each calling what the switch calls
/// (--export-self-test-console: ExportTests.ExportSelfCheck_Passes).
/// </summary>
[Collection(nameof(SelfCheckSwitchTests))]
public sealed class SelfCheckSwitchTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own uniquely named folder.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("zenvirix-selfcheck-").FullName;

    /// <summary>
    /// Recursive delete removes the generated documents, profiles and reports along with the
    /// folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public void RuntimeFontAuditConsole_IsStableAndCountsTheCalibriSuperscript()
    {
        // --runtime-font-audit-console: a table cell holding m³ whose ³ is Calibri, audited
        // against a profile that asks for 宋体 in tables.
        var document = CreateDocument("runtime-font.docx", new Table(new TableRow(new TableCell(new Paragraph(
            TextRun("管径108m", "宋体", "24"), TextRun("³", "Calibri", "24"))))));
        // The service takes a profile path, so the profile is exported to a JSON file first.
        var profilePath = Path.Combine(_directory, "runtime.auditprofile.json");
        var profile = new RuleProfileDocument();
        profile.Rules.Table.CheckFontName = true;
        profile.Rules.Table.FontName = "宋体";
        RuleProfileService.Export(profile, profilePath);

        // The three counts expected in SuperscriptCalibriCounts match the 3 passed here, as
        // --repeat 2 yields two counts in VerifierTests.
        var result = RuntimeDocumentAuditVerificationService.Run(document, profilePath, 3, _directory);

        Assert.True(result.IsStable);
        // Each count of 1 is the single Calibri ³ run, counted the same in every pass.
        Assert.Equal([1, 1, 1], result.SuperscriptCalibriCounts);
    }

    [Fact]
    public void LocalCharacter123SelfTestConsole_Passes()
    {
        // --local-character-123-self-test-console reads TestInputs/123.docx or the variable.
        Environment.SetEnvironmentVariable("ZENVIRIX_LOCAL_CHARACTER_DOCUMENT", CreateLocalCharacterDocument());
        try
        {
            // The path is looked up after the variable is set, so it resolves to the generated
            // document.
            var result = LocalCharacterFormat123SelfCheckService.Run(
                LocalCharacterFormat123SelfCheckService.FindDefaultDocumentPath(),
                _directory);
            Assert.True(result.Passed, string.Join(Environment.NewLine, result.Details));
        }
        finally
        {
            // Clears the variable even when the assertion fails, so later tests in the process do
            // not read a deleted file.
            Environment.SetEnvironmentVariable("ZENVIRIX_LOCAL_CHARACTER_DOCUMENT", null);
        }
    }

    [Fact]
    public void FormattingSelfTestConsole_Passes()
    {
        var result = EffectiveFormattingResolverSelfCheckService.Run();
        Assert.True(result.Passed, string.Join(Environment.NewLine, result.Details));
    }

    [Fact]
    public void EntityCheckboxLinkageSelfTestConsole_Passes()
    {
        var result = EntityCheckboxLibraryLinkageSelfCheckService.Run(_directory);
        Assert.True(result.Passed, string.Join(Environment.NewLine, result.Details));
    }

    [Fact]
    public void EntityPostProcessSelfTestConsole_Passes()
    {
        var result = EntityPostProcessingSelfCheckService.Run(_directory);
        Assert.True(result.Passed, string.Join(Environment.NewLine, result.Details));
    }

    [Fact]
    public void EntityCheckboxRuntimeAuditConsole_Passes()
    {
        // --entity-checkbox-runtime-audit-console reads ZENVIRIX_ENTITY_DOCUMENT.
        var document = CreateDocument("entity.docx", TextParagraph("安徽某某建设工程有限公司负责实施。"), TextParagraph("项目经理：张三"));

        // The document holds a company name and a person name after a label, the kinds of entity
        // the audit looks for.
        var result = EntityCheckboxRuntimeAuditVerificationService.Run(document, _directory, 5);

        // The failure message is the report file's text, so the service writes the report whether
        // or not it passes.
        Assert.True(result.Passed, File.ReadAllText(result.ReportFilePath));
    }

    [Fact]
    public void EastAsiaFontSlotSelfTestConsole_Passes()
    {
        var result = EastAsiaFontSlotSelfCheckService.Run(_directory);
        Assert.True(result.Passed, string.Join(Environment.NewLine, result.Details));
    }

    [Fact]
    public void RunLevelFormatSelfTestConsole_Passes()
    {
        var result = RunLevelFormattingRegressionSelfCheckService.Run(_directory);
        Assert.True(result.Passed, string.Join(Environment.NewLine, result.Details));
    }

    [Fact]
    public void TableAlignmentIndentSelfTestConsole_Passes()
    {
        var result = TableAlignmentAndIndentRegressionSelfCheckService.Run(_directory);
        Assert.True(result.Passed, string.Join(Environment.NewLine, result.Details));
    }

    [Fact]
    public void BlankLineLocalFormatSymbolSelfCheck_PassesAndWritesItsReport()
    {
        var result = BlankLineLocalFormatSymbolSelfCheckService.Run(_directory);

        Assert.True(result.Passed, string.Join(Environment.NewLine, result.Details));
        // Exactly five entries are expected in RepeatedIssueCounts.
        Assert.Equal(5, result.RepeatedIssueCounts.Count);
        Assert.Contains("结果：通过", File.ReadAllText(result.ReportFilePath));
    }

    [Fact]
    public void SelfTestConsole_RunsToItsEndAndWritesItsReport()
    {
        // Two of its checks read the source tree, found from the working directory when the
        // executable does not sit under it.
        var workingDirectory = Environment.CurrentDirectory;
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "ZenviRix.sln"))) root = root.Parent!;
        // The current directory is process-wide; it points at the app project so the tree-reading
        // checks find their files.
        Environment.CurrentDirectory = Path.Combine(root.FullName, "ZenviRix.AuditSystem");
        // Declared outside try so the result can be read after the finally block has restored the
        // directory.
        RegressionTestResult result;
        try
        {
            result = AuditRegressionTestService.Run();
        }
        finally
        {
            Environment.CurrentDirectory = workingDirectory;
        }

        var report = File.ReadAllLines(result.ReportFilePath);
        // No report line may start with 自检异常.
        Assert.DoesNotContain(report, line => line.StartsWith("自检异常", StringComparison.Ordinal));
        Assert.Contains("审核问题明细：", report);
        // Only the lines that must pass here: the README lists the others and why they fail.
        foreach (var rule in new[] { "审核主流程", "单个空格检测", "单个空行检测", "斜体禁止检测", "下划线禁止检测", "表格底纹检测", "已删除域代码规则不执行", "页码存在性检测", "A4纸张误报检查" })
        {
            // Each listed rule needs a line exactly "<rule>：通过", with the full-width colon.
            Assert.Contains(rule + "：通过", report);
        }

        foreach (var check in new[]
        {
            "有效格式解析自检", "文档定位自检", "历史定位回归", "核心稳定性第1步自检", "字符检测第2步自检",
            "v13加粗、斜体、同名实体与表格底纹专项自检", "真实空行、局部格式与符号专项自检", "工程单位字体与目录空白专项自检",
            "上下标格式与表格空行专项自检", "上标字符完整运行路径专项自检", "EastAsia font slot self-check", "Run-level formatting self-check"
        })
        {
            // The backreference \2 makes the passed and total counts equal: "有效格式解析自检：12/12通过"
            // matches, "有效格式解析自检：11/12通过" does not, and the colon may be full-width or ": ".
            Assert.Contains(report, line => Regex.IsMatch(line, "^" + Regex.Escape(check) + @"(：|: )(\d+)/\2 ?(通过|passed)$"));
        }

        // Any number may pass here, but the failure count must be exactly 0.
        Assert.Contains(report, line => Regex.IsMatch(line, @"^实体候选后处理专项自检：\d+通过，0失败$"));
    }

    [Fact]
    public async Task AuditWithEntityDetection_FindsCompanyAndPersonName()
    {
        var document = CreateDocument("audit-entities.docx", TextParagraph("建设单位：贵州某某建设有限公司"), TextParagraph("项目经理：张三"), TextParagraph("身份证号：110101199003077571"), TextParagraph("合作单位：安徽恒远建设有限公司和江苏华泰工程有限公司"), TextParagraph("联系邮箱：zhangsan@example.com."));
        var rules = new AuditRuleSet();
        // Everything else in the rule set keeps its default; only entity detection is switched on.
        rules.Entity.EnableEntityDetection = true;

        var result = await new WordAuditEngine().RunAsync(document, rules, null, CancellationToken.None);

        // The first company may be reported under any rule ID starting with IDENTITY_.
        Assert.Contains(result.Issues, issue => issue.RuleId.StartsWith("IDENTITY_", StringComparison.Ordinal) && issue.Actual == "贵州某某建设有限公司");
        Assert.Contains(result.Issues, issue => issue.RuleId == "IDENTITY_PERSON_NAME" && issue.Actual == "张三");
        // "证号" inside "身份证号" is no certificate label: the number stays the masked ID card.
        Assert.Contains(result.Issues, issue => issue.RuleId == "IDENTITY_ID_CARD" && issue.Actual == "110************71");
        // No issue of this kind may appear at all.
        Assert.DoesNotContain(result.Issues, issue => issue.RuleId == "IDENTITY_CERTIFICATE_NUMBER");
        // Two names joined by 和 stay two companies, and a full stop does not hide the address.
        Assert.Contains(result.Issues, issue => issue.RuleId == "IDENTITY_COMPANY_FULL_NAME" && issue.Actual == "江苏华泰工程有限公司");
        Assert.Contains(result.Issues, issue => issue.RuleId == "IDENTITY_EMAIL_ADDRESS" && issue.Actual == "zhangsan@example.com");
    }

    /// <summary>
    /// 123.docx as its checks describe it: body paragraphs and the one 表格 line in a table, 宋体
    /// 小四, except the twenty characters the check expects to be found.
    /// </summary>
    private string CreateLocalCharacterDocument()
    {
        // Local helpers: Ok builds the conforming run, 宋体 at 24 half-points, which is 12 pt; the
        // deviating runs differ in font or use 28 (14 pt) or 22 (11 pt).
        Paragraph Line(params Run[] runs) => new(runs);
        Run Ok(string text) => TextRun(text, "宋体", "24");
        var rows = new[]
        {
            Line(Ok("本合同项目计划工期：自开"), TextRun("工通", "宋体", "28"), Ok("知之日起365日历天。")),
            Line(Ok("宿城挡潮闸位于河口，东临海，西接城，南靠山，北依河，交通便利，水电齐备，场地开阔"), TextRun("，", "宋体", "28"), Ok("适宜施工。")),
            Line(Ok("挡潮闸主体结构的两个断面示意中钢筋"), TextRun("Φ", "仿宋_GB2312", "24"), Ok("12布置。")),
            Line(Ok("挡潮闸闸室及消力池段的结构剖面采用"), TextRun("Φ", "仿宋_GB2312", "24"), Ok("16钢筋。底板采用"), TextRun("Φ", "等线", "24"), Ok("20钢筋"), TextRun("。", "宋体", "28")),
            Line(Ok("宿城挡潮闸主体工程占建筑工程绝大部分，流程为测量"), TextRun("→", "仿宋_GB2312", "24"), Ok("开挖"), TextRun("→", "仿宋", "24"), Ok("基础"), TextRun("→", "宋体", "28"), Ok("主体"), TextRun("→", "宋体", "22"), Ok("装饰"), TextRun("→", "微软雅黑", "24"), Ok("验收。")),
            Line(Ok("本工程取弃土区布置于闸址下游"), TextRun("620m", "BKGeZi", "24"), Ok("处。")),
            Line(Ok("水泵流量108m"), TextRun("³", "宋体", "28"), Ok("/h。")),
            Line(Ok("水泥进场须具备合格证，含水率不超过"), TextRun("1%", "Batang", "24"), Ok("。")),
            Line(Ok("在混凝土浇筑前温度控制在5"), TextRun("~", "黑体", "24"), Ok("25℃。")),
            Line(Ok("闸室施工按①②③"), TextRun("④", "黑体", "24"), TextRun("⑤", "宋体", "22"), TextRun("⑥", "Batang", "24"), TextRun("⑦", "Dotum", "24"), TextRun("⑧", "仿宋_GB2312", "24"), Ok("顺序进行。"))
        };
        // Only the line containing "108m" is wrapped in a one-cell table, and all others stay body
        // paragraphs; the cast gives both branches of the conditional one type.
        return CreateDocument("123.docx", rows.Select(row => row.InnerText.Contains("108m", StringComparison.Ordinal) ? new Table(new TableRow(new TableCell(row))) : (OpenXmlElement)row).ToArray());
    }

    private string CreateDocument(string name, params OpenXmlElement[] content)
    {
        var path = Path.Combine(_directory, name);
        // The using declaration disposes the package when the method returns, so the file is
        // closed before any service opens it.
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        mainPart.Document = new Document(new Body(content));
        mainPart.Document.Save();
        return path;
    }

    /// <summary>
    /// The run has no properties, so its formatting comes from the document defaults.
    /// </summary>
    private static Paragraph TextParagraph(string text) => new(new Run(new Text(text)));

    /// <summary>
    /// All four RunFonts slots and both FontSize and FontSizeComplexScript are set, and
    /// Space=Preserve keeps edge spaces in the text.
    /// </summary>
    private static Run TextRun(string text, string font, string halfPoints) => new(
        new RunProperties(
            new RunFonts { Ascii = font, HighAnsi = font, EastAsia = font, ComplexScript = font },
            new FontSize { Val = halfPoints },
            new FontSizeComplexScript { Val = halfPoints }),
        new Text(text) { Space = SpaceProcessingModeValues.Preserve });
}
