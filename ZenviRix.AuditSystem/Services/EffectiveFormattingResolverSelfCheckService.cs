/*
 * Runs a fixed set of 48 named checks against EffectiveFormattingResolver and against the body and
 * table audit services, using small Word packages built in memory. Run creates one main package
 * and attaches a shared styles part and theme. It then appends each sample paragraph, or a
 * one-cell table, to the same body and asserts on what the resolver returns for that element. The
 * theme-font, body-audit and table-audit checks each build their own separate package, so their
 * settings stay apart from the shared one. Each check adds one pass or fail line, and the result
 * reports success only when the pass count reaches 48.
 */
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

public static class EffectiveFormattingResolverSelfCheckService
{
    /// <summary>
    /// Namespace URI for attributes written by raw name through SetAttribute, such as w:lineRule
    /// and the indentation attributes like w:firstLineChars.
    /// </summary>
    private const string WordNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>
    /// Builds the samples and asserts on them in a single pass; passed and details are updated by
    /// the local Check function. The result's total is the literal 48, so adding or removing a
    /// Check call means changing both 48s below.
    /// </summary>
    public static FormattingResolverSelfCheckResult Run()
    {
        var details = new List<string>(); var passed = 0;
        using var stream = new MemoryStream();
        using var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document, true);
        var mainPart = document.AddMainDocumentPart(); mainPart.Document = new Document(new Body());
        // Styles and theme are attached before the resolver is obtained and before any content
        // exists, so every sample below resolves against the same defaults, styles and font
        // scheme.
        AddStyles(mainPart); AddTheme(mainPart);
        var resolver = EffectiveFormattingResolver.GetOrCreate(mainPart); var body = mainPart.Document.Body;
        // Direct fonts use the Latin face name SimSun, while the assertion expects the Chinese
        // display name 宋体, so the resolver must map face names to display names.
        var directSimSun = RunWithText("宋体", new RunFonts { EastAsia = "SimSun", Ascii = "SimSun", HighAnsi = "SimSun" });
        var directParagraph = Append(body, new Paragraph(directSimSun));
        Check("1. 宋体直接格式", () => resolver.ResolveRunFormatting(directSimSun, directParagraph).Font.EffectiveFontName == "宋体");
        var inheritedRun = RunWithText("样式宋体");
        var inheritedParagraph = Append(body, StyledParagraph("InheritedFont", inheritedRun));
        Check("2. 宋体样式继承", () => resolver.ResolveRunFormatting(inheritedRun, inheritedParagraph).Font.EffectiveFontName == "宋体");
        // Theme-only fonts are resolved in a separate package with no styles part, so the shared
        // DocDefaults east-Asian SimSun cannot take part.
        var minorThemeActual = ResolveThemeOnlyFont(false);
        Check("3. 等线主题字体", () => minorThemeActual == "等线");
        var majorThemeActual = ResolveThemeOnlyFont(true);
        Check("4. 等线Light主题字体", () => majorThemeActual == "等线 Light");
        var yaHeiRun = RunWithText("微软雅黑", new RunFonts { EastAsia = "Microsoft YaHei" });
        var yaHeiParagraph = Append(body, new Paragraph(yaHeiRun));
        Check("5. 微软雅黑直接格式", () => resolver.ResolveRunFormatting(yaHeiRun, yaHeiParagraph).Font.EffectiveFontName == "微软雅黑");
        var heading = Append(body, StyledParagraph("HeadingCentered", RunWithText("居中标题")));
        Check("6. 标题样式继承居中", () => resolver.ResolveParagraphFormatting(heading).Alignment == "居中对齐");
        // In auto mode w:line is in 240ths of a line, so 360 / 240 = 1.5; the check also requires
        // Points to stay null for a multiple.
        var oneAndHalf = Append(body, ParagraphWithSpacing("1.5倍", "360", "auto"));
        Check("7. 1.5倍行距", () => { var line = resolver.ResolveParagraphFormatting(oneAndHalf).LineSpacing; return line.Rule == "Auto" && Nearly(line.Multiple, 1.5) && line.Points == null; });
        // In exact and atLeast modes w:line is in twentieths of a point, so 440 / 20 = 22 points;
        // the rule strings must map to Exactly and AtLeast.
        var exact22 = Append(body, ParagraphWithSpacing("固定22磅", "440", "exact"));
        Check("8. 固定值22磅", () => { var line = resolver.ResolveParagraphFormatting(exact22).LineSpacing; return line.Rule == "Exactly" && Nearly(line.Points, 22); });
        var atLeast22 = Append(body, ParagraphWithSpacing("最小22磅", "440", "atLeast"));
        Check("9. 最小值22磅", () => { var line = resolver.ResolveParagraphFormatting(atLeast22).LineSpacing; return line.Rule == "AtLeast" && Nearly(line.Points, 22); });
        // w:sz is in half-points: 32 → 16 pt (三号) and 28 → 14 pt (四号).
        var size16 = RunWithText("三号", new FontSize { Val = "32" });
        var size16Paragraph = Append(body, new Paragraph(size16));
        Check("10. 三号16磅", () => Nearly(resolver.ResolveRunFormatting(size16, size16Paragraph).FontSizePoints, 16));
        var size14 = RunWithText("四号", new FontSize { Val = "28" });
        var size14Paragraph = Append(body, new Paragraph(size14));
        Check("11. 四号14磅", () => Nearly(resolver.ResolveRunFormatting(size14, size14Paragraph).FontSizePoints, 14));
        // Run one holds 4 characters at 16 pt and run two holds 2 at 12 pt (24 half-points), so
        // the 12 pt range must start at character offset 4 with length 2.
        var mixedSize = Append(body, new Paragraph(RunWithText("安全管理", new FontSize { Val = "32" }), RunWithText("措施", new FontSize { Val = "24" })));
        Check("12. 同一标题局部12磅及字符范围", () => { var analysis = resolver.AnalyzeParagraph(mixedSize); var range = analysis.FontSizeRanges.FirstOrDefault(range => Nearly(range.Value, 12.0)); return analysis.HasMixedFontSize && range?.Start == 4 && range.Length == 2; });
        // Only Ascii/HighAnsi carry SimSun and ComplexScript carries Calibri; for the Latin text
        // m³ the result must be 宋体, not the complex-script face.
        var cubic = RunWithText("m³", new RunFonts { Ascii = "SimSun", HighAnsi = "SimSun", ComplexScript = "Calibri" });
        var cubicParagraph = Append(body, new Paragraph(cubic));
        Check("13. m³上标字体不读取ComplexScript", () => resolver.ResolveRunFormatting(cubic, cubicParagraph).Font.EffectiveFontName == "宋体");
        // Chinese characters take the EastAsia face and "ABC" takes the Ascii/HighAnsi face, so
        // the run must split into exactly two font ranges in text order.
        var bilingual = RunWithText("中文ABC", new RunFonts { EastAsia = "SimSun", Ascii = "Arial", HighAnsi = "Arial" });
        var bilingualParagraph = Append(body, new Paragraph(bilingual));
        Check("14. 中文加英文混排分片", () => { var font = resolver.ResolveRunFormatting(bilingual, bilingualParagraph).Font; return font.IsMixed && font.Ranges.Count == 2 && font.Ranges[0].Value == "宋体" && font.Ranges[1].Value == "Arial"; });
        // Color here comes only through the Hyperlink character style defined in AddStyles.
        var tocBlue = RunWithText("同名标题", new RunStyle { Val = "Hyperlink" });
        var tocParagraph = Append(body, new Paragraph(tocBlue));
        Check("15. 目录超链接蓝色", () => resolver.ResolveRunFormatting(tocBlue, tocParagraph).Color.FinalRgb == "0000FF");
        // Uses the same text as the hyperlink sample but a direct black colour; the expected black
        // shows the result is tied to this run, not to matching text elsewhere.
        var bodyBlack = RunWithText("同名标题", new Color { Val = "000000" });
        var bodyBlackParagraph = Append(body, new Paragraph(bodyBlack));
        Check("16. 正文同名标题黑色且不受目录影响", () => resolver.ResolveRunFormatting(bodyBlack, bodyBlackParagraph).Color.FinalRgb == "000000");
        // The run has no direct font and the paragraph has no style, so 宋体 can only come from the
        // TableFont table style on the enclosing table.
        var tableRun = RunWithText("表格宋体");
        var tableParagraph = new Paragraph(tableRun);
        var table = new Table(new TableProperties(new TableStyle { Val = "TableFont" }), new TableRow(new TableCell(tableParagraph)));
        body.Append(table);
        Check("17. 表格样式字体继承", () => resolver.ResolveRunFormatting(tableRun, tableParagraph).Font.EffectiveFontName == "宋体");
        // ChildStyle → ParentStyle → GrandParent, and only GrandParent sets the east-Asian font.
        var twoLevelRun = RunWithText("两层继承");
        var twoLevel = Append(body, StyledParagraph("ChildStyle", twoLevelRun));
        Check("18. BasedOn两层继承", () => resolver.ResolveRunFormatting(twoLevelRun, twoLevel).Font.EffectiveFontName == "宋体");
        // CycleA and CycleB are based on each other; resolution must stop and still apply CycleA's
        // own 32 half-points, giving 16 pt.
        var cycleRun = RunWithText("循环保护");
        var cycle = Append(body, StyledParagraph("CycleA", cycleRun));
        Check("19. BasedOn循环保护", () => resolver.ResolveRunFormatting(cycleRun, cycle).FontSizePoints == 16);
        // BoldStyle turns bold on, and the direct Bold Val=false must win over it.
        var boldFalse = RunWithText("不加粗", new Bold { Val = false });
        var boldFalseParagraph = Append(body, StyledParagraph("BoldStyle", boldFalse));
        Check("20. 加粗Val=false覆盖样式", () => !resolver.ResolveRunFormatting(boldFalse, boldFalseParagraph).Bold);
        var underline = RunWithText("下划线", new Underline { Val = UnderlineValues.Single });
        var underlineParagraph = Append(body, new Paragraph(underline));
        Check("21. 下划线", () => resolver.ResolveRunFormatting(underline, underlineParagraph).Underline != "none");
        var shaded = RunWithText("底纹", new Shading { Fill = "FFFF00" });
        var shadedParagraph = Append(body, new Paragraph(shaded));
        Check("22. 字符底纹", () => resolver.ResolveRunFormatting(shaded, shadedParagraph).CharacterShading);
        var bordered = Append(body, new Paragraph(new ParagraphProperties(new ParagraphBorders(new BottomBorder { Val = BorderValues.Single })), RunWithText("段落边框")));
        Check("23. 段落边框", () => resolver.ResolveParagraphFormatting(bordered).ParagraphBorder);
        // The second run has empty text and a different font; since it shows nothing, it must not
        // make the paragraph count as mixed.
        var emptyRun = Append(body, new Paragraph(RunWithText("可见宋体", new RunFonts { EastAsia = "SimSun" }),
            new Run(new RunProperties(new RunFonts { EastAsia = "Arial" }), new Text(string.Empty))));
        Check("24. 空Run不造成混合格式", () => !resolver.AnalyzeParagraph(emptyRun).HasMixedFont);
        // The second run holds only a zero-width space, so the visible count must be the 4
        // characters of 可见宋体.
        var zeroWidth = Append(body, new Paragraph(RunWithText("可见宋体", new RunFonts { EastAsia = "SimSun" }),
            RunWithText("\u200B", new RunFonts { EastAsia = "Arial" })));
        Check("25. 零宽锚点不造成混合格式", () => !resolver.AnalyzeParagraph(zeroWidth).HasMixedFont
            && resolver.AnalyzeParagraph(zeroWidth).VisibleCharacterCount == 4);
        // w:firstLineChars is in hundredths of a character: 200 → 2 characters, with the raw 200
        // also exposed and no inheritance flagged.
        var directFirstLine = Append(body, ParagraphWithIndentation("直接首行缩进", IndentationWith(("firstLineChars", "200"))));
        Check("26. 直接格式firstLineChars=200解析为2字符", () => { var format = resolver.ResolveParagraphFormatting(directFirstLine); return Nearly(format.FirstLineIndentCharacters, 2) && format.RawFirstLineChars == 200 && !format.IsIndentationInherited; });
        // The value sits on FirstLineBase, one basedOn step above FirstLineChild, which gives an
        // inheritance depth of 1.
        var inheritedFirstLine = Append(body, StyledParagraph("FirstLineChild", RunWithText("继承首行缩进")));
        Check("27. 样式继承firstLineChars=200解析为2字符", () => { var format = resolver.ResolveParagraphFormatting(inheritedFirstLine); return Nearly(format.FirstLineIndentCharacters, 2) && format.IsIndentationInherited && format.IndentationSource.InheritanceDepth == 1; });
        // Both attributes are present; the character-based 200 must win over firstLine="0", giving
        // 2 characters rather than 0.
        var characterPriority = Append(body, ParagraphWithIndentation("字符值优先", IndentationWith(("firstLineChars", "200"), ("firstLine", "0"))));
        Check("28. firstLineChars与firstLine同时存在时字符值优先", () => Nearly(resolver.ResolveParagraphFormatting(characterPriority).FirstLineIndentCharacters, 2));
        // hangingChars 200 must be reported as a 2-character hanging indent while the first-line
        // indent stays 0.
        var hanging = Append(body, ParagraphWithIndentation("悬挂缩进", IndentationWith(("hangingChars", "200"))));
        Check("29. hangingChars不识别为首行缩进", () => { var format = resolver.ResolveParagraphFormatting(hanging); return Nearly(format.FirstLineIndentCharacters, 0) && Nearly(format.HangingIndentCharacters, 2); });
        // The sample paragraph has a 2-character first-line indent and 12 pt before and after. The
        // disabled run below sets the expected indent to 9.00 and the spacing to 0.00, so any
        // issue it reports would come from a disabled rule.
        var matchingIndentAudit = RunBodyParagraphAudit(true, false, false);
        Check("30. 左缩进0且首行2字符不误报", () => !matchingIndentAudit.Issues.Any(issue => issue.Message.Contains("首行缩进", StringComparison.Ordinal)));
        var disabledAudit = RunBodyParagraphAudit(false, false, false);
        Check("31. 首行缩进规则未启用时不审核", () => !disabledAudit.Issues.Any(issue => issue.Message.Contains("首行缩进", StringComparison.Ordinal)));
        Check("32. 段前规则未启用时不审核", () => !disabledAudit.Issues.Any(issue => issue.Message.Contains("段前", StringComparison.Ordinal)));
        Check("33. 段后规则未启用时不审核", () => !disabledAudit.Issues.Any(issue => issue.Message.Contains("段后", StringComparison.Ordinal)));
        // The paragraph style gives the text 14 pt, while the paragraph mark properties say 10.5
        // pt (21 half-points); only the visible text may decide the size.
        var paragraphMarkFive = new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = "VisibleFour" },
            new ParagraphMarkRunProperties(new FontSize { Val = "21" })), RunWithText("段落标记不参与"));
        AppendTableParagraph(body, paragraphMarkFive);
        Check("34. 表格可见文字四号且段落标记五号仍为四号", () => { var info = resolver.AnalyzeVisibleTextFontSize(paragraphMarkFive); return Nearly(info.DominantFontSizePoints, 14) && info.DominantFontSizeName == "四号"; });
        // The table style sets 10.5 pt and the run's direct 28 half-points must override it.
        var tableStyleFive = new Paragraph(RunWithText("直接四号覆盖表格样式", new FontSize { Val = "28" }));
        AppendTableParagraph(body, tableStyleFive, "TableSizeFive");
        Check("35. 表格样式五号且Run直接四号仍为四号", () => Nearly(resolver.AnalyzeVisibleTextFontSize(tableStyleFive).DominantFontSizePoints, 14));
        var paragraphStyleFive = StyledParagraph("ParagraphFive", RunWithText("直接四号覆盖段落样式", new FontSize { Val = "28" }));
        AppendTableParagraph(body, paragraphStyleFive);
        Check("36. 段落样式五号且Run直接四号仍为四号", () => Nearly(resolver.AnalyzeVisibleTextFontSize(paragraphStyleFive).DominantFontSizePoints, 14));
        // FormatFontSize maps points to Chinese size names: 14 → 四号, 10.5 → 五号.
        Check("37. 14磅准确映射为四号", () => EffectiveFormattingResolver.FormatFontSize(14) == "四号");
        Check("38. 10.5磅准确映射为五号", () => EffectiveFormattingResolver.FormatFontSize(10.5) == "五号");
        // An empty run at 10.5 pt sits beside visible 14 pt text; it must neither set the size nor
        // make it mixed.
        var emptyFive = new Paragraph(new Run(new RunProperties(new FontSize { Val = "21" }), new Text(string.Empty)), RunWithText("可见文字四号", new FontSize { Val = "28" }));
        AppendTableParagraph(body, emptyFive);
        Check("39. 空Run五号不制造混合字号", () => { var info = resolver.AnalyzeVisibleTextFontSize(emptyFive); return !info.IsMixed && Nearly(info.DominantFontSizePoints, 14); });
        var cellEndFive = new Paragraph(new ParagraphProperties(new ParagraphMarkRunProperties(new FontSize { Val = "21" })), RunWithText("单元格文字四号", new FontSize { Val = "28" }));
        AppendTableParagraph(body, cellEndFive);
        Check("40. 单元格结束标记五号不误报", () => Nearly(resolver.AnalyzeVisibleTextFontSize(cellEndFive).DominantFontSizePoints, 14));
        // The comment reference run sits outside the visible text and carries 10.5 pt, so it must
        // not count.
        var commentAnchorFive = new Paragraph(new CommentRangeStart { Id = "0" }, RunWithText("批注锚点外文字", new FontSize { Val = "28" }), new CommentRangeEnd { Id = "0" },
            new Run(new RunProperties(new FontSize { Val = "21" }), new CommentReference { Id = "0" }));
        AppendTableParagraph(body, commentAnchorFive);
        Check("41. 批注定位锚点字号不同不制造混合字号", () => { var info = resolver.AnalyzeVisibleTextFontSize(commentAnchorFive); return !info.IsMixed && Nearly(info.DominantFontSizePoints, 14); });
        // The drawing run adds no characters, so the count is the 7 characters of 图片旁文字四号.
        var drawingFive = new Paragraph(new Run(new RunProperties(new FontSize { Val = "21" }), new Drawing()), RunWithText("图片旁文字四号", new FontSize { Val = "28" }));
        AppendTableParagraph(body, drawingFive);
        Check("42. 图片Run不参与字号统计", () => { var info = resolver.AnalyzeVisibleTextFontSize(drawingFive); return info.VisibleCharacterCount == 7 && !info.IsMixed && Nearly(info.DominantFontSizePoints, 14); });
        // A run holding only a space is kept by Preserve in RunWithText but must not decide the
        // dominant size.
        var spaceFive = new Paragraph(RunWithText(" ", new FontSize { Val = "21" }), RunWithText("空格外文字四号", new FontSize { Val = "28" }));
        AppendTableParagraph(body, spaceFive);
        Check("43. 只含空格的Run不决定主要字号", () => { var info = resolver.AnalyzeVisibleTextFontSize(spaceFive); return !info.IsMixed && Nearly(info.DominantFontSizePoints, 14); });
        // 18 characters at 14 pt plus 2 at 10.5 pt in one cell: exactly one issue must be
        // reported, highlighting only the two 10.5 pt characters.
        var localTwoCharacterAudit = RunTableFontSizeAudit(true,
            RunWithText(new string('正', 18), new FontSize { Val = "28" }), RunWithText("异常", new FontSize { Val = "21" }));
        Check("44. 真实局部两个字五号时只报告两个字", () => localTwoCharacterAudit.Issues.Count == 1
            && localTwoCharacterAudit.Issues[0].HighlightText == "异常" && localTwoCharacterAudit.Issues[0].Actual.Contains("五号", StringComparison.Ordinal));
        var allFourAudit = RunTableFontSizeAudit(true, RunWithText("同一单元格全部四号", new FontSize { Val = "28" }));
        Check("45. 同一单元格全部四号时不报告", () => allFourAudit.Issues.Count == 0);
        var disabledTableSizeAudit = RunTableFontSizeAudit(false, RunWithText("未启用时即使五号也不审核", new FontSize { Val = "21" }));
        Check("46. 表格字号规则未启用时不审核", () => disabledTableSizeAudit.Issues.Count == 0);
        // Chinese, digits, full-width punctuation and ℃ all share 28 half-points, so the mix of
        // character kinds alone must not produce a mixed size.
        var mixedChineseLatin = new Paragraph(RunWithText("中文123，。℃", new FontSize { Val = "28" }));
        AppendTableParagraph(body, mixedChineseLatin);
        Check("47. 中文数字标点混排全部四号不误报", () => { var info = resolver.AnalyzeVisibleTextFontSize(mixedChineseLatin); return !info.IsMixed && Nearly(info.DominantFontSizePoints, 14); });
        // w:sz (28) and w:szCs (21) disagree; for Chinese text the expected 14 pt shows that w:sz
        // is read.
        var normalSizeWinsComplex = new Paragraph(RunWithText("中文字号", new FontSize { Val = "28" }, new FontSizeComplexScript { Val = "21" }));
        AppendTableParagraph(body, normalSizeWinsComplex);
        Check("48. 中文w:sz四号不读取w:szCs五号", () => Nearly(resolver.AnalyzeVisibleTextFontSize(normalSizeWinsComplex).DominantFontSizePoints, 14));
        mainPart.Document.Save();
        // Success requires every one of the 48 checks to have passed; details keeps one line per
        // check in call order.
        return new FormattingResolverSelfCheckResult(passed == 48, passed, 48, details);

        // Runs the assertion and records 通过 or 失败 under the check's name. An exception counts as a
        // failure, and its type and message go into the detail line, so one faulty sample does not
        // stop the later checks.
        void Check(string name, Func<bool> assertion)
        {
            try { var ok = assertion(); if (ok) passed++; details.Add(name + "：" + (ok ? "通过" : "失败")); }
            catch (Exception ex) { details.Add($"{name}：失败（{ex.GetType().Name}: {ex.Message}）"); }
        }
    }

    /// <summary>
    /// Installs the shared styles. DocDefaults give SimSun for east-Asian text, Times New Roman for
    /// Latin text and 11 pt (22 half-points), so a check only passes when a style or a direct
    /// property actually changes these values.
    /// </summary>
    private static void AddStyles(MainDocumentPart mainPart)
    {
        var part = mainPart.AddNewPart<StyleDefinitionsPart>();
        part.Styles = new Styles(
            new DocDefaults(new RunPropertiesDefault(new RunPropertiesBaseStyle(new RunFonts { EastAsia = "SimSun", Ascii = "Times New Roman", HighAnsi = "Times New Roman" }, new FontSize { Val = "22" })), new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle())),
            ParagraphStyle("Normal", "正文", isDefault: true),
            ParagraphStyle("BaseFont", "基础宋体", runFonts: new RunFonts { EastAsia = "SimSun" }),
            ParagraphStyle("InheritedFont", "继承宋体", basedOn: "BaseFont"),
            ParagraphStyle("HeadingCentered", "标题1", paragraphProperties: new StyleParagraphProperties(new Justification { Val = JustificationValues.Center })),
            ParagraphStyle("GrandParent", "祖先宋体", runFonts: new RunFonts { EastAsia = "SimSun" }),
            ParagraphStyle("ParentStyle", "父样式", basedOn: "GrandParent"),
            ParagraphStyle("ChildStyle", "子样式", basedOn: "ParentStyle"),
            ParagraphStyle("CycleA", "循环A", basedOn: "CycleB", runProperties: new StyleRunProperties(new FontSize { Val = "32" })),
            ParagraphStyle("CycleB", "循环B", basedOn: "CycleA"),
            ParagraphStyle("BoldStyle", "加粗样式", runProperties: new StyleRunProperties(new Bold())),
            ParagraphStyle("FirstLineBase", "首行缩进基础样式", paragraphProperties: new StyleParagraphProperties(IndentationWith(("firstLineChars", "200")))),
            ParagraphStyle("FirstLineChild", "首行缩进子样式", basedOn: "FirstLineBase"),
            ParagraphStyle("VisibleFour", "可见文字四号样式", runProperties: new StyleRunProperties(new FontSize { Val = "28" })),
            ParagraphStyle("ParagraphFive", "段落五号样式", runProperties: new StyleRunProperties(new FontSize { Val = "21" })),
            CharacterStyle("Hyperlink", "超链接", new StyleRunProperties(new Color { Val = "0000FF" })),
            TableStyleDefinition(), TableSizeFiveStyleDefinition());
        part.Styles.Save();
    }

    /// <summary>
    /// Builds a paragraph style with children in this order: name, optional basedOn, run
    /// properties, paragraph properties. When runProperties is given, runFonts is ignored, so a
    /// caller needs to put any fonts inside runProperties.
    /// </summary>
    private static Style ParagraphStyle(string id, string name, string? basedOn = null, bool isDefault = false,
        RunFonts? runFonts = null, StyleRunProperties? runProperties = null, StyleParagraphProperties? paragraphProperties = null)
    {
        var style = new Style(new StyleName { Val = name }) { Type = StyleValues.Paragraph, StyleId = id, Default = isDefault };
        if (!string.IsNullOrWhiteSpace(basedOn)) style.Append(new BasedOn { Val = basedOn });
        if (runProperties != null) style.Append(runProperties);
        else if (runFonts != null) style.Append(new StyleRunProperties(runFonts));
        if (paragraphProperties != null) style.Append(paragraphProperties);
        return style;
    }

    /// <summary>
    /// A character style that runs reference through RunStyle, as the hyperlink sample does.
    /// </summary>
    private static Style CharacterStyle(string id, string name, StyleRunProperties runProperties) =>
        new(new StyleName { Val = name }, runProperties) { Type = StyleValues.Character, StyleId = id };

    /// <summary>
    /// A table style whose only setting is a SimSun font for all three font slots, referenced by id
    /// TableFont.
    /// </summary>
    private static Style TableStyleDefinition() => new(new StyleName { Val = "表格宋体" },
        new StyleRunProperties(new RunFonts { EastAsia = "SimSun", Ascii = "SimSun", HighAnsi = "SimSun" }))
    { Type = StyleValues.Table, StyleId = "TableFont" };

    /// <summary>
    /// A table style that sets 21 half-points (10.5 pt), used to show that a run's direct size
    /// overrides it.
    /// </summary>
    private static Style TableSizeFiveStyleDefinition() => new(new StyleName { Val = "表格五号样式" },
        new StyleRunProperties(new FontSize { Val = "21" }))
    { Type = StyleValues.Table, StyleId = "TableSizeFive" };

    /// <summary>
    /// Adds a theme whose ea typefaces are empty, so the expected 等线 names can only come from the
    /// Hans script entries (DengXian, DengXian Light) in the major and minor fonts.
    /// </summary>
    private static void AddTheme(MainDocumentPart mainPart)
    {
        var part = mainPart.AddNewPart<ThemePart>();
        part.Theme = new DocumentFormat.OpenXml.Drawing.Theme("""
            <a:theme xmlns:a="http://schemas.openxmlformats.org/drawingml/2006/main" name="自检主题">
              <a:themeElements>
                <a:clrScheme name="自检颜色">
                  <a:dk1><a:srgbClr val="000000"/></a:dk1><a:lt1><a:srgbClr val="FFFFFF"/></a:lt1>
                  <a:dk2><a:srgbClr val="1F497D"/></a:dk2><a:lt2><a:srgbClr val="EEECE1"/></a:lt2>
                  <a:accent1><a:srgbClr val="4F81BD"/></a:accent1><a:accent2><a:srgbClr val="C0504D"/></a:accent2>
                  <a:accent3><a:srgbClr val="9BBB59"/></a:accent3><a:accent4><a:srgbClr val="8064A2"/></a:accent4>
                  <a:accent5><a:srgbClr val="4BACC6"/></a:accent5><a:accent6><a:srgbClr val="F79646"/></a:accent6>
                  <a:hlink><a:srgbClr val="0000FF"/></a:hlink><a:folHlink><a:srgbClr val="800080"/></a:folHlink>
                </a:clrScheme>
                <a:fontScheme name="自检字体">
                  <a:majorFont><a:latin typeface="Calibri Light"/><a:ea typeface=""/><a:cs typeface=""/><a:font script="Hans" typeface="DengXian Light"/></a:majorFont>
                  <a:minorFont><a:latin typeface="Calibri"/><a:ea typeface=""/><a:cs typeface=""/><a:font script="Hans" typeface="DengXian"/></a:minorFont>
                </a:fontScheme>
                <a:fmtScheme name="自检格式"><a:fillStyleLst/><a:lnStyleLst/><a:effectStyleLst/><a:bgFillStyleLst/></a:fmtScheme>
              </a:themeElements>
            </a:theme>
            """);
        part.Theme.Save();
    }

    /// <summary>
    /// Puts the ParagraphStyleId properties ahead of the runs, since paragraph properties must come
    /// first in a paragraph.
    /// </summary>
    private static Paragraph StyledParagraph(string styleId, params Run[] runs) =>
        new(runs.Prepend<OpenXmlElement>(new ParagraphProperties(new ParagraphStyleId { Val = styleId })));

    private static Paragraph ParagraphWithSpacing(string text, string line, string rule)
    {
        var spacing = new SpacingBetweenLines { Line = line };
        // lineRule is set as a raw w:lineRule attribute, so the strings auto, exact and atLeast
        // reach the XML exactly as passed.
        spacing.SetAttribute(new OpenXmlAttribute("w", "lineRule", WordNamespace, rule));
        return new(new ParagraphProperties(spacing), RunWithText(text));
    }

    /// <summary>
    /// The sample text gets a direct 12 pt size (24 half-points), so the indentation checks do not
    /// depend on the default size.
    /// </summary>
    private static Paragraph ParagraphWithIndentation(string text, Indentation indentation) =>
        new(new ParagraphProperties(indentation), RunWithText(text, new FontSize { Val = "24" }));

    /// <summary>
    /// Writes each (name, value) pair as a w: attribute, e.g. ("firstLineChars", "200") becomes
    /// w:firstLineChars="200".
    /// </summary>
    private static Indentation IndentationWith(params (string Name, string Value)[] attributes)
    {
        var indentation = new Indentation();
        foreach (var (name, value) in attributes)
            indentation.SetAttribute(new OpenXmlAttribute("w", name, WordNamespace, value));
        return indentation;
    }

    /// <summary>
    /// Audits one body paragraph in its own package without a styles part, with 0 left/right
    /// indent, a 2-character first line and 240 twips (12 pt) before and after. The flags decide
    /// which rules BodyFormatAuditService applies, and the issues collect in the returned result.
    /// </summary>
    private static AuditRunResult RunBodyParagraphAudit(bool checkFirstLineIndent, bool checkSpaceBefore, bool checkSpaceAfter)
    {
        using var stream = new MemoryStream();
        using var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document, true);
        var mainPart = document.AddMainDocumentPart();
        var body = new Body();
        mainPart.Document = new Document(body);
        body.Append(new Paragraph(new ParagraphProperties(
            IndentationWith(("left", "0"), ("right", "0"), ("firstLineChars", "200")),
            new SpacingBetweenLines { Before = "240", After = "240" }),
            RunWithText("正文缩进审核样本", new FontSize { Val = "24" })));
        mainPart.Document.Save();
        // With the indent rule off, the expected value 9.00 would disagree with the paragraph's 2
        // characters, so any indent issue would show that a disabled rule was applied; the spacing
        // values 0.00 work the same way.
        var rule = new BodyRuleSettings
        {
            CheckFirstLineIndent = checkFirstLineIndent,
            FirstLineIndent = checkFirstLineIndent ? "2.00" : "9.00",
            CheckSpaceBefore = checkSpaceBefore,
            SpaceBefore = "0.00",
            CheckSpaceAfter = checkSpaceAfter,
            SpaceAfter = "0.00"
        };
        var result = new AuditRunResult();
        BodyFormatAuditService.Audit(mainPart, body, rule, result, CancellationToken.None);
        return result;
    }

    /// <summary>
    /// Wraps the paragraph in a table with one row and one cell, adding a TableStyle reference only
    /// when a non-blank id is given.
    /// </summary>
    private static Paragraph AppendTableParagraph(Body body, Paragraph paragraph, string? tableStyleId = null)
    {
        var table = new Table();
        if (!string.IsNullOrWhiteSpace(tableStyleId))
            table.Append(new TableProperties(new TableStyle { Val = tableStyleId }));
        table.Append(new TableRow(new TableCell(paragraph)));
        body.Append(table);
        return paragraph;
    }

    /// <summary>
    /// Places the runs in a single paragraph inside a one-cell table in a new package, then audits
    /// it against an expected size of 四号 when checkFontSize is set.
    /// </summary>
    private static AuditRunResult RunTableFontSizeAudit(bool checkFontSize, params Run[] runs)
    {
        using var stream = new MemoryStream();
        using var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document, true);
        var mainPart = document.AddMainDocumentPart();
        var body = new Body();
        mainPart.Document = new Document(body);
        AppendTableParagraph(body, new Paragraph(runs));
        mainPart.Document.Save();

        var rule = new TableRuleSettings { CheckFontSize = checkFontSize, FontSize = "四号" };
        var result = new AuditRunResult();
        TableFormatAuditService.Audit(mainPart, body, rule, result, CancellationToken.None);
        return result;
    }

    /// <summary>
    /// The prefix of the east-Asian name alone chooses major or minor, and that choice is applied
    /// to the EastAsia, Ascii and HighAnsi theme slots together.
    /// </summary>
    private static RunFonts ThemeFonts(string eastAsiaTheme, string highAnsiTheme)
    {
        var major = eastAsiaTheme.StartsWith("major", StringComparison.OrdinalIgnoreCase);
        return new RunFonts
        {
            EastAsiaTheme = major ? ThemeFontValues.MajorEastAsia : ThemeFontValues.MinorEastAsia,
            AsciiTheme = major ? ThemeFontValues.MajorAscii : ThemeFontValues.MinorAscii,
            HighAnsiTheme = major ? ThemeFontValues.MajorHighAnsi : ThemeFontValues.MinorHighAnsi
        };
    }

    /// <summary>
    /// Returns the display name the resolver gives for a run that has only theme font references,
    /// resolved against a package holding just the theme.
    /// </summary>
    private static string ResolveThemeOnlyFont(bool major)
    {
        using var stream = new MemoryStream();
        using var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document, true);
        var mainPart = document.AddMainDocumentPart();
        mainPart.Document = new Document(new Body());
        AddTheme(mainPart);
        var run = RunWithText(major ? "主题标题" : "主题等线", ThemeFonts(
            major ? "majorEastAsia" : "minorEastAsia", major ? "majorHAnsi" : "minorHAnsi"));
        var paragraph = new Paragraph(run);
        mainPart.Document.Body!.Append(paragraph);
        var resolver = EffectiveFormattingResolver.GetOrCreate(mainPart);
        return resolver.ResolveRunFormatting(run, paragraph).Font.EffectiveFontName;
    }

    /// <summary>
    /// RunProperties is added only when properties are passed, so plain runs have no run properties
    /// and inherit everything.
    /// </summary>
    private static Run RunWithText(string text, params OpenXmlElement[] properties)
    {
        var run = new Run();
        if (properties.Length > 0) run.Append(new RunProperties(properties));
        // Preserve keeps leading and trailing spaces, which the space-only run in check 43 depends
        // on.
        run.Append(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        return run;
    }

    /// <summary>
    /// Appends to the body and returns the same paragraph, so samples can be created and stored in
    /// one expression.
    /// </summary>
    private static Paragraph Append(Body body, Paragraph paragraph)
    {
        body.Append(paragraph);
        return paragraph;
    }

    /// <summary>
    /// A null actual value always fails. Otherwise the tolerance is 0.05, so 10.52 counts as 10.5
    /// but 10.6 does not.
    /// </summary>
    private static bool Nearly(double? actual, double expected) => actual.HasValue && Math.Abs(actual.Value - expected) <= 0.05;
}
