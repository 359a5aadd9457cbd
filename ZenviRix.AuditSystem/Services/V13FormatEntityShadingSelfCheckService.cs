/*
 * Builds a synthetic Word document covering bold, italic, person-name and table-shading cases,
 * audits it, and records 50 named pass/fail checks in a text report. `Run` first writes the sample
 * through `CreateSample` and its style, theme and table helpers, then hashes it. It then audits it
 * with every switch on and reads it back read-only through the formatting and shading resolvers. A
 * second audit with the switches off, two comment exports and a JSON round trip follow, and a
 * final hash check confirms the sample was not changed. The local `Assert` shares the `details`
 * list and the `passed` counter with `Run`, and the report is written after the try block, so it
 * appears even when a step throws.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Word;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 构造独立样例验证 v13 的加粗、斜体、同名实体批注与表格底纹开关。
/// </summary>
public static class V13FormatEntityShadingSelfCheckService
{
    /// <summary>
    /// Namespace used by `SetW` to write raw `w:` attributes that the sample needs to set directly.
    /// </summary>
    private const string WordNamespace =
        "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// Number of `Assert` calls in `Run` when no step throws; the run counts as complete only when
    /// this many entries exist.
    /// </summary>
    private const int ExpectedCheckCount = 50;

    /// <summary>
    /// Returns the expected total, the passed count, the numbered detail lines, the sample path and
    /// the report path; files go into a new folder under `diagnosticsDirectory`.
    /// </summary>
    public static V13FormatEntityShadingSelfCheckResult Run(string diagnosticsDirectory)
    {
        var details = new List<string>();
        var passed = 0;
        // The timestamp has millisecond precision, so each run writes into its own folder and
        // never reuses earlier output.
        var runTag = DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
        var outputDirectory = Path.Combine(diagnosticsDirectory,
            "V13FormatEntityShading_" + runTag);
        Directory.CreateDirectory(outputDirectory);
        var sample = Path.Combine(outputDirectory, "V13格式实体底纹合成样例.docx");
        var reportPath = Path.Combine(outputDirectory, "V13格式实体底纹专项回归.txt");
        var entityOutput = Path.Combine(outputDirectory, "V13实体批注映射.docx");
        var shadingOutput = Path.Combine(outputDirectory, "V13底纹批注映射.docx");

        // Each call appends one numbered entry; the number is `details.Count + 1`, so entries stay
        // sequential even when the outer catch adds an extra line.
        void Assert(string group, string name, Func<bool> assertion)
        {
            bool ok;
            // An exception inside the assertion, such as `First` finding no matching paragraph, is
            // recorded as a failure with its type and message, and the remaining checks still run.
            try { ok = assertion(); }
            catch (Exception ex)
            {
                details.Add($"{details.Count + 1}. [{group}] {name}：失败（{ex.GetType().Name}: {ex.Message}）");
                return;
            }
            details.Add($"{details.Count + 1}. [{group}] {name}：{(ok ? "通过" : "失败")}");
            if (ok) passed++;
        }

        // Exceptions outside assertion lambdas (sample creation, audits, exports) skip every later
        // check and leave `details` short of 50, which marks the run incomplete.
        try
        {
            CreateSample(sample);
            // Hashed before any audit or export so the last check can prove that those steps wrote
            // only to their own output files.
            var sourceHash = Hash(sample);
            var rules = CreateRules(true);
            // Audits synchronously with the rules fully enabled; `result` feeds every later
            // issue-based check.
            var result = new WordAuditEngine(null)
                .RunAsync(sample, rules, null, CancellationToken.None)
                .GetAwaiter().GetResult();
            Assert("主流程", "专项合成文档审核完成", () => result.IsCompleted && string.IsNullOrWhiteSpace(result.ErrorMessage));

            // Opened read-only (`false`) so that resolving formatting cannot alter the sample and
            // break the final hash check.
            using (var document = WordprocessingDocument.Open(sample, false))
            {
                var body = document.MainDocumentPart!.Document!.Body!;
                // Both resolvers read the same main part; character checks use `formatting` and
                // cell, paragraph and run checks use `shading`.
                var formatting = EffectiveFormattingResolver.GetOrCreate(document.MainDocumentPart);
                var shading = new EffectiveTableShadingResolver(document.MainDocumentPart);

                // Chinese text carrying only `w:bCs` must not resolve as bold, because `bCs`
                // applies to complex-script text only.
                Assert("加粗", "中文只有w:bCs不判定加粗", () =>
                    Characters(formatting, body, "正文仅bCs中文").All(item => !item.Bold));
                Assert("加粗", "中文w:b判定加粗", () =>
                    Characters(formatting, body, "正文直接b中文").All(item => item.Bold));
                // The paragraph uses `BoldStyle`, which is bold, but its run sets `w:b w:val="0"`,
                // so the direct off value must win over the inherited bold.
                Assert("加粗", "w:b val=0关闭样式继承", () =>
                    Characters(formatting, body, "正文关闭继承加粗").All(item => !item.Bold));
                // Arabic-script text is complex script, so here `w:bCs` is expected to make every
                // character bold.
                Assert("加粗", "复杂脚本读取w:bCs", () =>
                    Characters(formatting, body, "مرحبا").All(item => item.Bold));
                // Because `CreateRules` asks for no bold everywhere, any bold that is wrongly
                // detected would show up as an issue in body, heading or table text.
                Assert("加粗", "正文标题表格的bCs中文均不误报", () =>
                    !HasIssue(result, "正文仅bCs中文", "加粗")
                    && !HasIssue(result, "标题仅bCs中文", "加粗")
                    && !HasIssue(result, "表格仅bCs中文", "加粗"));
                Assert("加粗", "正文标题表格的w:b均报告", () =>
                    HasIssue(result, "正文直接b中文", "加粗")
                    && HasIssue(result, "标题直接b中文", "加粗")
                    && HasIssue(result, "表格直接b中文", "加粗"));

                // In the split paragraph, only the middle run holding "#" has `w:i`; the two
                // neighbouring Chinese runs have no italic.
                Assert("斜体", "局部ASCII井号读取w:i", () =>
                    Characters(formatting, body, "正文邻#接").Single(item => item.Character == "#").Italic);
                Assert("斜体", "井号相邻文字保持非斜体", () =>
                    Characters(formatting, body, "正文邻#接")
                        .Where(item => item.Character != "#")
                        .All(item => !item.Italic));
                Assert("斜体", "普通中文只有w:iCs不判定斜体", () =>
                    Characters(formatting, body, "正文仅iCs中文").All(item => !item.Italic));
                // Exactly three italic issues are expected, one each for body, heading and table.
                // Each must highlight only "#" with length 1 at a non-negative start and be
                // flagged as precisely located.
                Assert("斜体", "正文标题表格三个井号均精确报告", () =>
                {
                    var issues = result.Issues.Where(issue =>
                            issue.Message.Contains("斜体", StringComparison.Ordinal)
                            && new[] { "正文邻#接", "标题邻#接", "表格邻#接" }.Any(marker =>
                                issue.SourceText.Contains(marker, StringComparison.Ordinal)))
                        .ToArray();
                    return issues.Length == 3
                        && issues.All(issue => issue.HighlightText == "#"
                            && issue.CharacterLength == 1
                            && issue.CharacterStart >= 0
                            && issue.IsPreciselyLocated);
                });
                Assert("斜体", "iCs中文在正文标题表格均不误报", () =>
                    !HasIssue(result, "正文仅iCs中文", "斜体")
                    && !HasIssue(result, "标题仅iCs中文", "斜体")
                    && !HasIssue(result, "表格仅iCs中文", "斜体"));

                // Uses the marker text both as the check name and to find the cell whose shading
                // is resolved.
                void AssertCell(string marker, Func<EffectiveShadingValue, bool> assertion) =>
                    Assert("底纹", marker, () => assertion(ResolveCellShading(shading, body, marker)));
                AssertCell("无底纹单元格", value => !value.HasVisibleShading);
                // A white `clear` fill must resolve to RGB FFFFFF but count as not visible.
                AssertCell("纯白底纹", value => !value.HasVisibleShading && value.Rgb == "FFFFFF");
                AssertCell("自动底纹", value => !value.HasVisibleShading);
                AssertCell("黄色直接底纹", value => value.HasVisibleShading && value.Rgb == "FFFF00" && value.IsDirectFormatting);
                AssertCell("灰色直接底纹", value => value.HasVisibleShading && value.Rgb == "D9D9D9");
                // `themeFill="accent1"` resolves through the settings colour map to the theme's
                // accent1, 4472C4.
                AssertCell("主题色底纹", value => value.HasVisibleShading && value.Rgb == "4472C4");
                // The expected values follow from 4472C4 with 80 hex (128/255). Tint moves each
                // channel toward FF, e.g. 0x44 + (0xFF − 0x44) × 127/255 ≈ 0xA1, giving A1B8E1.
                // Shade scales each channel, e.g. 0x44 × 128/255 ≈ 0x22, giving 223962.
                AssertCell("主题Tint底纹", value => value.HasVisibleShading && value.Rgb == "A1B8E1");
                AssertCell("主题Shade底纹", value => value.HasVisibleShading && value.Rgb == "223962");
                // The cell itself has no shading; only the row's `trPr` has one, so the source
                // must name the row.
                AssertCell("整行底纹", value => value.HasVisibleShading && value.Source.Contains("行直接", StringComparison.Ordinal));
                AssertCell("表头样式底纹", value => value.HasVisibleShading && value.IsTableStyle && value.Source.Contains("firstRow", StringComparison.Ordinal));
                // `BandStyle` with `noHBand="0"` applies `band1Horz` to the first row and
                // `band2Horz` to the second; each row holds its own marker.
                AssertCell("奇数行带状底纹", value => value.HasVisibleShading && value.Source.Contains("band1Horz", StringComparison.Ordinal));
                AssertCell("偶数行带状底纹", value => value.HasVisibleShading && value.Source.Contains("band2Horz", StringComparison.Ordinal));
                AssertCell("第一列样式底纹", value => value.HasVisibleShading && value.Source.Contains("firstCol", StringComparison.Ordinal));
                // The cell also carries `gridSpan` 2, so a spanning cell must still report its own
                // fill.
                AssertCell("合并单元格底纹", value => value.HasVisibleShading && value.Rgb == "00B050");
                // The inner table sits inside the outer "外层嵌套容器" cell; `ResolveCellShading` must
                // pick the inner table, not its container.
                AssertCell("嵌套表格底纹", value => value.HasVisibleShading && value.Rgb == "7030A0");
                // This table's only paragraph is empty, so it is located by its FF0000 fill
                // instead of by text.
                AssertCell("空单元格底纹", value => value.HasVisibleShading && value.Rgb == "FF0000");
                // The paragraph's `pPr` holds the shading while its cell has none, so the source
                // must mark it as direct paragraph shading.
                Assert("底纹", "表格内段落底纹", () =>
                {
                    var paragraph = FindParagraph(body, "段落底纹标记");
                    var value = shading.ResolveParagraphShading(paragraph);
                    return value.HasVisibleShading && value.Source.Contains("段落直接", StringComparison.Ordinal);
                });
                Assert("底纹", "表格内文字底纹", () =>
                {
                    var run = FindParagraph(body, "文字底纹标记")
                        .Descendants<Run>()
                        .First(item => GetText(item).Contains("文字底纹标记", StringComparison.Ordinal));
                    var value = shading.ResolveRunShading(run);
                    return value.HasVisibleShading && value.Source.Contains("文字直接", StringComparison.Ordinal);
                });
                // `pct20` is a pattern with a white fill and a blue foreground colour, so it must
                // count as visible even though the fill is white.
                AssertCell("图案底纹", value => value.HasVisibleShading && value.IsPattern);
                // The cell sets white directly over `BaseFillStyle`'s F4B183, so the direct white
                // must override the style and hide the shading.
                AssertCell("直接白色覆盖样式", value => !value.HasVisibleShading && value.IsDirectFormatting);
                // `ChildFillStyle` has no fill of its own, so F4B183 must come through its
                // `basedOn` link to `BaseFillStyle`.
                AssertCell("BasedOn继承底纹", value => value.HasVisibleShading && value.IsTableStyle && value.Rgb == "F4B183");
            }

            // The off-run starts with table shading disabled and also turns off bold, italic,
            // heading and entity checks. Only the absence of shading issues is then asserted
            // against `offResult`.
            var offRules = CreateRules(false);
            offRules.Body.CheckBold = false;
            offRules.Body.DisallowItalic = false;
            offRules.Heading.Level1.IsEnabled = false;
            offRules.Table.CheckBold = false;
            offRules.Table.DisallowItalic = false;
            offRules.Entity.EnableEntityDetection = false;
            var offResult = new WordAuditEngine(null)
                .RunAsync(sample, offRules, null, CancellationToken.None)
                .GetAwaiter().GetResult();
            // Shading issues come from the enabled run; they feed all the following shading and
            // export checks.
            var shadingIssues = result.Issues.Where(issue => issue.RuleId == "TABLE.SHADING.DISALLOWED").ToArray();
            Assert("底纹", "关闭开关不执行表格底纹规则", () =>
                offResult.Issues.All(issue => issue.RuleId != "TABLE.SHADING.DISALLOWED"));
            // The yellow direct-fill cell must appear with its actual value written as "#FFFF00".
            Assert("底纹", "开启开关执行有效底纹规则", () =>
                shadingIssues.Length > 0 && shadingIssues.Any(issue => issue.Actual == "#FFFF00"));
            Assert("底纹", "白色、自动和直接白色覆盖不报告", () =>
                !HasRuleIssue(shadingIssues, "纯白底纹")
                && !HasRuleIssue(shadingIssues, "自动底纹")
                && !HasRuleIssue(shadingIssues, "直接白色覆盖样式"));
            // Paragraph and run shading must give issue codes that differ, matched by the marker
            // text held in the issue code.
            Assert("底纹", "段落和文字底纹问题类型分开", () =>
                HasIssueCode(shadingIssues, "表格内段落底纹")
                && HasIssueCode(shadingIssues, "表格内文字底纹"));
            // Every shading issue must state row and column in its location, and source, raw value
            // and parsed RGB in its message.
            Assert("底纹", "问题包含行列、来源、原始颜色和RGB", () =>
                shadingIssues.All(issue =>
                    issue.Location.Contains("行第", StringComparison.Ordinal)
                    && issue.Location.Contains("列", StringComparison.Ordinal)
                    && issue.Message.Contains("来源：", StringComparison.Ordinal)
                    && issue.Message.Contains("原始：", StringComparison.Ordinal)
                    && issue.Message.Contains("解析 RGB：", StringComparison.Ordinal)));
            // Issues are grouped by rule, code, node and character range; a group with more than
            // one member means the same spot was reported twice.
            Assert("底纹", "同一底纹位置不重复报告", () =>
                shadingIssues.GroupBy(issue => string.Join('|', issue.RuleId, issue.IssueCode,
                    issue.NodeId, issue.CharacterStart, issue.CharacterLength))
                    .All(group => group.Count() == 1));

            // Two paragraphs name 张三: one as the first person responsible for a group, one after a
            // role word; both must be reported.
            var zhangSan = result.Issues
                .Where(issue => issue.RuleId == "IDENTITY_PERSON_NAME" && issue.Actual == "张三")
                .ToArray();
            Assert("实体", "同一文档两处张三均报告", () => zhangSan.Length == 2);
            // Both node ids and locations must differ, which is what lets the export attach two
            // separate comments.
            Assert("实体", "两个张三位置和节点不同", () =>
                zhangSan.Select(issue => issue.NodeId).Distinct(StringComparer.Ordinal).Count() == 2
                && zhangSan.Select(issue => issue.Location).Distinct(StringComparer.Ordinal).Count() == 2);
            Assert("实体", "责任人语境和岗位后姓名均通过", () =>
                zhangSan.Any(issue => issue.DetectionSource == "PersonResponsibilityContextRule")
                && zhangSan.Any(issue => issue.DetectionSource == "PersonRoleContextRule"));
            // The role words on their own, such as "质量员负责检查。", must never become person-name
            // issues.
            Assert("实体", "岗位词不作为人员姓名报告", () =>
                result.Issues.All(issue => issue.RuleId != "IDENTITY_PERSON_NAME"
                    || issue.Actual is not ("质量员" or "项目经理")));
            // 李四 appears once after a role title and once before "任质量员", so exactly two name
            // issues are expected, with no extra issue for the role words.
            Assert("实体", "项目经理李四和李四任质量员只报告姓名", () =>
                result.Issues.Count(issue =>
                    issue.RuleId == "IDENTITY_PERSON_NAME" && issue.Actual == "李四") == 2);
            // Post-processes a fresh result holding only the two 张三 issues; the count must stay 2,
            // so same-name issues at different nodes are not merged.
            Assert("实体", "同名问题经后处理仍保留两条", () =>
            {
                var processed = new AuditRunResult();
                processed.Issues.AddRange(zhangSan);
                AuditResultPostProcessor.Process(processed, null);
                return processed.Issues.Count == 2;
            });

            // Exports comments for the 张三 issues into a separate file, leaving the sample
            // untouched.
            var entityExport = WordCommentExportService.Generate(
                sample,
                zhangSan,
                entityOutput,
                CancellationToken.None);
            Assert("批注", "两个张三生成两个独立批注", () =>
                entityExport.IsComplete
                && entityExport.AddedCommentCount == 2
                && entityExport.CommentedIssueCount == 2);

            // Keeps only cell-shading issues that have a located character range, one per node, so
            // each kept issue should map to a different cell's comment.
            var cellShadingIssues = shadingIssues
                .Where(issue => issue.IssueCode.Contains("单元格底纹", StringComparison.Ordinal)
                    && issue.Locator?.CharacterLength > 0)
                .GroupBy(issue => issue.NodeId, StringComparer.Ordinal)
                .Select(group => group.First())
                .ToArray();
            var shadingExport = WordCommentExportService.Generate(
                sample,
                cellShadingIssues,
                shadingOutput,
                CancellationToken.None);
            Assert("批注", "不同单元格底纹问题与批注数量一致", () =>
                shadingExport.IsComplete
                && shadingExport.AddedCommentCount == cellShadingIssues.Length
                && shadingExport.CommentedIssueCount == cellShadingIssues.Length);

            // `Populate` fills the existing nested objects of `AuditRuleSet` instead of replacing
            // them, so members missing from the JSON keep their constructor defaults.
            var options = new JsonSerializerOptions
            {
                PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate
            };
            var json = JsonSerializer.Serialize(rules, options);
            var restored = JsonSerializer.Deserialize<AuditRuleSet>(json, options) ?? new AuditRuleSet();
            Assert("配置", "新JSON保存恢复禁止表格底纹", () =>
                restored.Table.DisallowTableShading);
            // Old-style JSON without `DisallowTableShading` must leave that switch at its default,
            // which is expected to be off.
            var oldRestored = JsonSerializer.Deserialize<AuditRuleSet>(
                "{\"Table\":{\"CheckBold\":true}}", options) ?? new AuditRuleSet();
            Assert("配置", "旧JSON缺少字段时默认关闭", () =>
                !oldRestored.Table.DisallowTableShading);

            // Runs last so that it covers both audits, both exports and the resolver reads.
            Assert("配置", "原始合成Word未被修改", () => Hash(sample) == sourceHash);
        }
        catch (Exception ex)
        {
            // 异常独立形成失败条目，不中断前序计数和报告写出。
            details.Add("专项自检异常：" + AppLogService.SanitizeForDisplay(ex.ToString()));
        }

        // Success needs exactly 50 entries and 50 passes. An exception after 49 checks also makes
        // 50 entries, but `passed` is then at most 49.
        var complete = details.Count == ExpectedCheckCount;
        var success = complete && passed == ExpectedCheckCount;
        // Written UTF-8 without a BOM: header lines, a blank line, then the numbered details.
        File.WriteAllLines(reportPath, new[]
        {
            "v13 加粗、斜体、同名实体与表格底纹专项回归",
            $"执行时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            "结果：" + (success ? "通过" : "失败"),
            $"通过：{passed}/{ExpectedCheckCount}",
            $"实际检查条目：{details.Count}",
            "样例：" + sample,
            string.Empty
        }.Concat(details), new UTF8Encoding(false));
        return new V13FormatEntityShadingSelfCheckResult(
            ExpectedCheckCount,
            complete ? passed : Math.Min(passed, ExpectedCheckCount - 1),
            details,
            sample,
            reportPath);
    }

    /// <summary>
    /// Sets every bold requirement to "不加粗" and disallows italic, so any effective bold or italic
    /// becomes an issue. Entity detection is limited to person names, with the local model and
    /// dictionary off.
    /// </summary>
    private static AuditRuleSet CreateRules(bool tableShadingEnabled)
    {
        var rules = new AuditRuleSet();
        rules.Body.CheckBold = true;
        rules.Body.BoldRequirement = "不加粗";
        rules.Body.DisallowItalic = true;
        rules.Heading.Level1.IsEnabled = true;
        rules.Heading.Level1.CheckBold = true;
        rules.Heading.Level1.BoldRequirement = "不加粗";
        rules.Heading.Level1.DisallowItalic = true;
        // Appends the style id that the sample's heading paragraphs use, on its own line.
        rules.Heading.Level1.MappedStylesText += Environment.NewLine + "Heading1";
        rules.Table.CheckBold = true;
        rules.Table.BoldRequirement = "不加粗";
        rules.Table.DisallowItalic = true;
        rules.Table.DisallowTableShading = tableShadingEnabled;
        rules.Entity.EnableEntityDetection = true;
        rules.Entity.EnableLocalModel = false;
        rules.Entity.UseLocalDictionary = false;
        rules.Entity.CheckCompanyNames = false;
        rules.Entity.CheckPersonNames = true;
        rules.Entity.CheckPersonRoles = false;
        rules.Entity.CheckContactInformation = false;
        rules.Entity.CheckIdentityNumbers = false;
        rules.Entity.CheckHonorAndPerformance = false;
        return rules;
    }

    /// <summary>
    /// Styles and theme are added before the body, because the paragraphs and tables refer to style
    /// ids and theme colours that the resolvers look up.
    /// </summary>
    private static void CreateSample(string path)
    {
        using var document = WordprocessingDocument.Create(path,
            WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart();
        main.Document = new Document(new Body());
        AddStyles(main);
        AddThemeAndColorMap(main);
        var body = main.Document.Body!;

        // 加粗：w:bCs 是中文复杂脚本属性，不得误判为实际 w:b；
        // w:b val="0" 必须覆盖样式继承。
        body.Append(Paragraph("正文仅bCs中文", Property("bCs")));
        body.Append(Paragraph("正文直接b中文", Property("b")));
        // `BoldStyle` supplies inherited bold, and `Property("b", "0")` writes `w:b w:val="0"` to
        // switch it off.
        body.Append(StyledParagraph("正文关闭继承加粗", "BoldStyle", Property("b", "0")));
        body.Append(Paragraph("مرحبا", Property("bCs")));

        // ASCII 井号紧邻中文；只有“#”有 w:i，相邻中文不得产生斜体映射。
        body.Append(SplitItalicParagraph("正文邻", "#", "接"));
        // Plain Chinese text with only `w:iCs`; it must not count as italic.
        body.Append(Paragraph("正文仅iCs中文", Property("iCs")));
        body.Append(StyledParagraph("标题仅bCs中文", "Heading1", Property("bCs")));
        body.Append(StyledParagraph("标题直接b中文", "Heading1", Property("b")));
        body.Append(StyledSplitItalicParagraph("标题邻", "#", "接", "Heading1"));
        body.Append(StyledParagraph("标题仅iCs中文", "Heading1", Property("iCs")));
        // Wrapping in an array makes `Append` take the sequence overload for this single table.
        body.Append(new OpenXmlElement[]
        {
            TableOf(
                Paragraph("表格仅bCs中文", Property("bCs")),
                Paragraph("表格直接b中文", Property("b")),
                SplitItalicParagraph("表格邻", "#", "接"),
                Paragraph("表格仅iCs中文", Property("iCs")))
        });

        // 同一文档两处张三必须映射到不同批注，且岗位词不能被当作姓名。
        body.Append(new OpenXmlElement[]
        {
            TableOf(
                Paragraph("我公司设立以张三为第一责任人的质量管理小组。"),
                Paragraph("我公司配置专职质量员张三，以满足现场管理人员配置要求。"),
                Paragraph("质量员负责检查。"),
                Paragraph("项目经理李四负责现场。"),
                Paragraph("李四任质量员。"))
        });

        // 底纹来源和无底纹情况。
        body.Append(ShadingTable("无底纹单元格"));
        body.Append(ShadingTable("纯白底纹", CellShading("clear", "FFFFFF")));
        body.Append(ShadingTable("自动底纹", CellShading("clear", "auto")));
        body.Append(ShadingTable("黄色直接底纹", CellShading("clear", "FFFF00")));
        body.Append(ShadingTable("灰色直接底纹", CellShading("clear", "D9D9D9")));
        body.Append(ShadingTable("主题色底纹", CellShading("clear", themeFill: "accent1")));
        body.Append(ShadingTable("主题Tint底纹", CellShading("clear", themeFill: "accent1", tint: "80")));
        body.Append(ShadingTable("主题Shade底纹", CellShading("clear", themeFill: "accent1", shade: "80")));

        // The table is built unshaded, then shading is placed in its single row's `trPr` only.
        var rowShaded = ShadingTable("整行底纹");
        var shadedRow = rowShaded.Elements<TableRow>().Single();
        shadedRow.TableRowProperties = new TableRowProperties(
            CellShading("clear", "BDD7EE"));
        body.Append(rowShaded);
        body.Append(new OpenXmlElement[]
        {
            StyledTable("表头样式底纹", "FirstRowStyle", ("firstRow", "1"))
        });
        body.Append(new OpenXmlElement[]
        {
            StyledTable("奇数行带状底纹", "BandStyle",
                new[] { ("firstRow", "0"), ("noHBand", "0") },
                "奇数行带状底纹", "偶数行带状底纹")
        });
        body.Append(new OpenXmlElement[]
        {
            StyledColumnTable("第一列样式底纹", "FirstColStyle",
                new[] { ("firstRow", "0"), ("firstColumn", "1") },
                new[] { "第一列样式底纹", "第二列无底纹" })
        });
        var merged = ShadingTable("合并单元格底纹", CellShading("clear", "00B050"));
        // Adds a column span to the first cell's properties after its shading has already been
        // set.
        merged.GetFirstChild<TableRow>()!
            .GetFirstChild<TableCell>()!
            .TableCellProperties!
            .Append(new GridSpan { Val = 2 });
        body.Append(merged);

        var parent = ShadingTable("外层嵌套容器");
        var parentCell = parent.GetFirstChild<TableRow>()!.GetFirstChild<TableCell>()!;
        parentCell.Append(ShadingTable("嵌套表格底纹", CellShading("clear", "7030A0")));
        // Keeps a paragraph in the outer cell after the nested table, so the cell still ends with
        // a paragraph.
        parentCell.Append(Paragraph("嵌套表格结束"));
        body.Append(parent);

        // An empty marker makes `ShadingTable` create an empty paragraph, so the cell has no text
        // at all.
        body.Append(ShadingTable(string.Empty, CellShading("clear", "FF0000"),
            emptyCellIdentity: "空单元格底纹"));
        body.Append(new OpenXmlElement[]
        {
            TableOf(new Paragraph(
                new ParagraphProperties(CellShading("clear", "FFE699")),
                new Run(new Text("段落底纹标记"))))
        });
        body.Append(new OpenXmlElement[]
        {
            TableOf(new Paragraph(new Run(
                new RunProperties(CellShading("clear", "C6E0B4")),
                new Text("文字底纹标记"))))
        });
        // `val="pct20"` with a white fill and a blue `color` creates a patterned shading instead
        // of a solid one.
        body.Append(ShadingTable("图案底纹", CellShading("pct20", "FFFFFF", "0000FF")));
        body.Append(new OpenXmlElement[]
        {
            StyledTable("直接白色覆盖样式", "BaseFillStyle", Array.Empty<(string, string)>(),
                CellShading("clear", "FFFFFF"))
        });
        body.Append(new OpenXmlElement[]
        {
            StyledTable("BasedOn继承底纹", "ChildFillStyle", Array.Empty<(string, string)>())
        });
        main.Document.Save();
    }

    /// <summary>
    /// Defines the paragraph styles and the table styles used by the sample: plain fill, `basedOn`
    /// inheritance, `firstRow`, banded rows and `firstCol` conditional fills.
    /// </summary>
    private static void AddStyles(MainDocumentPart main)
    {
        var part = main.AddNewPart<StyleDefinitionsPart>();
        var styles = new Styles(
            new DocDefaults(
                new RunPropertiesDefault(new RunPropertiesBaseStyle()),
                new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle())),
            ParagraphStyle("Normal", "正文", isDefault: true),
            ParagraphStyle("Heading1", "标题 1", outlineLevel: 0),
            ParagraphStyle("BoldStyle", "加粗继承", runProperty: Property("b")),
            TableStyle("BaseFillStyle", "基础填充", null, "F4B183"),
            TableStyle("ChildFillStyle", "继承填充", "BaseFillStyle"),
            ConditionalTableStyle("FirstRowStyle", "表头样式", "firstRow", "5B9BD5"),
            BandTableStyle(),
            ConditionalTableStyle("FirstColStyle", "首列样式", "firstCol", "A9D18E"));
        part.Styles = styles;
        styles.Save();
    }

    /// <summary>
    /// An outline level of 0 marks the heading style. A run property is cloned, so one `Property`
    /// element can be reused without being attached to two parents.
    /// </summary>
    private static Style ParagraphStyle(string id, string name,
        int? outlineLevel = null, bool isDefault = false,
        OpenXmlElement? runProperty = null)
    {
        var style = new Style
        {
            Type = StyleValues.Paragraph,
            StyleId = id,
            Default = isDefault
        };
        style.Append(new StyleName { Val = name });
        if (outlineLevel is not null)
            style.Append(new StyleParagraphProperties(new OutlineLevel { Val = outlineLevel.Value }));
        if (runProperty is not null)
            style.Append(new StyleRunProperties(runProperty.CloneNode(true)));
        return style;
    }

    /// <summary>
    /// A fill becomes the style's whole-table cell shading; `basedOn` is written only when it is
    /// given, which is how `ChildFillStyle` inherits F4B183.
    /// </summary>
    private static Style TableStyle(string id, string name, string? basedOn,
        string? fill = null)
    {
        var style = new Style
        {
            Type = StyleValues.Table,
            StyleId = id
        };
        style.Append(new StyleName { Val = name });
        if (!string.IsNullOrWhiteSpace(basedOn))
            style.Append(new BasedOn { Val = basedOn });
        if (!string.IsNullOrWhiteSpace(fill))
            style.Append(new StyleTableCellProperties(CellShading("clear", fill)));
        return style;
    }

    /// <summary>
    /// The style has no base fill, so shading appears only where the table's look flags turn on the
    /// named condition.
    /// </summary>
    private static Style ConditionalTableStyle(string id, string name,
        string condition, string fill)
    {
        var style = TableStyle(id, name, null);
        style.Append(ConditionalShading(condition, fill));
        return style;
    }

    private static Style BandTableStyle()
    {
        var style = TableStyle("BandStyle", "带状样式", null);
        style.Append(ConditionalShading("band1Horz", "DDEBF7"));
        style.Append(ConditionalShading("band2Horz", "FFF2CC"));
        return style;
    }

    /// <summary>
    /// The condition name is written as a raw `w:type` attribute through `SetW`, with the cell
    /// shading inside `tcPr`.
    /// </summary>
    private static TableStyleProperties ConditionalShading(
        string condition, string fill)
    {
        var properties = new TableStyleProperties(
            new TableStyleConditionalFormattingTableCellProperties(
                CellShading("clear", fill)));
        SetW(properties, "type", condition);
        return properties;
    }

    /// <summary>
    /// Embeds a minimal theme whose accent1 is 4472C4, the base for the theme, tint and shade
    /// checks.
    /// </summary>
    private static void AddThemeAndColorMap(MainDocumentPart main)
    {
        var theme = main.AddNewPart<ThemePart>();
        using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(
            "<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" name=\"V13Theme\">\n" +
            "  <a:themeElements><a:clrScheme name=\"V13Colors\">\n" +
            "    <a:dk1><a:srgbClr val=\"000000\"/></a:dk1><a:lt1><a:srgbClr val=\"FFFFFF\"/></a:lt1>\n" +
            "    <a:dk2><a:srgbClr val=\"1F497D\"/></a:dk2><a:lt2><a:srgbClr val=\"EEECE1\"/></a:lt2>\n" +
            "    <a:accent1><a:srgbClr val=\"4472C4\"/></a:accent1><a:accent2><a:srgbClr val=\"ED7D31\"/></a:accent2>\n" +
            "    <a:accent3><a:srgbClr val=\"A5A5A5\"/></a:accent3><a:accent4><a:srgbClr val=\"FFC000\"/></a:accent4>\n" +
            "    <a:accent5><a:srgbClr val=\"5B9BD5\"/></a:accent5><a:accent6><a:srgbClr val=\"70AD47\"/></a:accent6>\n" +
            "    <a:hlink><a:srgbClr val=\"0563C1\"/></a:hlink><a:folHlink><a:srgbClr val=\"954F72\"/></a:folHlink>\n" +
            "  </a:clrScheme><a:fontScheme name=\"V13Fonts\"/><a:fmtScheme name=\"V13Formats\"/></a:themeElements>\n" +
            "</a:theme>")))
        {
            theme.FeedData(stream);
        }
        // The colour map in settings links names such as `accent1` and `bg1` to theme slots; theme
        // colours are resolved through this map.
        var settingsPart = main.AddNewPart<DocumentSettingsPart>();
        settingsPart.Settings = new Settings();
        var mapping = new ColorSchemeMapping();
        foreach (var item in new[]
        {
            ("bg1", "light1"), ("t1", "dark1"), ("bg2", "light2"), ("t2", "dark2"),
            ("accent1", "accent1"), ("accent2", "accent2"), ("accent3", "accent3"),
            ("accent4", "accent4"), ("accent5", "accent5"), ("accent6", "accent6"),
            ("hyperlink", "hyperlink"), ("followedHyperlink", "followedHyperlink")
        })
        {
            var (name, value) = item;
            SetW(mapping, name, value);
        }
        settingsPart.Settings.Append(mapping);
        settingsPart.Settings.Save();
    }

    /// <summary>
    /// Single-run paragraph; the optional property is cloned into `rPr`, so callers may share one
    /// instance.
    /// </summary>
    private static Paragraph Paragraph(string text, OpenXmlElement? runProperty = null)
    {
        var run = new Run(new Text(text));
        if (runProperty is not null)
            run.RunProperties = new RunProperties(runProperty.CloneNode(true));
        return new Paragraph(run);
    }

    private static Paragraph StyledParagraph(string text, string styleId,
        OpenXmlElement? runProperty = null)
    {
        var paragraph = Paragraph(text, runProperty);
        paragraph.ParagraphProperties = new ParagraphProperties(
            new ParagraphStyleId { Val = styleId });
        return paragraph;
    }

    /// <summary>
    /// Three runs, with `w:i` only on the middle one, so italic belongs to exactly the target text.
    /// </summary>
    private static Paragraph SplitItalicParagraph(string prefix, string target,
        string suffix)
    {
        return new Paragraph(
            new Run(new Text(prefix)),
            new Run(new RunProperties(Property("i")), new Text(target)),
            new Run(new Text(suffix)));
    }

    private static Paragraph StyledSplitItalicParagraph(string prefix,
        string target, string suffix, string styleId)
    {
        var paragraph = SplitItalicParagraph(prefix, target, suffix);
        paragraph.ParagraphProperties = new ParagraphProperties(
            new ParagraphStyleId { Val = styleId });
        return paragraph;
    }

    /// <summary>
    /// Only b, bCs, i and iCs are accepted; any other name throws. A value becomes `w:val`, e.g.
    /// `("b","0")` gives `&lt;w:b w:val="0"/&gt;`.
    /// </summary>
    private static OpenXmlElement Property(string localName,
        string? value = null)
    {
        OpenXmlElement element = localName switch
        {
            "b" => new Bold(),
            "bCs" => new BoldComplexScript(),
            "i" => new Italic(),
            "iCs" => new ItalicComplexScript(),
            _ => throw new ArgumentOutOfRangeException(nameof(localName), localName, "不支持的字符格式属性。")
        };
        if (value is not null)
            SetW(element, "val", value);
        return element;
    }

    /// <summary>
    /// Used for cell, row, paragraph and run shading alike. Null arguments write no attribute, so a
    /// call with only `themeFill` produces no `w:fill`.
    /// </summary>
    private static Shading CellShading(string value, string? fill = null,
        string? color = null, string? themeFill = null, string? tint = null,
        string? shade = null)
    {
        var shading = new Shading();
        SetW(shading, "val", value);
        SetW(shading, "fill", fill);
        SetW(shading, "color", color);
        SetW(shading, "themeFill", themeFill);
        SetW(shading, "themeFillTint", tint);
        SetW(shading, "themeFillShade", shade);
        return shading;
    }

    /// <summary>
    /// Null, empty or whitespace values are skipped, so optional attributes are simply left out
    /// instead of written empty.
    /// </summary>
    private static void SetW(OpenXmlElement element, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            element.SetAttribute(new OpenXmlAttribute("w", name, WordNamespace, value));
    }

    /// <summary>
    /// One row with one cell per paragraph, in the order given.
    /// </summary>
    private static Table TableOf(params Paragraph[] paragraphs)
    {
        var table = new Table(new TableProperties(), new TableRow());
        var row = table.GetFirstChild<TableRow>()!;
        foreach (var paragraph in paragraphs)
        {
            row.Append(new TableCell(new TableCellProperties(), paragraph));
        }
        return table;
    }

    /// <summary>
    /// Produces a single-row, single-cell table with the shading, if any, inside the cell's
    /// properties.
    /// </summary>
    private static Table ShadingTable(string marker,
        Shading? shading = null, string? emptyCellIdentity = null)
    {
        var properties = new TableCellProperties();
        if (shading is not null) properties.Append(shading);
        // OOXML 要求表格单元格至少包含一个块级段落；无文字单元格使用独立空段落承载，
        // 避免为制造空值而违反 Word Schema。
        var paragraph = string.IsNullOrEmpty(marker)
            ? new Paragraph()
            : Paragraph(marker);
        var cell = new TableCell(properties, paragraph);
        return new Table(
            new TableProperties(),
            new TableRow(cell));
    }

    /// <summary>
    /// Plain styled single-cell table without any direct cell shading.
    /// </summary>
    private static Table StyledTable(string marker, string styleId,
        params (string Name, string Value)[] lookAttributes)
    {
        return StyledTable(marker, styleId, lookAttributes,
            directCellShading: null);
    }

    private static Table StyledTable(string marker, string styleId,
        (string Name, string Value)[] lookAttributes,
        Shading? directCellShading)
    {
        // 直接单元格底纹用于构造“白色覆盖样式底纹”的对照：单元格显式为白色，
        // 覆盖表格样式继承的底纹。
        var table = ShadingTable(marker, directCellShading);
        ApplyStyle(table, styleId, lookAttributes);
        return table;
    }

    private static Table StyledTable(string marker, string styleId,
        (string Name, string Value)[] lookAttributes,
        params string[] rowMarkers)
    {
        // One single-cell row per marker, in order, so with banding the first marker gets
        // `band1Horz` and the second `band2Horz`.
        var table = new Table(new TableProperties());
        foreach (var text in rowMarkers)
        {
            table.Append(new TableRow(new TableCell(
                new TableCellProperties(), Paragraph(text))));
        }
        ApplyStyle(table, styleId, lookAttributes);
        return table;
    }

    /// <summary>
    /// One row, one cell per marker, so only the first cell is in the first column.
    /// </summary>
    private static Table StyledColumnTable(string marker, string styleId,
        (string Name, string Value)[] lookAttributes, string[] cellMarkers)
    {
        var row = new TableRow();
        foreach (var text in cellMarkers)
        {
            row.Append(new TableCell(
                new TableCellProperties(), Paragraph(text)));
        }
        var table = new Table(new TableProperties(), row);
        ApplyStyle(table, styleId, lookAttributes);
        return table;
    }

    /// <summary>
    /// `tblStyle` is prepended so it stays first in `tblPr`, and `tblLook` goes last; the look
    /// attributes decide which style conditions apply.
    /// </summary>
    private static void ApplyStyle(Table table, string styleId,
        IEnumerable<(string Name, string Value)> lookAttributes)
    {
        var properties = table.TableProperties ??
            table.PrependChild(new TableProperties());
        properties.PrependChild(new TableStyle { Val = styleId });
        var look = new TableLook();
        foreach (var (name, value) in lookAttributes)
        {
            SetW(look, name, value);
        }
        properties.Append(look);
    }

    /// <summary>
    /// Resolves formatting per visible character of the first paragraph that contains the marker.
    /// </summary>
    private static IReadOnlyList<ResolvedVisibleCharacterFormatting> Characters(
        EffectiveFormattingResolver resolver, Body body, string marker)
        => resolver.ResolveVisibleCharacterFormatting(
            FindParagraph(body, marker));

    /// <summary>
    /// Searches in document order and throws when no paragraph matches; inside an `Assert` this
    /// becomes a failure entry.
    /// </summary>
    private static Paragraph FindParagraph(Body body, string marker)
    {
        return body.Descendants<Paragraph>()
            .First(paragraph => GetText(paragraph).Contains(marker, StringComparison.Ordinal));
    }

    private static EffectiveShadingValue ResolveCellShading(
        EffectiveTableShadingResolver resolver, Body body, string marker)
    {
        // The empty cell has no text to match, so its table is found as the one whose own
        // paragraphs are all blank and which carries a FF0000 fill. `Single` requires it to
        // resolve to exactly one cell.
        if (marker == "空单元格底纹")
        {
            var blank = body.Descendants<Table>()
                .First(table => !OwnParagraphs(table)
                    .Any(paragraph => !string.IsNullOrWhiteSpace(GetText(paragraph)))
                    && table.Descendants<Shading>().Any(shading =>
                        shading.GetAttributes().Any(attribute =>
                            attribute.LocalName == "fill"
                            && string.Equals(attribute.Value, "FF0000",
                                StringComparison.OrdinalIgnoreCase))));
            return resolver.Resolve(blank).Single().Value;
        }
        // Matches only the table's own paragraphs. For "嵌套表格底纹", the outer table comes first in
        // document order, but its own text is "外层嵌套容器" and "嵌套表格结束", so the inner table is chosen.
        var table = body.Descendants<Table>()
            .First(table => OwnParagraphs(table)
                .Any(paragraph => GetText(paragraph).Contains(marker, StringComparison.Ordinal)));
        // Picks the resolved cell that holds the marker and falls back to
        // `EffectiveShadingValue.None` when no cell matches.
        return resolver.Resolve(table)
            .FirstOrDefault(item => item.Cell.Descendants<Paragraph>()
                .Any(paragraph => GetText(paragraph).Contains(marker, StringComparison.Ordinal)))
            ?.Value ?? EffectiveShadingValue.None;
    }

    /// <summary>
    /// A paragraph belongs to this table only if this table is its nearest table ancestor, which
    /// excludes text inside nested tables.
    /// </summary>
    private static IEnumerable<Paragraph> OwnParagraphs(Table table)
        => table.Descendants<Paragraph>()
            .Where(paragraph => paragraph.Ancestors<Table>().FirstOrDefault() == table);

    /// <summary>
    /// An issue matches when its source text holds the marker and its message holds the keyword,
    /// e.g. "加粗" or "斜体".
    /// </summary>
    private static bool HasIssue(AuditRunResult result, string marker, string keyword) =>
        result.Issues.Any(issue =>
            issue.SourceText.Contains(marker, StringComparison.Ordinal)
            && issue.Message.Contains(keyword, StringComparison.Ordinal));

    private static bool HasRuleIssue(IEnumerable<AuditIssue> issues, string marker) =>
        issues.Any(issue => issue.SourceText.Contains(marker, StringComparison.Ordinal));

    private static bool HasIssueCode(IEnumerable<AuditIssue> issues, string kind) =>
        issues.Any(issue => issue.IssueCode.Contains(kind, StringComparison.Ordinal));

    /// <summary>
    /// Joins all text nodes, so split runs such as "正文邻", "#", "接" still match the whole marker
    /// "正文邻#接".
    /// </summary>
    private static string GetText(OpenXmlElement element) =>
        string.Concat(element.Descendants<Text>().Select(text => text.Text));

    /// <summary>
    /// Uppercase hex SHA-256 of the file bytes; two equal strings mean the file content is
    /// unchanged.
    /// </summary>
    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
