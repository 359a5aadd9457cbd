/*
 * Works out which shading (fill colour and pattern) applies to Word table cells, paragraphs and
 * runs, walking a fixed precedence: direct formatting first, then styles, then table style
 * conditional formats, then document defaults. The constructor reads the styles, the document
 * default properties, the theme colour scheme and the settings colour map once, and the resolve
 * methods reuse them. Resolve places each cell on the logical grid, works out which tblLook
 * conditions it matches, and walks the table style's basedOn chain. Paragraph and run lookups get
 * their style sources from EffectiveFormattingResolver and fall back to the enclosing table's
 * style. Every shd element found goes through Parse, which turns the fill, pattern and theme
 * attributes into an RGB background and a visibility flag.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using WParagraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using WRun = DocumentFormat.OpenXml.Wordprocessing.Run;
using WTable = DocumentFormat.OpenXml.Wordprocessing.Table;

namespace ZenviRix.AuditSystem.Services
{
    /// <summary>
    /// The style, default, theme and colour-map data is read only in the constructor, so a resolver
    /// built before those parts change keeps reporting the old values.
    /// </summary>
    public sealed class EffectiveTableShadingResolver
    {
        /// <summary>
        /// GetAttribute matches an attribute by local name only when it has no namespace or this
        /// WordprocessingML namespace.
        /// </summary>
        private const string WordNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        /// <summary>
        /// DrawingML namespace, used to find the clrScheme element inside the theme part.
        /// </summary>
        private const string DrawingNamespace = "http://schemas.openxmlformats.org/drawingml/2006/main";

        private readonly MainDocumentPart _mainPart;
        private readonly EffectiveFormattingResolver _formattingResolver;
        /// <summary>
        /// Styles keyed by styleId, compared case-insensitively; when ids repeat, the first style
        /// in the styles part is kept.
        /// </summary>
        private readonly Dictionary<string, Style> _styles;
        /// <summary>
        /// Scheme slot name (dk1, lt1, accent1, ...) to six-digit uppercase RGB, taken from the
        /// theme part.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _themeColors;
        /// <summary>
        /// Document colour role (background1, text1, ...) to scheme role, with defaults overridden
        /// by the settings part.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _colorMap;
        /// <summary>
        /// Kept by reference so the resolve methods can spot these elements in the formatting
        /// resolver's source list and defer them until after table style shading.
        /// </summary>
        private readonly OpenXmlElement _defaultParagraphProperties;
        private readonly OpenXmlElement _defaultRunProperties;

        public EffectiveTableShadingResolver(MainDocumentPart mainPart)
        {
            ArgumentNullException.ThrowIfNull(mainPart);
            _mainPart = mainPart;
            // Supplies the ordered property sources that ResolveParagraphShading and
            // ResolveRunShading scan.
            _formattingResolver = EffectiveFormattingResolver.GetOrCreate(mainPart);
            Styles? styles = mainPart.StyleDefinitionsPart?.Styles;
            _styles = (styles?.Elements<Style>() ?? Enumerable.Empty<Style>())
                .Where(style => !string.IsNullOrWhiteSpace(style.StyleId?.Value))
                .GroupBy(style => style.StyleId!.Value!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // The null-forgiving operator only silences the compiler: these fields are null when
            // the styles part has no docDefaults, and FindChild and ReferenceEquals both accept
            // null.
            _defaultParagraphProperties = styles?.DocDefaults?.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle!;
            _defaultRunProperties = styles?.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle!;
            _themeColors = ReadThemeColors(mainPart);
            _colorMap = ReadColorMap(mainPart);
        }

        /// <summary>
        /// Returns one entry per tc element in row order, then cell order, carrying the row index
        /// and the physical cell index. Only gridSpan shifts positions; vMerge is not read, so each
        /// merged piece is resolved on its own.
        /// </summary>
        public IReadOnlyList<EffectiveTableCellShading> Resolve(WTable table)
        {
            ArgumentNullException.ThrowIfNull(table);
            var rows = table.Elements<DocumentFormat.OpenXml.Wordprocessing.TableRow>().ToList();
            // The column count is computed once for the whole table, so last-column detection uses
            // the same width in every row.
            int columnCount = ResolveLogicalColumnCount(table, rows);
            var results = new List<EffectiveTableCellShading>();

            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                var cells = rows[rowIndex].Elements<DocumentFormat.OpenXml.Wordprocessing.TableCell>().ToList();
                // logicalColumn is the grid column where the cell starts: with spans 2, 1, 1 the
                // cells start at columns 0, 2 and 3.
                int logicalColumn = 0;
                for (int cellIndex = 0; cellIndex < cells.Count; cellIndex++)
                {
                    var cell = cells[cellIndex];
                    int span = GetGridSpan(cell);
                    results.Add(new EffectiveTableCellShading(rowIndex, cellIndex, cell,
                        ResolveCell(table, rows[rowIndex], cell, rowIndex, logicalColumn, span, rows.Count, columnCount)));
                    logicalColumn += span;
                }
            }

            return results;
        }

        public EffectiveShadingValue ResolveParagraphShading(WParagraph paragraph)
        {
            ArgumentNullException.ThrowIfNull(paragraph);
            // Sources are scanned in the order the formatting resolver yields them, and the first
            // one with a shd child wins. Document defaults are skipped here so that table style
            // shading can outrank them.
            foreach (OpenXmlElement element in _formattingResolver.GetParagraphPropertySources(paragraph))
            {
                if (ReferenceEquals(element, _defaultParagraphProperties))
                {
                    continue;
                }

                OpenXmlElement? shading = FindChild(element, "shd");
                if (shading != null)
                {
                    // The result is marked direct only when the source is the paragraph's own pPr;
                    // any other source counts as style inheritance.
                    bool isDirect = ReferenceEquals(element, paragraph.ParagraphProperties);
                    return Parse(shading, isDirect ? "段落直接格式" : "段落样式继承", isDirect, false);
                }
            }

            // Gives None unless the paragraph sits inside a table cell, which lets control fall
            // through to the document defaults.
            EffectiveShadingValue tableStyleShading = ResolveContentTableStyleShading(
                paragraph, "pPr", "段落");
            if (tableStyleShading != EffectiveShadingValue.None)
            {
                return tableStyleShading;
            }

            OpenXmlElement? defaultShading = FindChild(_defaultParagraphProperties, "shd");
            return defaultShading == null
                ? EffectiveShadingValue.None
                : Parse(defaultShading, "文档默认段落格式", false, false);
        }

        public EffectiveShadingValue ResolveRunShading(WRun run)
        {
            ArgumentNullException.ThrowIfNull(run);
            // Paragraph is null when the run has no paragraph ancestor; it is passed to the
            // formatting resolver unchanged.
            WParagraph? paragraph = run.Ancestors<WParagraph>().FirstOrDefault();
            foreach (OpenXmlElement element in _formattingResolver.GetRunPropertySources(run, paragraph))
            {
                if (ReferenceEquals(element, _defaultRunProperties))
                {
                    continue;
                }

                OpenXmlElement? shading = FindChild(element, "shd");
                if (shading != null)
                {
                    bool isDirect = ReferenceEquals(element, run.RunProperties);
                    return Parse(shading, isDirect ? "文字直接格式" : "文字样式继承", isDirect, false);
                }
            }

            // Table style rPr shading sits between the run's own sources and the document default
            // run properties.
            EffectiveShadingValue tableStyleShading = ResolveContentTableStyleShading(
                run, "rPr", "文字");
            if (tableStyleShading != EffectiveShadingValue.None)
            {
                return tableStyleShading;
            }

            OpenXmlElement? defaultShading = FindChild(_defaultRunProperties, "shd");
            return defaultShading == null
                ? EffectiveShadingValue.None
                : Parse(defaultShading, "文档默认文字格式", false, false);
        }

        /// <summary>
        /// Precedence, nearest first: the cell's tcPr, the row's trPr, the row's tblPrEx, the
        /// table's tblPr, then the table style chain. A shd found at a direct level is returned
        /// even when Parse marks it invisible, so an explicit white or clear fill there hides any
        /// table style shading.
        /// </summary>
        private EffectiveShadingValue ResolveCell(WTable table, DocumentFormat.OpenXml.Wordprocessing.TableRow row,
            DocumentFormat.OpenXml.Wordprocessing.TableCell cell, int rowIndex, int logicalColumn, int columnSpan, int rowCount, int columnCount)
        {
            OpenXmlElement? directCell = FindChild(cell.TableCellProperties, "shd");
            if (directCell != null)
            {
                return Parse(directCell, "单元格直接格式", true, false);
            }

            OpenXmlElement? directRow = FindChild(row.TableRowProperties, "shd");
            if (directRow == null)
            {
                // tblPrEx is checked only when trPr has no shd. Its own shd is tried before a shd
                // nested in its tcPr.
                OpenXmlElement? exception = FindChild(row, "tblPrEx");
                directRow = FindChild(exception, "shd") ??
                            FindChild(FindChild(exception, "tcPr"), "shd");
            }
            if (directRow != null)
            {
                return Parse(directRow, "表格行直接格式", true, false);
            }

            OpenXmlElement? directTable = FindChild(table.TableProperties, "shd");
            if (directTable != null)
            {
                return Parse(directTable, "表格直接格式", true, false);
            }

            // A missing style id makes GetStyleChain yield nothing, so the result is None.
            string? styleId = table.TableProperties?.TableStyle?.Val?.Value;
            // The conditions are materialised once because they are enumerated again for every
            // style in the chain.
            IReadOnlyList<string> matchingConditions = GetMatchingConditions(table, rowIndex, logicalColumn,
                columnSpan, rowCount, columnCount).ToArray();
            // Each style is checked fully, conditional branches and then its base tcPr, before its
            // parent. So a derived style's base shading beats a conditional format inherited from
            // a parent.
            foreach (Style style in GetStyleChain(styleId))
            {
                EffectiveShadingValue conditional = ResolveConditionalStyleShading(
                    style, matchingConditions, "tcPr", "单元格");
                if (conditional != EffectiveShadingValue.None)
                {
                    return conditional;
                }

                OpenXmlElement? baseStyle = FindChild(FindChild(style, "tcPr"), "shd");
                if (baseStyle != null)
                {
                    return Parse(baseStyle, "表格样式单元格格式", false, true);
                }
            }

            return EffectiveShadingValue.None;
        }

        /// <summary>
        /// Paragraphs and runs carry no grid position, so this rebuilds one from the tree. Nearest
        /// ancestors are used, so content in a nested table is matched against the innermost table.
        /// </summary>
        private EffectiveShadingValue ResolveContentTableStyleShading(OpenXmlElement element,
            string propertyContainer, string contentKind)
        {
            DocumentFormat.OpenXml.Wordprocessing.TableCell? cell = element.Ancestors<DocumentFormat.OpenXml.Wordprocessing.TableCell>().FirstOrDefault();
            DocumentFormat.OpenXml.Wordprocessing.TableRow? row = element.Ancestors<DocumentFormat.OpenXml.Wordprocessing.TableRow>().FirstOrDefault();
            WTable? table = element.Ancestors<WTable>().FirstOrDefault();
            if (cell == null || row == null || table == null)
            {
                return EffectiveShadingValue.None;
            }

            List<DocumentFormat.OpenXml.Wordprocessing.TableRow> rows = table.Elements<DocumentFormat.OpenXml.Wordprocessing.TableRow>().ToList();
            int rowIndex = rows.FindIndex(candidate => ReferenceEquals(candidate, row));
            List<DocumentFormat.OpenXml.Wordprocessing.TableCell> cells = row.Elements<DocumentFormat.OpenXml.Wordprocessing.TableCell>().ToList();
            int cellIndex = cells.FindIndex(candidate => ReferenceEquals(candidate, cell));
            // A row or cell that is not a direct child of its table or row gives index -1 here,
            // and the result is None.
            if (rowIndex < 0 || cellIndex < 0)
            {
                return EffectiveShadingValue.None;
            }

            // Logical column is the sum of the spans before this cell: preceding spans of 2 and 1
            // put it at column 3.
            int logicalColumn = cells.Take(cellIndex).Sum(GetGridSpan);
            int columnSpan = GetGridSpan(cell);
            // Row lists and the column count are rebuilt on every call, so the work per paragraph
            // or run grows with the table's size.
            int columnCount = ResolveLogicalColumnCount(table, rows);
            IReadOnlyList<string> matchingConditions = GetMatchingConditions(
                table, rowIndex, logicalColumn, columnSpan, rows.Count, columnCount).ToArray();
            string? styleId = table.TableProperties?.TableStyle?.Val?.Value;
            foreach (Style style in GetStyleChain(styleId))
            {
                EffectiveShadingValue conditional = ResolveConditionalStyleShading(
                    style, matchingConditions, propertyContainer, contentKind);
                if (conditional != EffectiveShadingValue.None)
                {
                    return conditional;
                }

                OpenXmlElement? baseStyle = FindChild(FindChild(style, propertyContainer), "shd");
                if (baseStyle != null)
                {
                    return Parse(baseStyle, $"表格样式{contentKind}格式", false, true);
                }
            }

            return EffectiveShadingValue.None;
        }

        /// <summary>
        /// Conditions are tried in the caller's order, and the first one whose tblStylePr branch
        /// holds a shd in the given container wins. With GetMatchingConditions' order, corners beat
        /// whole rows or columns, and those beat banding. Only the first tblStylePr of each type is
        /// examined.
        /// </summary>
        private EffectiveShadingValue ResolveConditionalStyleShading(Style style,
            IEnumerable<string> conditions, string propertyContainer, string contentKind)
        {
            foreach (string condition in conditions)
            {
                OpenXmlElement? branch = style.ChildElements.FirstOrDefault(item =>
                    item.LocalName == "tblStylePr" &&
                    string.Equals(GetAttribute(item, "type"), condition, StringComparison.OrdinalIgnoreCase));
                OpenXmlElement? properties = FindChild(branch, propertyContainer);
                OpenXmlElement? shading = FindChild(properties, "shd");
                if (shading != null)
                {
                    return Parse(shading, $"表格样式条件“{condition}”{contentKind}格式", false, true);
                }
            }

            return EffectiveShadingValue.None;
        }

        /// <summary>
        /// Follows basedOn links from styleId. The visited set ends cycles, so A based on B based
        /// on A yields A and B and then stops. The walk also ends at an unknown id. Non-table
        /// styles are passed through but not yielded.
        /// </summary>
        private IEnumerable<Style> GetStyleChain(string? styleId)
        {
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string? current = styleId;
            while (!string.IsNullOrWhiteSpace(current) && visited.Add(current) &&
                   _styles.TryGetValue(current, out Style? style))
            {
                if (style.Type?.Value == StyleValues.Table)
                {
                    yield return style;
                }

                current = style.BasedOn?.Val?.Value;
            }
        }

        /// <summary>
        /// Yields the tblStylePr type names that apply to the cell, ordered from most to least
        /// specific, using tblLook flags and the cell's logical position.
        /// </summary>
        private static IEnumerable<string> GetMatchingConditions(WTable table, int rowIndex,
            int logicalColumn, int columnSpan, int rowCount, int columnCount)
        {
            // When tblLook is silent, firstRow and firstColumn count as on; lastRow, lastColumn,
            // noHBand and noVBand count as off, so banding is on.
            bool firstRow = IsTableLookEnabled(table, "firstRow", true) && rowIndex == 0;
            bool lastRow = IsTableLookEnabled(table, "lastRow") && rowIndex == rowCount - 1;
            bool firstColumn = IsTableLookEnabled(table, "firstColumn", true) && logicalColumn == 0;
            // Uses >= so a cell whose span reaches or runs past the last grid column counts as the
            // last column.
            bool lastColumn = IsTableLookEnabled(table, "lastColumn") &&
                              logicalColumn + columnSpan >= columnCount;

            if (firstRow && firstColumn)
            {
                yield return "nwCell";
            }

            if (firstRow && lastColumn)
            {
                yield return "neCell";
            }

            if (lastRow && firstColumn)
            {
                yield return "swCell";
            }

            if (lastRow && lastColumn)
            {
                yield return "seCell";
            }

            if (firstRow)
            {
                yield return "firstRow";
            }

            if (lastRow)
            {
                yield return "lastRow";
            }

            if (firstColumn)
            {
                yield return "firstCol";
            }

            if (lastColumn)
            {
                yield return "lastCol";
            }

            // Band rows begin after the header row whenever firstRow is on, even for rows below
            // it. With 5 rows and firstRow and lastRow on: row 0 is firstRow, rows 1, 2, 3 are
            // band1Horz, band2Horz, band1Horz, and row 4 is only lastRow.
            int firstBodyRow = IsTableLookEnabled(table, "firstRow", true) ? 1 : 0;
            int lastBodyRowExclusive = rowCount - (lastRow ? 1 : 0);
            if (!IsTableLookEnabled(table, "noHBand") &&
                rowIndex >= firstBodyRow && rowIndex < lastBodyRowExclusive)
            {
                yield return (rowIndex - firstBodyRow) % 2 == 0 ? "band1Horz" : "band2Horz";
            }

            // Column banding uses the cell's starting logical column, so a spanned cell takes the
            // band of its first grid column.
            int firstBandColumn = IsTableLookEnabled(table, "firstColumn", true) ? 1 : 0;
            int lastBandColumnExclusive = columnCount - (lastColumn ? 1 : 0);
            if (!IsTableLookEnabled(table, "noVBand") &&
                logicalColumn >= firstBandColumn && logicalColumn < lastBandColumnExclusive)
            {
                yield return (logicalColumn - firstBandColumn) % 2 == 0 ? "band1Vert" : "band2Vert";
            }
        }

        /// <summary>
        /// A named attribute such as firstRow wins; failing that, the hex val bitmask is used;
        /// failing both, the default. Example: val="04A0" is 0x0400 | 0x0080 | 0x0020, so noVBand,
        /// firstColumn and firstRow are on, and lastRow, lastColumn and noHBand are off.
        /// </summary>
        private static bool IsTableLookEnabled(WTable table, string name, bool defaultValue = false)
        {
            OpenXmlElement? look = FindChild(table.TableProperties, "tblLook");
            string? value = GetAttribute(look, name);
            if (value != null)
            {
                return ParseOnOff(value);
            }

            if (!int.TryParse(GetAttribute(look, "val"), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out int numericLook))
            {
                return defaultValue;
            }

            int mask = name switch
            {
                "firstRow" => 0x0020,
                "lastRow" => 0x0040,
                "firstColumn" => 0x0080,
                "lastColumn" => 0x0100,
                "noHBand" => 0x0200,
                "noVBand" => 0x0400,
                _ => 0
            };
            // With a readable val, each of the six known names gets its bit; the default applies
            // only to other names.
            return mask != 0 ? (numericLook & mask) != 0 : defaultValue;
        }

        /// <summary>
        /// Parse always returns a value, visible or not. The source label, the direct flag and the
        /// table-style flag come from the caller, and the colour and pattern facts come from the
        /// element's attributes.
        /// </summary>
        private EffectiveShadingValue Parse(OpenXmlElement shading, string source,
            bool isDirect, bool isTableStyle)
        {
            string fill = NormalizeColorToken(GetAttribute(shading, "fill"));
            string themeFill = GetAttribute(shading, "themeFill")?.Trim() ?? string.Empty;
            string themeFillTint = GetAttribute(shading, "themeFillTint")?.Trim() ?? string.Empty;
            string themeFillShade = GetAttribute(shading, "themeFillShade")?.Trim() ?? string.Empty;
            // A shd without val is read as clear: fill only, no pattern.
            string rawPattern = GetAttribute(shading, "val")?.Trim() ?? "clear";
            bool hasExplicitNoPattern = rawPattern.Equals("nil", StringComparison.OrdinalIgnoreCase) ||
                                        rawPattern.Equals("none", StringComparison.OrdinalIgnoreCase);
            // Any pattern other than clear, nil, none and solid counts as filled, for example
            // pct25 or horzStripe.
            bool hasFilledPattern = !rawPattern.Equals("clear", StringComparison.OrdinalIgnoreCase) &&
                                    !rawPattern.Equals("nil", StringComparison.OrdinalIgnoreCase) &&
                                    !rawPattern.Equals("none", StringComparison.OrdinalIgnoreCase) &&
                                    !rawPattern.Equals("solid", StringComparison.OrdinalIgnoreCase);
            bool hasFillCandidate = hasFilledPattern ||
                                    rawPattern.Equals("solid", StringComparison.OrdinalIgnoreCase);
            string fillRgb = ResolveRgb(fill, themeFill, themeFillTint, themeFillShade);
            string patternColor = NormalizeColorToken(GetAttribute(shading, "color"));
            string themeColor = GetAttribute(shading, "themeColor")?.Trim() ?? string.Empty;
            string themeTint = GetAttribute(shading, "themeTint")?.Trim() ?? string.Empty;
            string themeShade = GetAttribute(shading, "themeShade")?.Trim() ?? string.Empty;
            string foregroundRgb = ResolveRgb(patternColor, themeColor, themeTint, themeShade);
            bool hasPatternOverlay = hasFillCandidate && IsVisibleRgb(foregroundRgb);
            // A filled pattern whose colour resolves to nothing, such as pct10 with color=auto,
            // still counts as shading even though it has no RGB.
            bool unresolvedFilledPattern = hasFilledPattern && string.IsNullOrWhiteSpace(foregroundRgb);
            // Examples: val=clear with fill=FFFFFF is not visible; val=clear with fill=D9D9D9 is;
            // val=nil hides everything whatever the fill.
            bool hasEffectiveShading = !hasExplicitNoPattern &&
                                       (IsVisibleRgb(fillRgb) || hasPatternOverlay || unresolvedFilledPattern);
            // For solid or filled patterns without a usable fill, the pattern colour becomes the
            // background: val=solid with color=FF0000 and no fill gives FF0000.
            string backgroundRgb = fillRgb;
            if (string.IsNullOrWhiteSpace(backgroundRgb) && hasFillCandidate)
            {
                backgroundRgb = foregroundRgb;
            }

            // A readable summary of the attributes: val always, plus only those attributes that
            // are not blank.
            string attributes = string.Join(", ",
                new[]
                {
                    "val=" + rawPattern,
                    string.IsNullOrWhiteSpace(fill) ? null : "fill=" + fill,
                    string.IsNullOrWhiteSpace(patternColor) ? null : "color=" + patternColor,
                    string.IsNullOrWhiteSpace(themeFill) ? null : "themeFill=" + themeFill,
                    string.IsNullOrWhiteSpace(themeFillTint) ? null : "themeFillTint=" + themeFillTint,
                    string.IsNullOrWhiteSpace(themeFillShade) ? null : "themeFillShade=" + themeFillShade,
                    string.IsNullOrWhiteSpace(themeColor) ? null : "themeColor=" + themeColor,
                    string.IsNullOrWhiteSpace(themeTint) ? null : "themeTint=" + themeTint,
                    string.IsNullOrWhiteSpace(themeShade) ? null : "themeShade=" + themeShade
                }.Where(item => item != null));
            return new EffectiveShadingValue(hasEffectiveShading, source, attributes,
                backgroundRgb, isDirect, isTableStyle, hasFilledPattern);
        }

        /// <summary>
        /// A theme token wins over the raw value. auto, none, and anything that is not six hex
        /// digits give an empty string, which callers treat as no colour.
        /// </summary>
        private string ResolveRgb(string raw, string themeToken, string tint, string shade)
        {
            string value = !string.IsNullOrWhiteSpace(themeToken)
                ? ResolveThemeColor(themeToken)
                : raw;
            if (value.Equals("auto", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("none", StringComparison.OrdinalIgnoreCase) ||
                value.Length != 6 ||
                !int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
            {
                return string.Empty;
            }

            // Safe to parse here because the TryParse above confirmed six hex digits.
            int red = int.Parse(value[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            int green = int.Parse(value.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            int blue = int.Parse(value.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

            // Tint moves each channel toward 255 and then shade scales it toward 0, with integer
            // division. Base 4472C4 with tint 99 (153) turns red 68 into 68 + 187*153/255 = 180
            // (B4). With shade BF (191), red 68 becomes 68*191/255 = 50.
            if (TryParseByte(tint, out int ta))
            {
                red += (255 - red) * ta / 255;
                green += (255 - green) * ta / 255;
                blue += (255 - blue) * ta / 255;
            }

            if (TryParseByte(shade, out int sh))
            {
                red = red * sh / 255;
                green = green * sh / 255;
                blue = blue * sh / 255;
            }

            return $"{red:X2}{green:X2}{blue:X2}";
        }

        /// <summary>
        /// Example: themeFill="bg1" becomes background1, maps to light1 by default, becomes lt1,
        /// and then takes the theme's lt1 colour. Unknown roles give an empty string.
        /// </summary>
        private string ResolveThemeColor(string themeToken)
        {
            string key = NormalizeThemeRole(themeToken);
            if (_colorMap.TryGetValue(key, out string? mapped))
            {
                key = mapped;
            }

            key = ToDrawingSchemeKey(key);
            return _themeColors.TryGetValue(key, out string? rgb) ? rgb : string.Empty;
        }

        /// <summary>
        /// The widest of the tblGrid column count and the largest per-row span sum, and never less
        /// than 1. A 3-column grid with a row of spans 2 and 2 gives 4; an empty table gives 1.
        /// </summary>
        private static int ResolveLogicalColumnCount(WTable table, IReadOnlyList<DocumentFormat.OpenXml.Wordprocessing.TableRow> rows)
        {
            int gridCount = table.TableGrid?.Elements<GridColumn>().Count() ?? 0;
            int rowCount = rows.Select(row => row.Elements<DocumentFormat.OpenXml.Wordprocessing.TableCell>().Sum(GetGridSpan))
                .DefaultIfEmpty(0).Max();
            return Math.Max(1, Math.Max(gridCount, rowCount));
        }

        /// <summary>
        /// A missing, unreadable, zero or negative gridSpan counts as 1, so logical columns always
        /// advance.
        /// </summary>
        private static int GetGridSpan(DocumentFormat.OpenXml.Wordprocessing.TableCell cell) =>
            int.TryParse(GetAttribute(FindChild(cell.TableCellProperties, "gridSpan"), "val"),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out int span) && span > 0 ? span : 1;

        /// <summary>
        /// Null becomes empty; "#ff0000" becomes "FF0000".
        /// </summary>
        private static string NormalizeColorToken(string? value) =>
            (value ?? string.Empty).Trim().TrimStart('#').ToUpperInvariant();

        /// <summary>
        /// Accepts only hex values that fit a byte: "FF" gives 255, while "100" (256) is rejected
        /// and the adjustment is skipped.
        /// </summary>
        private static bool TryParseByte(string value, out int parsed) =>
            int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed) &&
            parsed is >= 0 and <= 255;

        /// <summary>
        /// White counts as no visible shading, as does any value that is not six characters,
        /// including the empty result of ResolveRgb.
        /// </summary>
        private static bool IsVisibleRgb(string rgb) =>
            rgb.Length == 6 && !rgb.Equals("FFFFFF", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only 0, false and off mean off. Any other value, including an empty attribute, counts as
        /// on.
        /// </summary>
        private static bool ParseOnOff(string value) =>
            !value.Equals("0", StringComparison.OrdinalIgnoreCase) &&
            !value.Equals("false", StringComparison.OrdinalIgnoreCase) &&
            !value.Equals("off", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Matches by local name in any namespace and returns null for a null parent, so calls can
        /// be chained without checks.
        /// </summary>
        private static OpenXmlElement? FindChild(OpenXmlElement? parent, string localName)
        {
            return parent == null
                ? null
                : parent.ChildElements.FirstOrDefault(item => item.LocalName == localName);
        }

        /// <summary>
        /// The name is compared case-insensitively. When nothing matches, FirstOrDefault returns a
        /// default attribute with no local name, which is mapped to null.
        /// </summary>
        private static string? GetAttribute(OpenXmlElement? element, string localName)
        {
            if (element == null)
            {
                return null;
            }

            var match = element.GetAttributes().FirstOrDefault(item =>
                string.Equals(item.LocalName, localName, StringComparison.OrdinalIgnoreCase) &&
                (string.IsNullOrWhiteSpace(item.NamespaceUri) ||
                 string.Equals(item.NamespaceUri, WordNamespace, StringComparison.Ordinal)));
            return string.IsNullOrWhiteSpace(match.LocalName) ? null : match.Value;
        }

        /// <summary>
        /// Returns an empty map when there is no theme part or no clrScheme, so every theme lookup
        /// then resolves to no colour.
        /// </summary>
        private static IReadOnlyDictionary<string, string> ReadThemeColors(MainDocumentPart mainPart)
        {
            ThemePart? themePart = mainPart.ThemePart;
            if (themePart == null)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            using Stream stream = themePart.GetStream(FileMode.Open, FileAccess.Read);
            XDocument document = XDocument.Load(stream);
            XNamespace a = DrawingNamespace;
            XElement? scheme = document.Descendants(a + "clrScheme").FirstOrDefault();
            if (scheme == null)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            // Each scheme child (dk1, accent1, ...) takes the first of its own children with a
            // lastClr or val attribute. lastClr is preferred, which covers sysClr as well as
            // srgbClr. Repeated slot names keep the first.
            return scheme.Elements()
                .Select(element => new
                {
                    Name = element.Name.LocalName,
                    Value = element.Elements()
                        .Select(child => (string?)child.Attribute("lastClr") ?? (string?)child.Attribute("val"))
                        .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                })
                .Where(item => !string.IsNullOrWhiteSpace(item.Value))
                .GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => NormalizeColorToken(group.First().Value!), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Starts from the standard role-to-slot defaults and lets the settings override them.
        /// </summary>
        private static IReadOnlyDictionary<string, string> ReadColorMap(MainDocumentPart mainPart)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["background1"] = "light1",
                ["text1"] = "dark1",
                ["background2"] = "light2",
                ["text2"] = "dark2",
                ["accent1"] = "accent1",
                ["accent2"] = "accent2",
                ["accent3"] = "accent3",
                ["accent4"] = "accent4",
                ["accent5"] = "accent5",
                ["accent6"] = "accent6",
                ["hyperlink"] = "hyperlink",
                ["followedhyperlink"] = "followedhyperlink"
            };
            // Uses the first clrSchemeMapping or clrMap element found anywhere under the settings.
            OpenXmlElement? settings = mainPart.DocumentSettingsPart?.Settings?.Descendants()
                .FirstOrDefault(item => item.LocalName == "clrSchemeMapping" || item.LocalName == "clrMap");
            if (settings == null)
            {
                return map;
            }

            // Attribute names such as bg1 are normalised to the keys above; attributes that do not
            // name a known role are ignored.
            foreach (OpenXmlAttribute attribute in settings.GetAttributes())
            {
                string key = NormalizeThemeRole(attribute.LocalName);
                if (map.ContainsKey(key) && !string.IsNullOrWhiteSpace(attribute.Value))
                {
                    map[key] = NormalizeThemeRole(attribute.Value!);
                }
            }

            return map;
        }

        /// <summary>
        /// Lowercases and expands short role names; any other token passes through in lowercase.
        /// </summary>
        private static string NormalizeThemeRole(string value) => value.Trim().ToLowerInvariant() switch
        {
            "bg1" => "background1",
            "t1" => "text1",
            "bg2" => "background2",
            "t2" => "text2",
            "hlink" => "hyperlink",
            "folhlink" => "followedhyperlink",
            var token => token
        };

        /// <summary>
        /// Turns long scheme names into theme slot names. The theme dictionary ignores case, so the
        /// casing of folHlink does not affect the lookup.
        /// </summary>
        private static string ToDrawingSchemeKey(string value) => NormalizeThemeRole(value) switch
        {
            "dark1" => "dk1",
            "light1" => "lt1",
            "dark2" => "dk2",
            "light2" => "lt2",
            "hyperlink" => "hlink",
            "followedhyperlink" => "folHlink",
            var token => token
        };
    }
}
