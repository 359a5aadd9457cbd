/*
 * Gathers an opened Word package, its audit index, a formatting resolver and a character scan into
 * one read-only object, and the rest of the file holds the records that carry resolved formatting
 * results. Create builds the formatting snapshot from the index and resolver, then hands
 * everything to the constructor. The constructor collects entity text segments, optionally through
 * an image OCR provider, and filters index nodes by element type into paragraph, run, table, cell
 * and image lists and lookup dictionaries. Every list and dictionary is copied out of the index
 * once, at construction. Most records are init-only, so variants come from copy methods such as
 * WithDiagnostic and WithAdjacentUnitFont rather than from mutation.
 */
using ZenviRix.AuditSystem.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Models
{
    /// <summary>
    /// 结构化文档模型，作为底层 OpenXML 到业务审核规则之间的唯一对象边界。
    /// </summary>
    public sealed class DocumentModel
    {
        /// <summary>
        /// Private so that construction goes through Create, which supplies the formatting
        /// snapshot. The inputs are stored as given. Every derived list and dictionary below is
        /// materialised with ToArray or ToDictionary, so the model is a snapshot of the index as it
        /// stood at construction.
        /// </summary>
        private DocumentModel(
            string sourceFilePath,
            WordprocessingDocument document,
            MainDocumentPart mainDocumentPart,
            Body body,
            DocumentAuditIndex auditIndex,
            EffectiveFormattingResolver formattingResolver,
            CharacterScanResult characterScan,
            DocumentFormattingSnapshot formattingSnapshot,
            IEntityImageOcrTextProvider imageOcrTextProvider,
            CancellationToken cancellationToken)
        {
            SourceFilePath = sourceFilePath;
            Document = document;
            MainDocumentPart = mainDocumentPart;
            Body = body;
            AuditIndex = auditIndex;
            FormattingResolver = formattingResolver;
            CharacterScan = characterScan;
            Formatting = formattingSnapshot;
            // Entity text segments are gathered here from the package, the main part and the
            // index, using the same cancellation token as the snapshot build. The OCR provider is
            // null when Create is called without one.
            EntityTextSegments = EntityTextSegmentCollector.Collect(
                document,
                mainDocumentPart,
                auditIndex,
                cancellationToken,
                imageOcrTextProvider);
            // ToArray copies the index's paragraph nodes, so later changes to the index do not
            // show up in this list.
            Paragraphs = auditIndex.ParagraphNodes.ToArray();
            // ElementType is matched with the == operator, an ordinal, case-sensitive comparison,
            // so a node typed "run" would not be picked up here.
            Runs = auditIndex.Nodes.Where(node => node.ElementType == "Run").ToArray();
            // Fonts is the very same array instance as Runs, so font rules walk the run nodes.
            Fonts = Runs;
            Tables = auditIndex.Nodes.Where(node => node.ElementType == "Table").ToArray();
            Cells = auditIndex.Nodes.Where(node => node.ElementType == "TableCell").ToArray();
            // Images combines DrawingML and VML picture nodes through one "is ... or" pattern.
            Images = auditIndex.Nodes.Where(node => node.ElementType is "Drawing" or "VMLPicture").ToArray();
            // TextIndex is keyed by NodeId without regard to case. ToDictionary throws if two text
            // nodes share an id that differs only in case, so text node ids must be unique under
            // that comparison.
            TextIndex = new ReadOnlyDictionary<string, DocumentIndexNode>(
                auditIndex.TextNodes.ToDictionary(node => node.NodeId, StringComparer.OrdinalIgnoreCase));
            // FontIndex groups run nodes by their StyleId. A run with no style falls under the
            // empty-string key, as handled in ToGroupedIndex.
            FontIndex = ToGroupedIndex(Runs, node => node.StyleId);
            // Tables with a negative TableIndex are left out. When several nodes share one index,
            // the first in index order is kept; for example, two nodes with TableIndex 2 map key 2
            // to the earlier node.
            TableIndex = new ReadOnlyDictionary<int, DocumentIndexNode>(
                Tables.Where(node => node.TableIndex >= 0)
                    .GroupBy(node => node.TableIndex)
                    .ToDictionary(group => group.Key, group => group.First()));
            // Unlike TextIndex, duplicate node ids do not throw here, because GroupBy merges them
            // first. Each id maps to a locator built from the first node in its group, using fixed
            // arguments and Exact confidence.
            ObjectLocations = new ReadOnlyDictionary<string, DocumentLocator>(
                auditIndex.Nodes
                    .GroupBy(node => node.NodeId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        group => group.Key,
                        group => auditIndex.CreateLocator(group.First(), -1, 0, null, null, LocationConfidence.Exact),
                        StringComparer.OrdinalIgnoreCase));
        }

        public string SourceFilePath { get; }

        /// <summary>
        /// The opened OpenXML package the model was built from.
        /// </summary>
        public WordprocessingDocument Document { get; }

        public MainDocumentPart MainDocumentPart { get; }

        public Body Body { get; }

        /// <summary>
        /// The index from which every node list and dictionary in this class is derived.
        /// </summary>
        public DocumentAuditIndex AuditIndex { get; }

        public EffectiveFormattingResolver FormattingResolver { get; }

        public CharacterScanResult CharacterScan { get; }

        /// <summary>
        /// Produced by DocumentFormattingSnapshotBuilder inside Create before the constructor runs.
        /// </summary>
        public DocumentFormattingSnapshot Formatting { get; }

        /// <summary>
        /// Filled once by EntityTextSegmentCollector during construction.
        /// </summary>
        public IReadOnlyList<EntityTextSegment> EntityTextSegments { get; }

        public IReadOnlyList<DocumentIndexNode> Paragraphs { get; }

        public IReadOnlyList<DocumentIndexNode> Runs { get; }

        /// <summary>
        /// Same instance as Runs; both names refer to one array.
        /// </summary>
        public IReadOnlyList<DocumentIndexNode> Fonts { get; }

        public IReadOnlyList<DocumentIndexNode> Tables { get; }

        public IReadOnlyList<DocumentIndexNode> Cells { get; }

        public IReadOnlyList<DocumentIndexNode> Images { get; }

        /// <summary>
        /// Lookups ignore case, so "P1" and "p1" find the same node.
        /// </summary>
        public IReadOnlyDictionary<string, DocumentIndexNode> TextIndex { get; }

        /// <summary>
        /// Keys ignore case, and the empty-string key collects runs whose StyleId is null.
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyList<DocumentIndexNode>> FontIndex { get; }

        /// <summary>
        /// Only non-negative table indexes appear as keys, each mapped to the first table node with
        /// that index.
        /// </summary>
        public IReadOnlyDictionary<int, DocumentIndexNode> TableIndex { get; }

        /// <summary>
        /// Holds one locator per distinct node id, case-insensitive, built from the first node that
        /// carries that id.
        /// </summary>
        public IReadOnlyDictionary<string, DocumentLocator> ObjectLocations { get; }

        /// <summary>
        /// The only public way to build a model. The formatting snapshot is built first from the
        /// index and resolver, and the same token is then passed on for entity segment collection.
        /// The token and OCR provider default to none.
        /// </summary>
        public static DocumentModel Create(
            string sourceFilePath,
            WordprocessingDocument document,
            MainDocumentPart mainDocumentPart,
            Body body,
            DocumentAuditIndex auditIndex,
            EffectiveFormattingResolver formattingResolver,
            CharacterScanResult characterScan,
            CancellationToken cancellationToken = default,
            IEntityImageOcrTextProvider imageOcrTextProvider = null)
        {
            return new DocumentModel(
                sourceFilePath,
                document,
                mainDocumentPart,
                body,
                auditIndex,
                formattingResolver,
                characterScan,
                DocumentFormattingSnapshotBuilder.Build(auditIndex, formattingResolver, cancellationToken),
                imageOcrTextProvider,
                cancellationToken);
        }

        /// <summary>
        /// Groups nodes by a string key and returns read-only arrays. A null key is turned into the
        /// empty string so that grouping and ToDictionary never see null. Grouping and the
        /// dictionary share OrdinalIgnoreCase, so keys "Heading1" and "heading1" end up in one list
        /// in encounter order.
        /// </summary>
        private static IReadOnlyDictionary<string, IReadOnlyList<DocumentIndexNode>> ToGroupedIndex(
            IEnumerable<DocumentIndexNode> nodes,
            Func<DocumentIndexNode, string> keySelector)
        {
            return new ReadOnlyDictionary<string, IReadOnlyList<DocumentIndexNode>>(
                nodes
                    .GroupBy(node => keySelector(node) ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => (IReadOnlyList<DocumentIndexNode>)group.ToArray(), StringComparer.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Describes how one paragraph was classified as body or table-of-contents content. Setters are
    /// internal, so only code in this assembly fills it in.
    /// </summary>
    public sealed class DocumentRegionClassification
    {
        public DocumentRegionType RegionType { get; internal set; }

        public bool IsTocEntry { get; internal set; }

        /// <summary>
        /// Derived from RegionType alone: any region type other than Body counts as inside the TOC,
        /// whatever IsTocEntry says.
        /// </summary>
        public bool IsInToc => RegionType is not DocumentRegionType.Body;

        public int TocLevel { get; internal set; }

        public bool IsInsideTocField { get; internal set; }

        public bool IsInsideTocContentControl { get; internal set; }

        public bool HasPagerefStructure { get; internal set; }

        public bool HasTocHyperlink { get; internal set; }

        /// <summary>
        /// String members default to empty rather than null, so readers can compare them without
        /// null checks.
        /// </summary>
        public string StyleId { get; internal set; } = string.Empty;

        public string StyleName { get; internal set; } = string.Empty;

        public string RecognitionEvidence { get; internal set; } = string.Empty;
    }

    /// <summary>
    /// 记录一个文本片段在文档逻辑文本流中的精确位置。
    /// </summary>
    public sealed class DocumentTextRange
    {
        /// <summary>
        /// 文本所在节点的稳定标识。
        /// </summary>
        public string NodeId { get; init; } = string.Empty;

        /// <summary>
        /// 在文档逻辑文本流中的起始位置，0 表示第一个字符。
        /// </summary>
        public int CharacterStart { get; init; } = -1;

        /// <summary>
        /// 文本片段长度，按 StringInfo 文本元素数量统计。
        /// </summary>
        public int CharacterLength { get; init; }

        /// <summary>
        /// 所属 Run 的索引；段落级文本分段时为 -1。
        /// </summary>
        public int RunIndex { get; init; } = -1;

        /// <summary>
        /// OpenXML 中真实存储的文本，保留超链接、实体引用等原始读取结果。
        /// </summary>
        public string OriginalText { get; init; } = string.Empty;

        /// <summary>
        /// 最终展示给用户的文本，与 TextIndex 使用同一套可视化文本规则。
        /// </summary>
        public string VisibleText { get; init; } = string.Empty;

        /// <summary>
        /// 审核匹配专用文本，只在副本上使用轻量标点归一化。
        /// </summary>
        public string NormalizedText { get; init; } = string.Empty;
    }

    /// <summary>
    /// Records where a resolved formatting value came from. A freshly created instance has
    /// IsFallback false and SourceType "Word默认行为", which differs from the instance WordDefault
    /// returns.
    /// </summary>
    public sealed class FormattingSourceInfo
    {
        public string SourceType { get; init; } = "Word默认行为";

        public string Description { get; init; } = "Word默认行为";

        /// <summary>
        /// No default is set, so StyleId stays null unless a style is recorded.
        /// </summary>
        public string StyleId { get; init; }

        public int InheritanceDepth { get; init; }

        public bool IsInherited { get; init; }

        public bool IsFallback { get; init; }

        public bool IsThemeResolved { get; init; }

        public string ThemeReference { get; init; } = string.Empty;

        public string Diagnostic { get; init; } = string.Empty;

        /// <summary>
        /// Returns a copy with only Diagnostic replaced, leaving this instance untouched. A new
        /// property must be added to this copy list and to WithThemeResolution, or it is silently
        /// reset to its default in copies.
        /// </summary>
        public FormattingSourceInfo WithDiagnostic(string diagnostic)
        {
            return new FormattingSourceInfo
            {
                SourceType = SourceType,
                Description = Description,
                StyleId = StyleId,
                InheritanceDepth = InheritanceDepth,
                IsInherited = IsInherited,
                IsFallback = IsFallback,
                IsThemeResolved = IsThemeResolved,
                ThemeReference = ThemeReference,
                Diagnostic = diagnostic
            };
        }

        /// <summary>
        /// Returns a copy marked theme-resolved, with a null reference stored as empty. IsFallback
        /// is kept, yet EffectiveFontInfo.IsWordDefaultFallback then reads false because it also
        /// requires IsThemeResolved to be false.
        /// </summary>
        public FormattingSourceInfo WithThemeResolution(string themeReference)
        {
            return new FormattingSourceInfo
            {
                SourceType = SourceType,
                Description = Description,
                StyleId = StyleId,
                InheritanceDepth = InheritanceDepth,
                IsInherited = IsInherited,
                IsFallback = IsFallback,
                IsThemeResolved = true,
                ThemeReference = themeReference ?? string.Empty,
                Diagnostic = Diagnostic
            };
        }

        /// <summary>
        /// Builds a fallback source whose SourceType is "WordDefaultFallback".
        /// ResolvedVisibleCharacterFormatting.IsWordDefaultFallback tests that literal string, so
        /// the spelling must match there.
        /// </summary>
        public static FormattingSourceInfo WordDefault(string description)
        {
            return new FormattingSourceInfo
            {
                SourceType = "WordDefaultFallback",
                Description = description,
                IsFallback = true
            };
        }
    }

    /// <summary>
    /// One contiguous stretch of text that shares a formatting value of type T, given by Start and
    /// Length.
    /// </summary>
    public sealed class FormattingRangeInfo<T>
    {
        public T Value { get; init; }

        public int Start { get; init; }

        public int Length { get; init; }

        /// <summary>
        /// Alias of Length, kept so callers can ask for a character count.
        /// </summary>
        public int CharacterCount => Length;

        public string Text { get; init; } = string.Empty;

        /// <summary>
        /// Defaults to a Word-default fallback source until a resolved source is supplied.
        /// </summary>
        public FormattingSourceInfo Source { get; init; } = FormattingSourceInfo.WordDefault("Word默认行为");

        /// <summary>
        /// Settable only within the assembly, after ranges are compared against one another.
        /// </summary>
        public bool IsMinority { get; internal set; }

        public string SelectedFontSlot { get; init; } = string.Empty;
    }

    /// <summary>
    /// Holds a run's resolved font, per-slot details and the provenance used to grade confidence.
    /// </summary>
    public sealed class EffectiveFontInfo
    {
        public string EffectiveFontName { get; init; } = "未明确设置";

        /// <summary>
        /// Trims EffectiveFontName only and assumes it is never set to null.
        /// </summary>
        public string NormalizedFontFamily => EffectiveFontName.Trim();

        public string EastAsiaFontName { get; init; }

        public string LatinFontName { get; init; }

        public string ComplexScriptFontName { get; init; }

        /// <summary>
        /// Each slot starts as Missing with its OpenXML slot name until the resolver fills it.
        /// </summary>
        public EffectiveFontSlotInfo AsciiFont { get; init; } = EffectiveFontSlotInfo.Missing("ascii");

        public EffectiveFontSlotInfo HighAnsiFont { get; init; } = EffectiveFontSlotInfo.Missing("hAnsi");

        public EffectiveFontSlotInfo EastAsiaFont { get; init; } = EffectiveFontSlotInfo.Missing("eastAsia");

        public EffectiveFontSlotInfo ComplexScriptFont { get; init; } = EffectiveFontSlotInfo.Missing("cs");

        public string Hint { get; init; } = "default";

        public FormattingSourceInfo FontSource { get; init; } = FormattingSourceInfo.WordDefault("未明确设置");

        public FontResolutionStatus ResolutionStatus { get; init; } = FontResolutionStatus.Missing;

        public bool IsThemeFont { get; init; }

        /// <summary>
        /// 主题是否已成功解析。IsThemeFont 保持旧含义，表示该字体槽位显式来自主题。
        /// </summary>
        public bool IsThemeResolved => IsThemeFont || FontSource.IsThemeResolved;

        /// <summary>
        /// True only when the source is a fallback and was not resolved through the theme.
        /// IsThemeFont plays no part here, since only FontSource is checked.
        /// </summary>
        public bool IsWordDefaultFallback => FontSource.IsFallback && !FontSource.IsThemeResolved;

        /// <summary>
        /// Requires a non-fallback source, no slot conflict, and one of three statuses. For
        /// example, an Inherited status with a non-fallback source and no conflict is confirmed,
        /// while Missing never is.
        /// </summary>
        public bool IsConfirmedFont => !IsWordDefaultFallback &&
                                       !HasSlotConflict &&
                                       (ResolutionStatus == FontResolutionStatus.Resolved ||
                                        ResolutionStatus == FontResolutionStatus.ThemeResolved ||
                                        ResolutionStatus == FontResolutionStatus.Inherited);

        /// <summary>
        /// Low when the font is a Word default or has a slot conflict. Otherwise Medium when
        /// theme-resolved, through IsThemeFont or the source, and High otherwise. ResolutionStatus
        /// is not consulted, so a Missing status can still give High while IsConfirmedFont is
        /// false.
        /// </summary>
        public EffectiveFontConfidence Confidence => !IsWordDefaultFallback && !HasSlotConflict
            ? (IsThemeResolved ? EffectiveFontConfidence.Medium : EffectiveFontConfidence.High)
            : EffectiveFontConfidence.Low;

        public string ThemeReference { get; init; }

        public bool IsMixed { get; init; }

        public bool HasSlotConflict { get; init; }

        public string SlotConflict { get; init; } = string.Empty;

        /// <summary>
        /// Defaults to an empty array so callers can enumerate it without a null check.
        /// </summary>
        public IReadOnlyList<FormattingRangeInfo<string>> Ranges { get; init; } = Array.Empty<FormattingRangeInfo<string>>();
    }

    public sealed class EffectiveFontSlotInfo
    {
        public string SlotName { get; init; } = string.Empty;

        public string RawValue { get; init; } = string.Empty;

        public string ThemeReference { get; init; } = string.Empty;

        public string FontName { get; init; } = string.Empty;

        public string NormalizedFontName { get; init; } = string.Empty;

        public bool IsThemeResolved { get; init; }

        public bool IsAliasNormalized { get; init; }

        public FormattingSourceInfo Source { get; init; } = FormattingSourceInfo.WordDefault("字体槽位未设置");

        public FontResolutionStatus Status { get; init; } = FontResolutionStatus.Missing;

        /// <summary>
        /// Builds a placeholder for an unset slot. Its Source defaults to the "字体槽位未设置" fallback.
        /// </summary>
        public static EffectiveFontSlotInfo Missing(string slotName)
        {
            return new EffectiveFontSlotInfo
            {
                SlotName = slotName,
                Status = FontResolutionStatus.Missing
            };
        }
    }

    /// <summary>
    /// Defaults describe automatic colour shown as black, with FinalRgb given as six hex digits
    /// without a leading '#'.
    /// </summary>
    public sealed class EffectiveColorInfo
    {
        public string RawValue { get; init; } = "auto";

        public string FinalRgb { get; init; } = "000000";

        public string DisplayName { get; init; } = "黑色（自动）";

        public bool IsAutomatic { get; init; }

        public bool IsThemeColor { get; init; }

        public string ThemeReference { get; init; } = string.Empty;

        public string ThemeTint { get; init; } = string.Empty;

        public string ThemeShade { get; init; } = string.Empty;

        public bool IsStrictBlack { get; init; }

        public bool IsNearBlack { get; init; }

        public FormattingSourceInfo Source { get; init; } = FormattingSourceInfo.WordDefault("自动颜色");
    }

    /// <summary>
    /// Defaults describe automatic single spacing. RawValue, Points and Multiple stay null until
    /// resolved.
    /// </summary>
    public sealed class EffectiveLineSpacingInfo
    {
        public string Rule { get; init; } = "Auto";

        public double? RawValue { get; init; }

        public double? Points { get; init; }

        public double? Multiple { get; init; }

        public string DisplayText { get; init; } = "单倍行距";

        public FormattingSourceInfo Source { get; init; } = FormattingSourceInfo.WordDefault("单倍行距");

        /// <summary>
        /// Delegates to the source's IsInherited flag.
        /// </summary>
        public bool IsInherited => Source.IsInherited;
    }

    /// <summary>
    /// Resolved run-level formatting, together with the visible text it applies to.
    /// </summary>
    public sealed class EffectiveRunFormatting
    {
        public double? FontSizePoints { get; init; }

        /// <summary>
        /// The OpenXML size value in half-points, kept beside FontSizePoints so the raw figure can
        /// still be reported.
        /// </summary>
        public double? RawFontSizeHalfPoints { get; init; }

        public bool Bold { get; init; }

        public bool Italic { get; init; }

        public bool Strike { get; init; }

        public bool DoubleStrike { get; init; }

        public bool Hidden { get; init; }

        public bool CharacterBorder { get; init; }

        public bool CharacterShading { get; init; }

        public bool Shadow { get; init; }

        public bool Outline { get; init; }

        public bool Emboss { get; init; }

        public bool Imprint { get; init; }

        public bool Glow { get; init; }

        public bool Reflection { get; init; }

        public bool TextFill { get; init; }

        public bool TextOutline { get; init; }

        public EffectiveVerticalAlignment VerticalAlignment { get; init; }

        /// <summary>
        /// Any vertical alignment other than Baseline counts, whether superscript or subscript.
        /// </summary>
        public bool IsSuperscriptOrSubscript => VerticalAlignment != EffectiveVerticalAlignment.Baseline;

        /// <summary>
        /// Each instance gets its own default font info object rather than a shared one.
        /// </summary>
        public EffectiveFontInfo Font { get; init; } = new EffectiveFontInfo();

        public FormattingSourceInfo FontSizeSource { get; init; } = FormattingSourceInfo.WordDefault("未明确设置");

        public string Underline { get; init; } = "none";

        public EffectiveColorInfo Color { get; init; } = new EffectiveColorInfo();

        public string VisibleText { get; init; } = string.Empty;

        public bool HasVisibleText { get; init; }
    }

    /// <summary>
    /// Word 对一个逻辑字符最终会按哪套字体槽位排版。
    /// </summary>
    public sealed class ResolvedVisibleCharacterFormatting
    {
        /// <summary>
        /// 当前逻辑字符。
        /// </summary>
        public string Character { get; init; } = string.Empty;

        /// <summary>
        /// Unicode 标量值，用于准确区分西文、ASCII 数学符号、CJK 与兼容字符。
        /// </summary>
        public int CodePoint { get; init; }

        /// <summary>
        /// Code points above the Basic Multilingual Plane are padded to six hex digits: 0x4E2D
        /// gives "U+4E2D", while 0x1F600 gives "U+01F600".
        /// </summary>
        public string UnicodeCodePoint => CodePoint > 0xFFFF ? $"U+{CodePoint:X6}" : $"U+{CodePoint:X4}";

        /// <summary>
        /// 字符大类。
        /// </summary>
        public CharacterCategory CharacterCategory { get; init; } = CharacterCategory.OtherSymbol;

        /// <summary>
        /// 该字符经 Word 槽位选择后真正使用的字体脚本。
        /// </summary>
        public ScriptCategory ScriptCategory { get; init; } = ScriptCategory.Neutral;

        /// <summary>
        /// body、table、footnote、endnote、textbox 等结构化来源分区。
        /// </summary>
        public string SourcePart { get; init; } = string.Empty;

        public string NodeId { get; init; } = string.Empty;

        /// <summary>
        /// Paragraph and run indexes default to -1 until a position is assigned.
        /// </summary>
        public int ParagraphIndex { get; init; } = -1;

        public int RunIndex { get; init; } = -1;

        public int OriginalIndex { get; init; }

        public int CharacterStart { get; init; }

        public int CharacterLength { get; init; }

        /// <summary>
        /// 根据该字符所属槽位完整解析后的字体族。
        /// </summary>
        public string FontName { get; init; } = string.Empty;

        public string RawFontName { get; init; } = string.Empty;

        /// <summary>
        /// Trims FontName only; FontName defaults to empty rather than null.
        /// </summary>
        public string NormalizedFontFamily => FontName.Trim();

        /// <summary>
        /// Word 最终使用的脚本槽位。
        /// </summary>
        public string SelectedFontSlot { get; init; } = string.Empty;

        public double? FontSizePoints { get; init; }

        public double? RawFontSizeHalfPoints { get; init; }

        public string Color { get; init; } = string.Empty;

        /// <summary>
        /// Alias of Color.
        /// </summary>
        public string FontColor => Color;

        public bool Bold { get; init; }

        public bool Italic { get; init; }

        public string Underline { get; init; } = "none";

        public EffectiveVerticalAlignment VerticalAlignment { get; init; }

        public bool IsSuperscriptOrSubscript => VerticalAlignment != EffectiveVerticalAlignment.Baseline;

        public bool IsVisible { get; init; } = true;

        public DocumentFormat.OpenXml.Wordprocessing.Run SourceRun { get; init; }

        public DocumentLocator Locator { get; init; }

        public FormattingSourceInfo FormattingSource { get; init; } = FormattingSourceInfo.WordDefault("Word默认行为");

        /// <summary>
        /// 整体字体族的解析结果。
        /// </summary>
        public FormattingSourceInfo FontSource { get; init; } = FormattingSourceInfo.WordDefault("Word默认字体");

        public FormattingSourceInfo FontSlotSource { get; init; } = FormattingSourceInfo.WordDefault("Word默认字体槽位");

        public bool IsDirectFormatting { get; init; }

        public bool IsInherited { get; init; }

        public bool IsStructural { get; init; }

        public bool IsAutomaticNumbering { get; init; }

        public bool HasFontSlotConflict { get; init; }

        public bool HasSlotConflict => HasFontSlotConflict;

        public string FontSlotConflict { get; init; } = string.Empty;

        public bool IsAdjacentUnitInheritance { get; init; }

        public string AdjacentUnitBaseCharacter { get; init; } = string.Empty;

        public bool IsThemeResolved { get; init; }

        /// <summary>
        /// The &amp;&amp; is evaluated before ||, so this reads (fallback and not theme-resolved)
        /// or SourceType equals "WordDefaultFallback". A source made by WordDefault therefore stays
        /// a fallback here even after WithThemeResolution, unlike in EffectiveFontInfo.
        /// </summary>
        public bool IsWordDefaultFallback => FontSlotSource.IsFallback && !FontSlotSource.IsThemeResolved
            || FontSlotSource.SourceType.Equals("WordDefaultFallback", StringComparison.Ordinal);

        /// <summary>
        /// Same grading as EffectiveFontInfo.Confidence: Low when the font is a fallback or has a
        /// slot conflict, Medium when theme-resolved, High otherwise.
        /// </summary>
        public EffectiveFontConfidence Confidence => !IsWordDefaultFallback && !HasFontSlotConflict
            ? (IsThemeResolved ? EffectiveFontConfidence.Medium : EffectiveFontConfidence.High)
            : EffectiveFontConfidence.Low;

        /// <summary>
        /// Unlike EffectiveFontInfo, this requires a non-blank FontName and ignores
        /// ResolutionStatus.
        /// </summary>
        public bool IsConfirmedFont => !IsWordDefaultFallback && !HasFontSlotConflict && !string.IsNullOrWhiteSpace(FontName);

        public bool HasConfirmedFont => IsConfirmedFont;

        public bool IsEastAsiaText => ScriptCategory == ScriptCategory.EastAsia;

        /// <summary>
        /// Returns a copy whose font comes from a neighbouring base character. All three sources
        /// are replaced with the given source, slot conflicts are cleared, the result is marked
        /// inherited and not direct, and ResolutionStatus is set to Inherited. IsConfirmedFont on
        /// the result then depends only on that source's fallback flags and the new font name. New
        /// properties must also be added to this copy list.
        /// </summary>
        public ResolvedVisibleCharacterFormatting WithAdjacentUnitFont(
            string fontName,
            FormattingSourceInfo source,
            string baseCharacter)
        {
            return new ResolvedVisibleCharacterFormatting
            {
                Character = Character,
                CodePoint = CodePoint,
                CharacterCategory = CharacterCategory,
                ScriptCategory = ScriptCategory,
                SourcePart = SourcePart,
                NodeId = NodeId,
                ParagraphIndex = ParagraphIndex,
                RunIndex = RunIndex,
                OriginalIndex = OriginalIndex,
                CharacterStart = CharacterStart,
                CharacterLength = CharacterLength,
                FontName = fontName,
                RawFontName = RawFontName,
                SelectedFontSlot = SelectedFontSlot,
                FontSizePoints = FontSizePoints,
                RawFontSizeHalfPoints = RawFontSizeHalfPoints,
                Color = Color,
                Bold = Bold,
                Italic = Italic,
                Underline = Underline,
                VerticalAlignment = VerticalAlignment,
                SourceRun = SourceRun,
                FormattingSource = source,
                FontSource = source,
                FontSlotSource = source,
                Locator = Locator,
                IsDirectFormatting = false,
                IsInherited = true,
                IsVisible = IsVisible,
                IsStructural = IsStructural,
                IsAutomaticNumbering = IsAutomaticNumbering,
                HasFontSlotConflict = false,
                FontSlotConflict = string.Empty,
                IsAdjacentUnitInheritance = true,
                AdjacentUnitBaseCharacter = baseCharacter,
                IsThemeResolved = false,
                ResolutionStatus = FontResolutionStatus.Inherited
            };
        }

        /// <summary>
        /// Set to Inherited by WithAdjacentUnitFont; otherwise it stays Missing unless a value is
        /// given.
        /// </summary>
        public FontResolutionStatus ResolutionStatus { get; init; } = FontResolutionStatus.Missing;
    }

    /// <summary>
    /// Resolved paragraph formatting. Indents are kept both in points and in character units,
    /// alongside the raw first-line values.
    /// </summary>
    public sealed class EffectiveParagraphFormatting
    {
        public string Alignment { get; init; } = "左对齐";

        public FormattingSourceInfo AlignmentSource { get; init; } = FormattingSourceInfo.WordDefault("左对齐");

        public double SpaceBeforePoints { get; init; }

        public double SpaceAfterPoints { get; init; }

        public EffectiveLineSpacingInfo LineSpacing { get; init; } = new EffectiveLineSpacingInfo();

        public double LeftIndentPoints { get; init; }

        public double RightIndentPoints { get; init; }

        public double FirstLineIndentPoints { get; init; }

        public double HangingIndentPoints { get; init; }

        public double FirstLineIndentCharacters { get; init; }

        public double HangingIndentCharacters { get; init; }

        public double LeftIndentCharacters { get; init; }

        public double RightIndentCharacters { get; init; }

        public FormattingSourceInfo IndentationSource { get; init; } = FormattingSourceInfo.WordDefault("未设置段落缩进");

        /// <summary>
        /// Delegates to the indentation source's IsInherited flag.
        /// </summary>
        public bool IsIndentationInherited => IndentationSource.IsInherited;

        /// <summary>
        /// Nullable so that a value missing from the paragraph can be told apart from an explicit
        /// zero.
        /// </summary>
        public int? RawFirstLineChars { get; init; }

        public double? RawFirstLineTwips { get; init; }

        /// <summary>
        /// Defaults to true; the other pagination flags default to false.
        /// </summary>
        public bool WidowControl { get; init; } = true;

        public bool KeepWithNext { get; init; }

        public bool KeepLinesTogether { get; init; }

        public bool PageBreakBefore { get; init; }

        public bool ParagraphBorder { get; init; }

        public bool ParagraphShading { get; init; }
    }

    /// <summary>
    /// Paragraph-wide summary of the visible characters' formatting. The primary values are
    /// nullable so that "none determined" can be told apart from a real value.
    /// </summary>
    public sealed class EffectiveParagraphFormattingAnalysis
    {
        public string PrimaryFont { get; init; }

        public double? PrimaryFontSizePoints { get; init; }

        public bool? PrimaryBold { get; init; }

        public bool HasMixedFont { get; init; }

        public bool HasMixedFontSize { get; init; }

        public bool HasMixedBold { get; init; }

        public int VisibleCharacterCount { get; init; }

        public IReadOnlyList<FormattingRangeInfo<string>> FontRanges { get; init; } = Array.Empty<FormattingRangeInfo<string>>();

        public IReadOnlyList<FormattingRangeInfo<double?>> FontSizeRanges { get; init; } = Array.Empty<FormattingRangeInfo<double?>>();

        public IReadOnlyList<FormattingRangeInfo<bool>> BoldRanges { get; init; } = Array.Empty<FormattingRangeInfo<bool>>();
    }

    /// <summary>
    /// Number of visible characters at one font size, with the size's display name and where it
    /// came from.
    /// </summary>
    public sealed class EffectiveFontSizeDistributionEntry
    {
        public double? FontSizePoints { get; init; }

        public string FontSizeName { get; init; } = "未明确设置";

        public int VisibleCharacterCount { get; init; }

        public FormattingSourceInfo FormattingSource { get; init; } = FormattingSourceInfo.WordDefault("Word默认字号");
    }
}
