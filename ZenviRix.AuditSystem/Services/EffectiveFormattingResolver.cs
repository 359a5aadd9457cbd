/*
 * Works out the formatting that applies to runs, paragraphs and single visible characters of a
 * WordprocessingML document, and records for each value which layer supplied it. For a run or
 * paragraph it builds an ordered list of property elements: direct formatting, style chains, table
 * style, default styles and docDefaults. Each Resolve helper scans that list and takes the first
 * element that carries its property, or falls back to a fixed default. Fonts are chosen per
 * character: each code point is put in a script slot (ascii, hAnsi, eastAsia, cs), neutral
 * characters borrow the hint or the slot of the preceding script character, and theme font
 * references go through the theme resolver. Resolvers are cached per main document part and per
 * styles element, and the latest one in the current async flow is kept for callers that only hold
 * a Styles object.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Path = System.IO.Path;
namespace ZenviRix.AuditSystem.Services;
/// <summary>
/// Word 有效格式解析器。解析顺序固定为：直接格式 → 字符样式 → 段落样式 →
/// 表格样式 → 默认样式 → docDefaults，并完整保留各级来源。
/// </summary>
public sealed class EffectiveFormattingResolver
{
    /// <summary>
    /// Caches one resolver per MainDocumentPart for GetOrCreate; the weak table does not keep the
    /// part alive, so the entry goes away once the document is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<MainDocumentPart, EffectiveFormattingResolver>
        ResolversByPart = new();
    /// <summary>
    /// Lets FindForStyles map a Styles element back to the resolver built over it. Only the first
    /// resolver constructed for a given Styles instance is registered, because GetValue adds an
    /// entry only when none exists yet.
    /// </summary>
    private static readonly ConditionalWeakTable<Styles, EffectiveFormattingResolver>
        ResolversByStyles = new();
    /// <summary>
    /// Holds the resolver most recently constructed or returned by GetOrCreate in the current async
    /// flow; FindForStyles falls back to it and ClearCurrent resets it.
    /// </summary>
    private static readonly AsyncLocal<EffectiveFormattingResolver?> CurrentResolver = new();
    /// <summary>
    /// Upper bound on the number of styles BuildStyleChain collects along BasedOn links; a chain
    /// still continuing at this length is cut and logged.
    /// </summary>
    public const int MaximumStyleInheritanceDepth = 32;
    /// <summary>
    /// Tolerance in points for comparing font sizes and line-spacing multiples: 10.52 and 10.5
    /// count as equal, 10.6 and 10.5 do not.
    /// </summary>
    public const double FontSizeTolerance = 0.05;
    private const string WordNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// Shared classifier, used only to fill CharacterCategory on per-character results.
    /// </summary>
    private static readonly CharacterClassificationService CharacterClassifier = new();
    /// <summary>
    /// Chinese named font sizes mapped to points. TryGetFontSizePoints reads names through this map
    /// and FormatFontSize writes them back; neighbouring entries differ by at least 0.5 pt, so
    /// within FontSizeTolerance at most one name matches a size.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> FontSizeNames =
        new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["初号"] = 42d,
            ["小初"] = 36d,
            ["一号"] = 26d,
            ["小一"] = 24d,
            ["二号"] = 22d,
            ["小二"] = 18d,
            ["三号"] = 16d,
            ["小三"] = 15d,
            ["四号"] = 14d,
            ["小四"] = 12d,
            ["五号"] = 10.5,
            ["小五"] = 9d,
            ["六号"] = 7.5,
            ["小六"] = 6.5,
            ["七号"] = 5.5,
            ["八号"] = 5d
        };
    /// <summary>
    /// Kept for the numbering definitions part and for the body scan in ResolveNumberingOrdinal.
    /// </summary>
    private readonly MainDocumentPart _mainPart;
    /// <summary>
    /// Null when the package has no styles part; the style map is then empty and only theme and
    /// hard-coded defaults apply.
    /// </summary>
    private readonly Styles? _styles;
    /// <summary>
    /// Styles keyed by styleId, case-insensitively; styles with blank ids are left out and, among
    /// duplicate ids, the first one in styles.xml wins.
    /// </summary>
    private readonly Dictionary<string, Style> _styleMap;
    private readonly WordThemeFontResolver _theme;
    /// <summary>
    /// Six-digit hex color without '#' that stands in wherever a run's color is auto or unreadable;
    /// chosen once from the page background brightness.
    /// </summary>
    private readonly string _automaticTextColor;
    /// <summary>
    /// Id of the paragraph style flagged as default, used whenever a paragraph has no pStyle; null
    /// when none is flagged.
    /// </summary>
    private readonly string? _defaultParagraphStyleId;
    /// <summary>
    /// Id of the character style flagged as default; its chain is added to every run's sources.
    /// </summary>
    private readonly string? _defaultCharacterStyleId;
    /// <summary>
    /// Memoized BasedOn chains keyed by starting style id, case-insensitively. Under contention
    /// GetOrAdd may run BuildStyleChain twice for one id; both runs give the same chain because it
    /// reads only _styleMap.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, IReadOnlyList<Style>> _styleChains =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Starting style ids whose broken chain has already been logged; the byte value is unused and
    /// the dictionary serves as a concurrent set.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _reportedBrokenStyles =
        new(StringComparer.OrdinalIgnoreCase);
    public EffectiveFormattingResolver(MainDocumentPart mainPart)
    {
        _mainPart = mainPart ?? throw new ArgumentNullException(nameof(mainPart));
        _styles = mainPart.StyleDefinitionsPart?.Styles;
        // Built before FindDefaultStyleId runs, since that method reads this map.
        _styleMap = (_styles?.Elements<Style>() ?? Enumerable.Empty<Style>())
            .Where(style => !string.IsNullOrWhiteSpace(style.StyleId?.Value))
            .GroupBy(style => style.StyleId!.Value!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Must follow the _styleMap assignment, which it searches.
        _defaultParagraphStyleId = FindDefaultStyleId(StyleValues.Paragraph);
        _defaultCharacterStyleId = FindDefaultStyleId(StyleValues.Character);
        // Created before the automatic color is computed, because ResolveAutomaticTextColor may
        // resolve a theme background color through it.
        _theme = new WordThemeFontResolver(mainPart);
        _automaticTextColor = ResolveAutomaticTextColor(mainPart, _theme);
        // Constructing a resolver makes it the current one for this async flow, also when reached
        // through GetOrCreate.
        CurrentResolver.Value = this;
        if (_styles is not null)
        {
            // Registers this resolver for its Styles element unless another resolver already
            // claimed the same element.
            ResolversByStyles.GetValue(_styles, _ => this);
        }
    }

    /// <summary>
    /// Returns the cached resolver for the part, building one on first use. The current resolver is
    /// set again here because a cache hit skips the constructor, which would otherwise set it.
    /// </summary>
    public static EffectiveFormattingResolver GetOrCreate(MainDocumentPart mainPart)
    {
        ArgumentNullException.ThrowIfNull(mainPart);
        var resolver = ResolversByPart.GetValue(mainPart, part => new EffectiveFormattingResolver(part));
        CurrentResolver.Value = resolver;
        return resolver;
    }

    /// <summary>
    /// Prefers the resolver registered for that exact Styles instance; with null styles or no
    /// registration it returns the current async-flow resolver, which is null when none has been
    /// set in this flow.
    /// </summary>
    internal static EffectiveFormattingResolver? FindForStyles(Styles? styles)
    {
        if (styles is not null && ResolversByStyles.TryGetValue(styles, out var resolver))
        {
            return resolver;
        }
        return CurrentResolver.Value;
    }

    /// <summary>
    /// Clears the ambient resolver only when it is the given instance, so one caller cannot reset a
    /// resolver set by another; a null argument does nothing.
    /// </summary>
    internal static void ClearCurrent(EffectiveFormattingResolver resolver)
    {
        if (resolver is not null && ReferenceEquals(CurrentResolver.Value, resolver))
        {
            CurrentResolver.Value = null;
        }
    }

    /// <summary>
    /// Lists the raw property elements for a run in lookup order. This path uses the default
    /// includeParagraphMarkProperties of true, so unlike ResolveRunFormatting the paragraph mark's
    /// rPr appears after the run's character style chain.
    /// </summary>
    public IReadOnlyList<OpenXmlElement> GetRunPropertySources(Run run, Paragraph? paragraph)
    {
        ArgumentNullException.ThrowIfNull(run);
        return BuildRunSources(run, paragraph).Select(source => source.Element).ToList();
    }

    /// <summary>
    /// Lists the paragraph's property elements in lookup order, with duplicates by reference
    /// already removed.
    /// </summary>
    public IReadOnlyList<OpenXmlElement> GetParagraphPropertySources(Paragraph paragraph)
    {
        ArgumentNullException.ThrowIfNull(paragraph);
        return BuildParagraphSources(paragraph).Select(source => source.Element).ToList();
    }
    /// <summary>
    /// Resolves one run with the paragraph mark formatting left out; a null paragraph is replaced
    /// by the run's nearest ancestor paragraph.
    /// </summary>
    public EffectiveRunFormatting ResolveRunFormatting(
        Run run,
        Paragraph? paragraph = null,
        CancellationToken cancellationToken = default)
    {
        return ResolveRunFormattingCore(run, paragraph, includeParagraphMarkProperties: false, cancellationToken);
    }

    /// <summary>
    /// Reads w:bCs when the character falls in a complex-script range and w:b otherwise, taking the
    /// first layer that has that element. For example, an Arabic letter in a run carrying only
    /// &lt;w:b/&gt; resolves to not bold.
    /// </summary>
    public bool ResolveEffectiveBoldForCharacter(Run run, char character, Paragraph? paragraph = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        paragraph ??= run.Ancestors<Paragraph>().FirstOrDefault();
        return ResolveEffectiveOnOffForCharacter(
            BuildRunSources(run, paragraph, includeParagraphMarkProperties: false),
            character,
            "b",
            "bCs");
    }

    /// <summary>
    /// Same selection as ResolveEffectiveBoldForCharacter, with w:iCs for complex-script characters
    /// and w:i for the rest.
    /// </summary>
    public bool ResolveEffectiveItalicForCharacter(Run run, char character, Paragraph? paragraph = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        paragraph ??= run.Ancestors<Paragraph>().FirstOrDefault();
        return ResolveEffectiveOnOffForCharacter(
            BuildRunSources(run, paragraph, includeParagraphMarkProperties: false),
            character,
            "i",
            "iCs");
    }

    /// <summary>
    /// Builds the source list once and hands it to every property resolver, so all values of one
    /// run read the same layering. Font and size depend on the run's visible text, while bold and
    /// italic use a single representative character for the whole run.
    /// </summary>
    private EffectiveRunFormatting ResolveRunFormattingCore(
        Run run,
        Paragraph? paragraph,
        bool includeParagraphMarkProperties,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(run);
        // Cancellation is checked once on entry; the property lookups that follow are not
        // interruptible.
        cancellationToken.ThrowIfCancellationRequested();
        paragraph ??= run.Ancestors<Paragraph>().FirstOrDefault();
        var sources = BuildRunSources(run, paragraph, includeParagraphMarkProperties);
        var visibleText = GetVisibleText(run);
        // The first non-complex-script character decides, so a run mixing Latin and Arabic letters
        // reads w:b and w:i, not their cs forms.
        var booleanCharacter = SelectBooleanRepresentativeCharacter(visibleText);
        // With empty visible text no ranges are built and the effective font falls back to the
        // eastAsia slot's font.
        var font = ResolveFont(sources, visibleText);
        var size = ResolveFontSize(sources, visibleText);

        return new EffectiveRunFormatting
        {
            Font = font,
            FontSizePoints = size.PointSize,
            RawFontSizeHalfPoints = size.RawHalfPoints,
            FontSizeSource = size.Source,
            Bold = ResolveEffectiveOnOffForCharacter(sources, booleanCharacter, "b", "bCs"),
            Italic = ResolveEffectiveOnOffForCharacter(sources, booleanCharacter, "i", "iCs"),
            Underline = ResolveUnderline(sources),
            Strike = ResolveBoolean(sources, "strike", false),
            DoubleStrike = ResolveBoolean(sources, "dstrike", false),
            Hidden = ResolveBoolean(sources, "vanish", false) || ResolveBoolean(sources, "webHidden", false),
            CharacterBorder = ResolveBorder(sources, "bdr"),
            CharacterShading = ResolveShading(sources),
            Shadow = ResolveBoolean(sources, "shadow", false),
            Outline = ResolveBoolean(sources, "outline", false),
            Emboss = ResolveBoolean(sources, "emboss", false),
            Imprint = ResolveBoolean(sources, "imprint", false),
            Glow = ResolvePresenceEffect(sources, "glow"),
            Reflection = ResolvePresenceEffect(sources, "reflection"),
            TextFill = ResolvePresenceEffect(sources, "textFill"),
            TextOutline = ResolvePresenceEffect(sources, "textOutline"),
            Color = ResolveColor(sources),
            VerticalAlignment = ResolveVerticalAlignment(sources),
            HasVisibleText = visibleText.Length > 0,
            VisibleText = visibleText
        };
    }
    /// <summary>
    /// Resolves alignment, spacing, indentation, keep and break flags, border and shading for one
    /// paragraph from its paragraph-level layers.
    /// </summary>
    public EffectiveParagraphFormatting ResolveParagraphFormatting(
        Paragraph paragraph,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paragraph);
        cancellationToken.ThrowIfCancellationRequested();
        var sources = BuildParagraphSources(paragraph);
        var alignment = ResolveAlignment(sources);
        // The reference size converts character-based indents to points and point indents to
        // character counts.
        var referenceSize = ResolveReferenceFontSizePoints(paragraph);
        var indentation = ResolveIndentation(sources, referenceSize);
        return new EffectiveParagraphFormatting
        {
            Alignment = alignment.Alignment,
            AlignmentSource = alignment.Source,
            LineSpacing = ResolveLineSpacing(sources),
            SpaceBeforePoints = ResolveTwips(sources, "spacing", "before"),
            SpaceAfterPoints = ResolveTwips(sources, "spacing", "after"),
            LeftIndentPoints = indentation.LeftPoints,
            RightIndentPoints = indentation.RightPoints,
            FirstLineIndentPoints = indentation.FirstLinePoints,
            HangingIndentPoints = indentation.HangingPoints,
            LeftIndentCharacters = indentation.LeftCharacters,
            RightIndentCharacters = indentation.RightCharacters,
            FirstLineIndentCharacters = indentation.FirstLineCharacters,
            HangingIndentCharacters = indentation.HangingCharacters,
            IndentationSource = indentation.Source,
            RawFirstLineChars = indentation.RawFirstLineChars,
            RawFirstLineTwips = indentation.RawFirstLineTwips,
            KeepWithNext = ResolveBoolean(sources, "keepNext", false),
            KeepLinesTogether = ResolveBoolean(sources, "keepLines", false),
            PageBreakBefore = ResolveBoolean(sources, "pageBreakBefore", false),
            WidowControl = ResolveBoolean(sources, "widowControl", true),
            ParagraphBorder = ResolveParagraphBorder(sources),
            ParagraphShading = ResolveShading(sources)
        };
    }

    /// <summary>
    /// Because ResolveFontSize always yields a positive size (at least the 11 pt fallback), the
    /// first run in the paragraph decides, even a run with no visible text; 12 pt is used only when
    /// the paragraph has no runs at all.
    /// </summary>
    private double ResolveReferenceFontSizePoints(Paragraph paragraph)
    {
        foreach (var run in paragraph.Descendants<Run>())
        {
            var formatting = ResolveRunFormatting(run, paragraph);
            if (formatting.FontSizePoints is > 0)
            {
                return formatting.FontSizePoints.Value;
            }
        }
        return 12d;
    }
    /// <summary>
    /// Lays runs with visible text end to end with character offsets, picks the font, size and bold
    /// value covering the most characters, and marks ranges that differ. Example: runs "AB" at 12
    /// pt and "CDE" at 10.5 pt give ranges starting at 0 and 2, a primary size of 10.5, and the
    /// first range marked as a minority.
    /// </summary>
    public EffectiveParagraphFormattingAnalysis AnalyzeParagraph(Paragraph paragraph, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paragraph);
        var runs = new List<RunValue>();
        // Counts UTF-16 units of visible text only; runs whose visible text is empty add nothing
        // and are skipped.
        var cursor = 0;
        foreach (var run in paragraph.Descendants<Run>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var text = GetVisibleText(run);
            if (text.Length == 0)
            {
                continue;
            }
            var formatting = ResolveRunFormatting(run, paragraph, cancellationToken);
            runs.Add(new RunValue(cursor, text, formatting));
            cursor += text.Length;
        }
        var primaryFont = SelectPrimary(runs, item => item.Formatting.Font.EffectiveFontName, StringComparer.OrdinalIgnoreCase);
        // Super- and subscript runs are left out when picking the primary size; the next step
        // retries with every run when that leaves nothing.
        var primarySize = SelectPrimarySize(runs.Where(item => !item.Formatting.IsSuperscriptOrSubscript));
        if (primarySize is null)
        {
            primarySize = SelectPrimarySize(runs);
        }
        // On a tie in character count between bold and non-bold, the value whose group appears
        // first wins, since OrderByDescending is stable; null when no run has visible text.
        var primaryBold = runs.Count == 0
            ? null
            : runs.GroupBy(item => item.Formatting.Bold)
                .OrderByDescending(group => group.Sum(item => item.Text.Length))
                .Select(group => (bool?)group.Key).First();
        var fontRanges = runs.Select(item => new FormattingRangeInfo<string>
        {
            Value = item.Formatting.Font.EffectiveFontName,
            Start = item.Start,
            Length = item.Text.Length,
            Text = item.Text,
            Source = item.Formatting.Font.FontSource
        }).ToList();
        var sizeRanges = runs.Select(item => new FormattingRangeInfo<double?>
        {
            Value = item.Formatting.FontSizePoints,
            Start = item.Start,
            Length = item.Text.Length,
            Text = item.Text,
            Source = item.Formatting.FontSizeSource
        }).ToList();
        // The bold source is found by matching visible text: the first run in the paragraph whose
        // visible text equals this range's text is used, or an empty Run when none matches, and
        // its sources include the paragraph mark rPr. The reported source is the first layer
        // holding a w:b element, whatever its value.
        var boldRanges = runs.Select(item => new FormattingRangeInfo<bool>
        {
            Value = item.Formatting.Bold,
            Start = item.Start,
            Length = item.Text.Length,
            Text = item.Text,
            Source = FindBooleanSource(BuildRunSources(
                paragraph.Descendants<Run>().FirstOrDefault(candidate => string.Equals(GetVisibleText(candidate), item.Text, StringComparison.Ordinal))
                    ?? new Run(),
                paragraph,
                includeParagraphMarkProperties: true), "b")
        }).ToList();
        // MarkMinorities leaves ranges untouched when the primary value is null, which happens for
        // the font only when there are no runs.
        MarkMinorities(fontRanges, primaryFont, StringComparer.OrdinalIgnoreCase);
        MarkMinorities(sizeRanges, primarySize, NullableDoubleComparer.Instance);
        // When primaryBold is null there are no runs and so no ranges, so the false passed in
        // marks nothing.
        MarkMinorities(boldRanges, primaryBold ?? false, EqualityComparer<bool>.Default);
        // Mixed size ignores super- and subscript runs, while HasMixedFont and HasMixedBold below
        // count every run.
        var mixedFontSize = runs
            .Where(item => !item.Formatting.IsSuperscriptOrSubscript)
            .Select(item => item.Formatting.FontSizePoints)
            .Distinct(NullableDoubleComparer.Instance)
            .Skip(1)
            .Any();
        return new EffectiveParagraphFormattingAnalysis
        {
            FontRanges = fontRanges,
            FontSizeRanges = sizeRanges,
            BoldRanges = boldRanges,
            PrimaryFont = primaryFont,
            PrimaryFontSizePoints = primarySize,
            PrimaryBold = primaryBold,
            HasMixedFont = fontRanges.Select(range => range.Value).Distinct(StringComparer.OrdinalIgnoreCase).Skip(1).Any(),
            HasMixedFontSize = mixedFontSize,
            HasMixedBold = boldRanges.Select(range => range.Value).Distinct().Skip(1).Any(),
            VisibleCharacterCount = cursor
        };
    }

    /// <summary>
    /// Produces one entry per visible code point: first the characters of the paragraph's automatic
    /// number label, then each run's characters in order. With a document index, positions and
    /// locators come from the index; without one, CharacterStart counts visible characters from the
    /// first run. A surrogate pair forms one entry of length 2.
    /// </summary>
    public IReadOnlyList<ResolvedVisibleCharacterFormatting> ResolveVisibleCharacterFormatting(
        Paragraph paragraph,
        CancellationToken cancellationToken = default,
        DocumentAuditIndex? documentIndex = null)
    {
        ArgumentNullException.ThrowIfNull(paragraph);
        var results = new List<ResolvedVisibleCharacterFormatting>();
        var visibleIndex = 0;
        var paragraphNode = documentIndex?.FindParagraph(paragraph);
        results.AddRange(ResolveAutomaticNumberingFormatting(paragraph, paragraphNode, documentIndex, cancellationToken));
        // Carried across run boundaries, so punctuation at the start of a run follows the script
        // of the last base character of the previous run.
        var previousBaseSlot = CharacterSlot.Ascii;
        foreach (var run in paragraph.Descendants<Run>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var visibleText = GetVisibleText(run);
            if (visibleText.Length == 0)
            {
                continue;
            }
            var formatting = ResolveRunFormattingCore(run, paragraph, false, cancellationToken);
            // Document positions for each visible UTF-16 unit of this run, or null, in which case
            // the running offset below is used.
            var indexedStarts = ResolveIndexedCharacterStarts(run, visibleText, documentIndex);
            for (var index = 0; index < visibleText.Length;)
            {
                var codePoint = char.ConvertToUtf32(visibleText, index);
                var characterLength = char.IsHighSurrogate(visibleText[index]) ? 2 : 1;
                var rune = new Rune(codePoint);
                // For a surrogate pair the position of its high surrogate is used.
                var characterStart = indexedStarts is null ? visibleIndex + index : indexedStarts[index];
                // Font ranges from ResolveFont are offsets within this run's visible text, the
                // same index space as this loop.
                var characterFont = formatting.Font.Ranges.FirstOrDefault(range => index >= range.Start && index < range.Start + range.Length);
                var slot = ResolveCharacterSlotFromRange(rune, formatting.Font.Hint, previousBaseSlot, characterFont?.SelectedFontSlot);
                var scriptCategory = GetVisibleScriptCategory(rune, slot);
                // True for neutral, symbol and combining-mark characters; their font then comes
                // from the slot chosen by hint or context instead of from the range.
                var contextual = IsContextualSlotSelection(rune, slot);
                var selectedSlot = GetFontSlotInfo(formatting.Font, slot);
                var directProperties = run.RunProperties?.RunFonts;
                // The raw name comes only from the run's own rFonts for the chosen slot; it is
                // empty when the run sets none, even if a style does.
                var rawForSelected = directProperties is null ? string.Empty : ResolveDirectFontForSlot(directProperties, slot).FontName ?? string.Empty;
                // The size source is reported unless size fell back to the Word default while the
                // font came from a real layer; then the font's source is reported instead.
                var fontSource = formatting.FontSizeSource.IsFallback && !formatting.Font.FontSource.IsFallback
                    ? formatting.Font.FontSource
                    : formatting.FontSizeSource;
                var resolvedSource = contextual ? selectedSlot.Source : characterFont?.Source ?? formatting.Font.FontSource;
                var slotSource = resolvedSource;
                var resolvedName = contextual && !string.IsNullOrWhiteSpace(selectedSlot.FontName)
                    ? selectedSlot.FontName
                    : characterFont?.Value ?? formatting.Font.EffectiveFontName;
                var resolvedSlot = contextual
                    ? FormatSelectedFontSlot(selectedSlot)
                    : characterFont?.SelectedFontSlot ?? string.Empty;
                // Looked up by the run element to supply RunIndex; -1 when there is no index or
                // the run is not in it.
                var segmentFormatting = documentIndex?.FindByElement(run);
                results.Add(new ResolvedVisibleCharacterFormatting
                {
                    Character = visibleText.Substring(index, characterLength),
                    CodePoint = codePoint,
                    CharacterCategory = CharacterClassifier.Classify(new Rune(codePoint)),
                    ScriptCategory = scriptCategory,
                    SourcePart = paragraphNode?.SourcePart ?? string.Empty,
                    NodeId = paragraphNode?.NodeId ?? string.Empty,
                    ParagraphIndex = paragraphNode?.ParagraphIndex ?? -1,
                    RunIndex = segmentFormatting?.RunIndex ?? -1,
                    OriginalIndex = index,
                    CharacterStart = characterStart,
                    CharacterLength = characterLength,
                    FontName = resolvedName,
                    RawFontName = rawForSelected,
                    SelectedFontSlot = resolvedSlot,
                    FontSizePoints = formatting.FontSizePoints,
                    RawFontSizeHalfPoints = formatting.RawFontSizeHalfPoints,
                    Color = formatting.Color.FinalRgb,
                    Bold = ResolveEffectiveBoldForCharacter(run, visibleText[index], paragraph),
                    Italic = ResolveEffectiveItalicForCharacter(run, visibleText[index], paragraph),
                    Underline = formatting.Underline,
                    VerticalAlignment = formatting.VerticalAlignment,
                    SourceRun = run,
                    FormattingSource = fontSource,
                    FontSource = resolvedSource,
                    FontSlotSource = slotSource,
                    Locator = paragraphNode is not null
                        ? documentIndex!.CreateLocator(paragraphNode, characterStart, characterLength, confidence: LocationConfidence.Exact)
                        : null,
                    IsDirectFormatting = !resolvedSource.IsInherited && !resolvedSource.IsFallback,
                    IsInherited = resolvedSource.IsInherited,
                    IsVisible = true,
                    IsStructural = false,
                    HasFontSlotConflict = formatting.Font.HasSlotConflict,
                    FontSlotConflict = formatting.Font.SlotConflict,
                    IsThemeResolved = resolvedSource.IsThemeResolved,
                    ResolutionStatus = GetFontResolutionStatus(resolvedSource, resolvedName)
                });
                // Letters and digits of any script update the context. GetScriptCategory classes
                // the ASCII space as Latin, so in "中 ," the comma after the space follows the
                // ascii slot.
                if (IsBaseScript(rune))
                {
                    previousBaseSlot = slot;
                }
                index += characterLength;
            }
            visibleIndex += visibleText.Length;
        }
        // Without an index the text is the concatenation of every w:t, which keeps the whitespace
        // and format characters that visible text drops.
        var originalText = paragraphNode?.OriginalText ?? string.Concat(paragraph.Descendants<Text>().Select(text => text.Text));
        return EngineeringUnitFormattingService.ApplyAdjacentFontInheritance(originalText, results);
    }

    /// <summary>
    /// Maps each visible character of the run to its absolute position through the index node of
    /// each w:t, applying the same character filter as GetVisibleText so counts line up. Returns
    /// null when any w:t is missing from the index or the count disagrees with visibleText, and
    /// callers then use sequential offsets.
    /// </summary>
    private static IReadOnlyList<int>? ResolveIndexedCharacterStarts(Run run, string visibleText, DocumentAuditIndex? documentIndex)
    {
        if (documentIndex is null)
        {
            return null;
        }
        var starts = new List<int>(visibleText.Length);
        foreach (var text in run.Descendants<Text>())
        {
            var node = documentIndex.FindByElement(text);
            if (node is null)
            {
                return null;
            }
            var value = text.Text ?? string.Empty;
            for (var index = 0; index < value.Length; index++)
            {
                if (IsVisibleTextCharacter(value[index]))
                {
                    starts.Add(node.CharacterStart + index);
                }
            }
        }
        return starts.Count == visibleText.Length ? starts : null;
    }

    /// <summary>
    /// Builds the number label text and resolves its formatting through a synthetic run carrying
    /// the numbering level's rPr, layered over the paragraph's own formatting. Example: the third
    /// paragraph at a decimal level with lvlText "%1." gets "3.". Label entries get negative
    /// CharacterStart values so they sit before the paragraph text.
    /// </summary>
    private IReadOnlyList<ResolvedVisibleCharacterFormatting> ResolveAutomaticNumberingFormatting(
        Paragraph paragraph,
        DocumentIndexNode? paragraphNode,
        DocumentAuditIndex? documentIndex,
        CancellationToken cancellationToken)
    {
        // Returns nothing when no numbering level is found or its lvlText is missing or empty.
        if (!TryResolveNumberingLevel(paragraph, out var numberingId, out var levelIndex, out var level, out var sourceInfo)
            || level?.LevelText?.Val?.Value is not { Length: > 0 } levelText)
        {
            return Array.Empty<ResolvedVisibleCharacterFormatting>();
        }
        cancellationToken.ThrowIfCancellationRequested();
        var ordinal = ResolveNumberingOrdinal(paragraph, numberingId, levelIndex, level!);
        var displayText = ReplaceNumberingPlaceholders(levelText, ordinal, level!);
        if (displayText.Length == 0)
        {
            return Array.Empty<ResolvedVisibleCharacterFormatting>();
        }
        // Children are cloned because an OpenXml element already attached to the numbering level
        // cannot be appended to a second parent.
        var runProperties = new RunProperties();
        if (level!.NumberingSymbolRunProperties is not null)
        {
            foreach (var child in level.NumberingSymbolRunProperties.ChildElements)
            {
                runProperties.Append(child.CloneNode(true));
            }
        }
        var numberingRun = new Run(runProperties, new Text(displayText));
        // Passing true puts the paragraph mark's rPr into the label's sources, after the level's
        // own rPr and any character style it names.
        var formatting = ResolveRunFormattingCore(numberingRun, paragraph, true, cancellationToken);
        var results = new List<ResolvedVisibleCharacterFormatting>();
        // Example: label "1." of length 2 gets starts -2 and -1, ending just before visible index
        // 0.
        var syntheticCursor = -displayText.Length;
        var previousBaseSlot = CharacterSlot.Ascii;
        for (var index = 0; index < displayText.Length;)
        {
            var codePoint = char.ConvertToUtf32(displayText, index);
            var characterLength = char.IsHighSurrogate(displayText[index]) ? 2 : 1;
            var rune = new Rune(codePoint);
            var characterFont = formatting.Font.Ranges.FirstOrDefault(range => index >= range.Start && index < range.Start + range.Length);
            var slot = ResolveCharacterSlotFromRange(
                rune,
                formatting.Font.Hint,
                previousBaseSlot,
                characterFont?.SelectedFontSlot);
            var directFonts = runProperties.RunFonts;
            var rawForSelected = directFonts is null ? string.Empty : ResolveDirectFontForSlot(directFonts, slot).FontName ?? string.Empty;
            results.Add(new ResolvedVisibleCharacterFormatting
            {
                Character = displayText.Substring(index, characterLength),
                CodePoint = codePoint,
                CharacterCategory = CharacterClassifier.Classify(new Rune(codePoint)),
                ScriptCategory = GetScriptCategory(rune),
                SourcePart = paragraphNode?.SourcePart ?? string.Empty,
                NodeId = paragraphNode?.NodeId ?? string.Empty,
                ParagraphIndex = paragraphNode?.ParagraphIndex ?? -1,
                RunIndex = -1,
                OriginalIndex = -1,
                CharacterStart = syntheticCursor + index,
                CharacterLength = characterLength,
                FontName = characterFont?.Value ?? formatting.Font.EffectiveFontName,
                RawFontName = rawForSelected,
                SelectedFontSlot = characterFont?.SelectedFontSlot ?? string.Empty,
                FontSizePoints = formatting.FontSizePoints,
                RawFontSizeHalfPoints = formatting.RawFontSizeHalfPoints,
                Color = formatting.Color.FinalRgb,
                Bold = formatting.Bold,
                Italic = formatting.Italic,
                Underline = formatting.Underline,
                VerticalAlignment = formatting.VerticalAlignment,
                SourceRun = numberingRun,
                FormattingSource = sourceInfo,
                FontSource = sourceInfo,
                FontSlotSource = sourceInfo,
                Locator = paragraphNode is not null ? documentIndex!.CreateLocator(paragraphNode, -1, 0, confidence: LocationConfidence.High) : null,
                IsDirectFormatting = false,
                IsInherited = true,
                IsVisible = true,
                IsStructural = false,
                IsAutomaticNumbering = true,
                HasFontSlotConflict = formatting.Font.HasSlotConflict,
                FontSlotConflict = formatting.Font.SlotConflict,
                IsThemeResolved = formatting.Font.FontSource.IsThemeResolved,
                ResolutionStatus = GetFontResolutionStatus(characterFont?.Source ?? formatting.Font.FontSource, characterFont?.Value ?? formatting.Font.EffectiveFontName)
            });
            // Unlike the visible-text loop, any non-neutral slot updates the context here.
            if (slot != CharacterSlot.Neutral)
            {
                previousBaseSlot = slot;
            }
            index += characterLength;
        }
        return results;
    }

    /// <summary>
    /// Finds the first paragraph layer (direct pPr, then style chain, table style, docDefaults)
    /// whose numPr has a numId that parses as an integer, then follows numId to w:num, its
    /// abstractNumId to w:abstractNum, and the level index to w:lvl. A missing or unparsable ilvl
    /// yields level 0. Returns true only when a w:lvl is found.
    /// </summary>
    private bool TryResolveNumberingLevel(
        Paragraph paragraph,
        out int numberingId,
        out int levelIndex,
        out Level? level,
        out FormattingSourceInfo sourceInfo)
    {
        numberingId = -1;
        levelIndex = 0;
        level = null;
        // Placeholder source, replaced once a layer with a numId is found.
        sourceInfo = FormattingSourceInfo.WordDefault("未设置自动编号");
        foreach (var source in BuildParagraphSources(paragraph))
        {
            var numbering = FindChild(source.Element, "numPr");
            var idElement = FindChild(numbering, "numId");
            if (!int.TryParse(GetAttribute(idElement, "val"), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out numberingId))
            {
                continue;
            }
            var levelElement = FindChild(numbering, "ilvl");
            _ = int.TryParse(GetAttribute(levelElement, "val"), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out levelIndex);
            // The source takes the style id and depth of the layer that held numPr, so numbering
            // defined in a paragraph style reports that style.
            sourceInfo = new FormattingSourceInfo
            {
                SourceType = "自动编号定义",
                Description = $"numbering.xml numId={numberingId}, ilvl={levelIndex}；{source.Info.Description}",
                StyleId = source.Info.StyleId,
                InheritanceDepth = source.Info.InheritanceDepth,
                IsInherited = true,
                Diagnostic = "显示文字由w:lvlText推导，字体和字号由w:lvl/w:rPr及段落有效格式解析。"
            };
            break;
        }
        if (numberingId < 0)
        {
            return false;
        }
        var numberingDefinitions = _mainPart.NumberingDefinitionsPart?.Numbering;
        var resolvedNumberingId = numberingId;
        var resolvedLevelIndex = levelIndex;
        // Each lookup yields null when the referenced definition is absent, and level then ends up
        // null.
        var instance = numberingDefinitions?.Elements<NumberingInstance>().FirstOrDefault(item => item.NumberID?.Value == resolvedNumberingId);
        var abstractId = instance?.AbstractNumId?.Val?.Value;
        var abstractNumbering = numberingDefinitions?.Elements<AbstractNum>().FirstOrDefault(item =>
            item.AbstractNumberId?.Value == abstractId);
        level = abstractNumbering?.Elements<Level>().FirstOrDefault(item => item.LevelIndex?.Value == resolvedLevelIndex);
        return level is not null;
    }

    /// <summary>
    /// Counts body paragraphs in document order whose effective numId and ilvl match, up to and
    /// including the target, then offsets from the level's start value. Example: start 1 and target
    /// as the third match gives 3; start 5 gives 7. Paragraphs are resolved the same way as the
    /// target, so numbering inherited from a style counts too.
    /// </summary>
    private int ResolveNumberingOrdinal(Paragraph target, int numberingId, int levelIndex, Level level)
    {
        var start = level.StartNumberingValue?.Val?.Value ?? 1;
        var ordinal = 0;
        foreach (var candidate in _mainPart.Document?.Body?.Descendants<Paragraph>() ?? Enumerable.Empty<Paragraph>())
        {
            if (TryResolveNumberingIdentity(candidate, out var candidateNumberingId, out var candidateLevelIndex)
                && candidateNumberingId == numberingId
                && candidateLevelIndex == levelIndex)
            {
                ordinal++;
            }
            if (ReferenceEquals(candidate, target))
            {
                break;
            }
        }
        // Max keeps the result at the start value when the target itself was never counted.
        return start + Math.Max(0, ordinal - 1);
    }

    /// <summary>
    /// Same first-layer search as TryResolveNumberingLevel, without following the numbering
    /// definitions.
    /// </summary>
    private bool TryResolveNumberingIdentity(Paragraph paragraph, out int numberingId, out int levelIndex)
    {
        numberingId = -1;
        levelIndex = 0;
        foreach (var source in BuildParagraphSources(paragraph))
        {
            var numbering = FindChild(source.Element, "numPr");
            if (int.TryParse(GetAttribute(FindChild(numbering, "numId"), "val"), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out numberingId))
            {
                _ = int.TryParse(GetAttribute(FindChild(numbering, "ilvl"), "val"), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out levelIndex);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Every placeholder from %1 to %9 gets the same text: this level's own ordinal in this level's
    /// numFmt. A missing numFmt is treated as decimal.
    /// </summary>
    private static string ReplaceNumberingPlaceholders(string levelText, int ordinal, Level level)
    {
        var formatted = FormatNumberingOrdinal(ordinal, level.NumberingFormat?.Val?.Value.ToString() ?? "Decimal");
        var text = levelText;
        for (var number = 1; number <= 9; number++)
        {
            text = text.Replace($"%{number}", formatted, StringComparison.Ordinal);
        }
        return text;
    }

    /// <summary>
    /// Compared in lower case, so both "lowerLetter" and "LowerLetter" match; any other format
    /// value produces invariant decimal digits.
    /// </summary>
    private static string FormatNumberingOrdinal(int value, string format) => format.ToLowerInvariant() switch
    {
        "lowerletter" => ToAlphabetic(value, false),
        "upperletter" => ToAlphabetic(value, true),
        "lowerroman" => ToRoman(value).ToLowerInvariant(),
        "upperroman" => ToRoman(value),
        _ => value.ToString(System.Globalization.CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Bijective base 26: 1 is a, 26 is z, 27 is aa, 28 is ab. Values below 1 are treated as 1.
    /// </summary>
    private static string ToAlphabetic(int value, bool upper)
    {
        var remaining = Math.Max(1, value);
        var builder = new StringBuilder();
        while (remaining > 0)
        {
            remaining--;
            builder.Insert(0, (char)((upper ? 'A' : 'a') + (remaining % 26)));
            remaining /= 26;
        }
        return builder.ToString();
    }

    /// <summary>
    /// Greedy subtractive notation: 1994 becomes M, CM, XC, IV, that is MCMXCIV. Values below 1
    /// give I; there is no upper limit, so 4000 gives MMMM.
    /// </summary>
    private static string ToRoman(int value)
    {
        var symbols = new[]
        {
            (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"),
            (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I")
        };
        var remaining = Math.Max(1, value);
        var builder = new StringBuilder();
        foreach (var (number, text) in symbols)
        {
            while (remaining >= number)
            {
                builder.Append(text);
                remaining -= number;
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Groups the visible runs by font size within FontSizeTolerance and reports the size covering
    /// most characters. Example: 10 characters at 12 pt and 3 at 10.5 pt give dominant 12 pt, named
    /// 小四, a distribution of 10 and 3 characters, the 10.5 pt run as the only exception range, and
    /// IsMixed true.
    /// </summary>
    public EffectiveVisibleTextFontSizeAnalysis AnalyzeVisibleTextFontSize(
        Paragraph paragraph,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paragraph);
        var ranges = new List<FormattingRangeInfo<double?>>();
        var cursor = 0;
        foreach (var run in paragraph.Descendants<Run>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var text = GetVisibleText(run);
            if (text.Length == 0)
            {
                continue;
            }
            var formatting = ResolveRunFormattingCore(run, paragraph, false, cancellationToken);
            ranges.Add(new FormattingRangeInfo<double?>
            {
                Value = formatting.FontSizePoints,
                Start = cursor,
                Length = text.Length,
                Text = text,
                Source = formatting.FontSizeSource
            });
            cursor += text.Length;
        }
        if (ranges.Count == 0)
        {
            // A paragraph with no visible text returns an empty analysis with no dominant size.
            return new EffectiveVisibleTextFontSizeAnalysis();
        }
        // GroupBy keeps first-appearance order and OrderByDescending is stable, so on a tie the
        // size appearing first in the paragraph is dominant.
        var groups = ranges.GroupBy(range => range.Value, NullableDoubleComparer.Instance)
            .OrderByDescending(group => group.Sum(range => range.Length))
            .ToList();
        var dominant = groups[0].Key;
        // The dominant size's source is that of its longest range.
        var source = groups[0].OrderByDescending(range => range.Length).Select(range => range.Source).First();
        var distribution = groups.Select(group => new EffectiveFontSizeDistributionEntry
        {
            FontSizePoints = group.Key,
            FontSizeName = FormatFontSize(group.Key),
            VisibleCharacterCount = group.Sum(range => range.Length),
            FormattingSource = group.OrderByDescending(range => range.Length).Select(range => range.Source).First()
        }).ToList();
        // Compared with the tolerance-aware comparer, so 10.52 pt is not an exception next to a
        // dominant 10.5 pt.
        var exceptionRanges = ranges.Where(range => !NullableDoubleComparer.Instance.Equals(range.Value, dominant)).ToList();
        foreach (var range in exceptionRanges)
        {
            range.IsMinority = true;
        }
        return new EffectiveVisibleTextFontSizeAnalysis
        {
            DominantFontSizePoints = dominant,
            DominantFontSizeName = FormatFontSize(dominant),
            VisibleCharacterCount = cursor,
            FontSizeDistribution = distribution,
            IsMixed = distribution.Count > 1,
            ExceptionRanges = exceptionRanges,
            Ranges = ranges,
            FormattingSource = source
        };
    }

    public static bool HasVisibleText(Run run) => !string.IsNullOrEmpty(GetVisibleText(run));

    public static string GetVisibleText(Run run)
    {
        ArgumentNullException.ThrowIfNull(run);
        var builder = new StringBuilder();
        foreach (var text in run.Descendants<Text>())
        {
            var value = text.Text ?? string.Empty;
            for (var index = 0; index < value.Length; index++)
            {
                var character = value[index];
                if (IsVisibleTextCharacter(character))
                {
                    builder.Append(character);
                }
            }
        }
        return builder.ToString().Any(character => !char.IsWhiteSpace(character)) ? builder.ToString() : string.Empty;
    }
    /// <summary>
    /// Keeps every character except Unicode control and format characters and the four zero-width
    /// code points listed.
    /// </summary>
    private static bool IsVisibleTextCharacter(char character)
    {
        var category = char.GetUnicodeCategory(character);
        return category != System.Globalization.UnicodeCategory.Control
            && category != System.Globalization.UnicodeCategory.Format
            && character is not '\u200B' and not '\u200C' and not '\u200D' and not '\uFEFF';
    }

    /// <summary>
    /// Null is read as empty and gives false.
    /// </summary>
    public static bool ContainsEastAsiaText(string text)
        => (text ?? string.Empty).EnumerateRunes().Any(rune => GetScriptCategory(rune) == ScriptCategory.EastAsia);

    public static bool ContainsComplexScriptText(string text)
        => (text ?? string.Empty).EnumerateRunes().Any(rune => GetScriptCategory(rune) == ScriptCategory.ComplexScript);

    /// <summary>
    /// A lone surrogate half is Neutral; supplementary characters need the Rune overload.
    /// </summary>
    public static ScriptCategory GetScriptCategory(char character)
        => char.IsSurrogate(character) ? ScriptCategory.Neutral : GetScriptCategory(new Rune(character));

    /// <summary>
    /// Tests in order: complex-script ranges (Hebrew, Arabic and related blocks with their
    /// presentation forms), East Asian ranges (CJK, Hangul, CJK punctuation, full-width forms),
    /// symbol ranges or symbol categories, combining marks, ASCII punctuation, ASCII, then
    /// everything above ASCII. The order settles overlaps: U+3002 is EastAsia, '$' is Symbol
    /// because its currency category is tested first, ',' is Neutral, and ASCII space and digits
    /// are Latin.
    /// </summary>
    public static ScriptCategory GetScriptCategory(Rune rune)
    {
        var value = rune.Value;
        if (value is >= 0x0590 and <= 0x08FF or >= 0xFB1D and <= 0xFDFF or >= 0xFE70 and <= 0xFEFF)
        {
            return ScriptCategory.ComplexScript;
        }
        if (value is >= 0x2E80 and <= 0x9FFF or >= 0x20000 and <= 0x3134F or >= 0xAC00 and <= 0xD7AF
            or >= 0xF900 and <= 0xFAFF or >= 0xFE10 and <= 0xFE6F or >= 0xFF00 and <= 0xFFEF)
        {
            return ScriptCategory.EastAsia;
        }
        if (value is >= 0x2190 and <= 0x2BFF or >= 0x2460 and <= 0x24FF or >= 0x2160 and <= 0x2188
            || System.Text.Rune.GetUnicodeCategory(rune) is UnicodeCategory.MathSymbol or UnicodeCategory.ModifierSymbol or UnicodeCategory.OtherSymbol or UnicodeCategory.CurrencySymbol)
        {
            return ScriptCategory.Symbol;
        }
        var category = System.Text.Rune.GetUnicodeCategory(rune);
        if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark)
        {
            return ScriptCategory.CombiningMark;
        }
        // Only ASCII punctuation not caught above reaches here, such as ',' '.' '(' and '!'.
        if (value <= 0x7F && (char.IsPunctuation((char)value) || char.IsSymbol((char)value)))
        {
            return ScriptCategory.Neutral;
        }
        if (value <= 0x7F)
        {
            return ScriptCategory.Latin;
        }
        // Non-ASCII letters, digits and punctuation are HighAnsi, for example 'é' or the em dash;
        // non-ASCII space separators such as U+00A0 are Neutral; anything else is Symbol.
        return category is UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or UnicodeCategory.TitlecaseLetter
            or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter or UnicodeCategory.DecimalDigitNumber
            or UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber or UnicodeCategory.ConnectorPunctuation
            or UnicodeCategory.DashPunctuation or UnicodeCategory.OpenPunctuation or UnicodeCategory.ClosePunctuation
            or UnicodeCategory.InitialQuotePunctuation or UnicodeCategory.FinalQuotePunctuation or UnicodeCategory.OtherPunctuation
            ? ScriptCategory.HighAnsi
            : category is UnicodeCategory.SpaceSeparator or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Control or UnicodeCategory.Format
                ? ScriptCategory.Neutral
                : ScriptCategory.Symbol;
    }

    public static string NormalizeFontName(string? value) => FontFamilyNameNormalizer.Normalize(value);

    public static bool FontNamesEqual(string? left, string? right)
        => FontFamilyNameNormalizer.AreEquivalent(left, right);

    /// <summary>
    /// Accepts a named size or a number with an optional "磅" suffix: "小四" gives 12, " 10.5磅 " gives
    /// 10.5, and "12pt" fails. Numbers are parsed with invariant culture, so '.' is the decimal
    /// point.
    /// </summary>
    public static bool TryGetFontSizePoints(string? value, out double points)
    {
        points = 0;
        var text = value?.Trim() ?? string.Empty;
        if (FontSizeNames.TryGetValue(text, out points))
        {
            return true;
        }
        text = text.Replace("磅", string.Empty, StringComparison.Ordinal).Trim();
        return double.TryParse(text, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out points);
    }

    /// <summary>
    /// Null gives the unset label; a size within FontSizeTolerance of a named size gets that name,
    /// otherwise the number with up to two decimals and the "磅" suffix, e.g. 10.5 gives 五号 and 11
    /// gives 11磅.
    /// </summary>
    public static string FormatFontSize(double? points)
    {
        if (points is null)
        {
            return "未明确设置";
        }
        var named = FontSizeNames.FirstOrDefault(item => Math.Abs(item.Value - points.Value) <= FontSizeTolerance);
        return string.IsNullOrWhiteSpace(named.Key) ? $"{points.Value:0.##}磅" : named.Key;
    }
    /// <summary>
    /// Resolves the four slot fonts once, then walks the text rune by rune: each rune gets a slot,
    /// the first layer with a font for that slot, and a new range whenever the font name or slot
    /// name changes. Example: "AB中文" with ascii font X and eastAsia font Y gives ranges "AB" at 0
    /// and "中文" at 2; the primary font is the one covering more characters, the first one on a tie.
    /// </summary>
    private EffectiveFontInfo ResolveFont(IReadOnlyList<PropertySource> sources, string text)
    {
        var ascii = ResolveFontSlot(sources, CharacterSlot.Ascii);
        var hAnsi = ResolveFontSlot(sources, CharacterSlot.HighAnsi);
        var eastAsia = ResolveFontSlot(sources, CharacterSlot.EastAsia);
        var complexScript = ResolveFontSlot(sources, CharacterSlot.ComplexScript);
        var ranges = new List<FormattingRangeInfo<string>>();
        var currentFont = string.Empty;
        var currentSlot = string.Empty;
        var currentSource = FormattingSourceInfo.WordDefault("未明确设置");
        var rangeStart = 0;
        var buffer = new StringBuilder();
        var previousBaseSlot = CharacterSlot.Ascii;
        for (var index = 0; index < text.Length;)
        {
            var rune = Rune.GetRuneAt(text, index);
            var width = rune.Utf16SequenceLength;
            // Script characters take their own slot; neutral ones take one from the hint or from
            // the previous base character.
            var slot = ResolveCharacterSlot(sources, rune, previousBaseSlot);
            var font = ResolveCharacterFont(sources, slot);
            var normalized = NormalizeFontName(font.FontName);
            if (buffer.Length > 0
                && (!string.Equals(normalized, currentFont, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(font.SlotName, currentSlot, StringComparison.OrdinalIgnoreCase)))
            {
                ranges.Add(CreateFontRange(currentFont, rangeStart, buffer.ToString(), currentSource, currentSlot));
                buffer.Clear();
                rangeStart = index;
            }
            currentFont = normalized;
            currentSlot = font.SlotName;
            currentSource = font.Source;
            buffer.Append(rune.ToString());
            if (slot != CharacterSlot.Neutral)
            {
                previousBaseSlot = slot;
            }
            index += width;
        }
        if (buffer.Length > 0)
        {
            ranges.Add(CreateFontRange(currentFont, rangeStart, buffer.ToString(), currentSource, currentSlot));
        }
        // With empty text there are no ranges and the normalized eastAsia font becomes the
        // effective font.
        string primary = ranges.Count == 0
            ? NormalizeFontName(eastAsia.FontName)
            : ranges
            .GroupBy(range => range.Value ?? "未明确设置", StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Sum(range => range.Length))
            .Select(group => group.Key)
            .First();
        var selectedRange = ranges.FirstOrDefault(range => string.Equals(range.Value, primary, StringComparison.OrdinalIgnoreCase));
        // The slot whose font equals the primary name, eastAsia first; it supplies the theme
        // flags, and the source when no range carries the primary name.
        var selectedSlot = new[] { eastAsia, ascii, hAnsi, complexScript }
            .FirstOrDefault(item => FontNamesEqual(item.FontName, primary));
        return new EffectiveFontInfo
        {
            EffectiveFontName = primary,
            EastAsiaFontName = NormalizeNullableFont(eastAsia.FontName),
            LatinFontName = NormalizeNullableFont(ascii.FontName ?? hAnsi.FontName),
            ComplexScriptFontName = NormalizeNullableFont(complexScript.FontName),
            AsciiFont = CreateFontSlotInfo(CharacterSlot.Ascii, ascii),
            HighAnsiFont = CreateFontSlotInfo(CharacterSlot.HighAnsi, hAnsi),
            EastAsiaFont = CreateFontSlotInfo(CharacterSlot.EastAsia, eastAsia),
            ComplexScriptFont = CreateFontSlotInfo(CharacterSlot.ComplexScript, complexScript),
            Hint = ResolveFontHint(sources),
            FontSource = selectedRange?.Source ?? selectedSlot.Source,
            IsThemeFont = selectedSlot.IsTheme,
            ThemeReference = selectedSlot.ThemeReference,
            ResolutionStatus = GetFontResolutionStatus(selectedRange?.Source ?? selectedSlot.Source, primary),
            IsMixed = ranges.Select(range => range.Value).Distinct(StringComparer.OrdinalIgnoreCase).Skip(1).Any(),
            HasSlotConflict = ranges.Any(range => !string.IsNullOrWhiteSpace(range.Source.Diagnostic)),
            SlotConflict = string.Join("；", ranges.Select(range => range.Source.Diagnostic).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal)),
            Ranges = ranges
        };
    }

    /// <summary>
    /// Script characters take their own slot. Neutral ones take eastAsia or cs when the first hint
    /// found says so, otherwise the slot of the previous base character, Ascii at the start.
    /// Example: in "中文," with no hint, the ASCII comma takes the eastAsia slot.
    /// </summary>
    private CharacterSlot ResolveCharacterSlot(
        IReadOnlyList<PropertySource> sources,
        Rune rune,
        CharacterSlot previousBaseSlot)
    {
        var slot = ClassifyCharacter(rune);
        if (slot != CharacterSlot.Neutral)
        {
            return slot;
        }
        var hint = ResolveFontHint(sources);
        if (string.Equals(hint, "eastAsia", StringComparison.OrdinalIgnoreCase))
        {
            return CharacterSlot.EastAsia;
        }
        if (string.Equals(hint, "cs", StringComparison.OrdinalIgnoreCase))
        {
            return CharacterSlot.ComplexScript;
        }
        return previousBaseSlot is CharacterSlot.HighAnsi or CharacterSlot.EastAsia or CharacterSlot.ComplexScript
            ? previousBaseSlot
            : CharacterSlot.Ascii;
    }

    /// <summary>
    /// Recovers a character's slot from the slot name recorded on its font range. Neutral, symbol
    /// and mark characters follow the same hint and context rule as ResolveCharacterSlot. For
    /// others, theme names of the form theme:&lt;slot&gt;:&lt;reference&gt; match through their
    /// slot part, the first hit in the order eastAsia, hAnsi, ascii, cs wins, and with no slot name
    /// the character is classified directly.
    /// </summary>
    private static CharacterSlot ResolveCharacterSlotFromRange(
        Rune rune,
        string? hint,
        CharacterSlot previousBaseSlot,
        string? selectedFontSlot)
    {
        var category = GetScriptCategory(rune);
        if (category is ScriptCategory.Neutral or ScriptCategory.Symbol or ScriptCategory.CombiningMark)
        {
            if (string.Equals(hint, "eastAsia", StringComparison.OrdinalIgnoreCase))
            {
                return CharacterSlot.EastAsia;
            }
            if (string.Equals(hint, "cs", StringComparison.OrdinalIgnoreCase))
            {
                return CharacterSlot.ComplexScript;
            }
            return previousBaseSlot is CharacterSlot.HighAnsi or CharacterSlot.EastAsia or CharacterSlot.ComplexScript
                ? previousBaseSlot
                : CharacterSlot.Ascii;
        }
        var slot = selectedFontSlot ?? string.Empty;
        return slot.Contains("eastAsia", StringComparison.OrdinalIgnoreCase)
            ? CharacterSlot.EastAsia
            : slot.Contains("hAnsi", StringComparison.OrdinalIgnoreCase)
                ? CharacterSlot.HighAnsi
                : slot.Contains("ascii", StringComparison.OrdinalIgnoreCase)
                    ? CharacterSlot.Ascii
                    : slot.Contains("cs", StringComparison.OrdinalIgnoreCase)
                        ? CharacterSlot.ComplexScript
                        : ClassifyCharacter(rune);
    }

    /// <summary>
    /// True when the character's slot was picked from context rather than from its own script.
    /// </summary>
    private static bool IsContextualSlotSelection(Rune rune, CharacterSlot slot)
    {
        var category = GetScriptCategory(rune);
        return category is ScriptCategory.Neutral or ScriptCategory.Symbol or ScriptCategory.CombiningMark
            && slot != CharacterSlot.Neutral;
    }

    private static bool IsBaseScript(Rune rune)
    {
        var category = GetScriptCategory(rune);
        return category is ScriptCategory.Latin or ScriptCategory.HighAnsi or ScriptCategory.EastAsia or ScriptCategory.ComplexScript;
    }

    /// <summary>
    /// Neutral, symbol and mark characters in an East Asian context are reported as EastAsia, e.g.
    /// '(' after a CJK ideograph; in any other context the category is kept, so a comma after
    /// Arabic stays Neutral.
    /// </summary>
    private static ScriptCategory GetVisibleScriptCategory(Rune rune, CharacterSlot slot)
    {
        var category = GetScriptCategory(rune);
        return category is ScriptCategory.Neutral or ScriptCategory.Symbol or ScriptCategory.CombiningMark && slot == CharacterSlot.EastAsia
            ? ScriptCategory.EastAsia
            : category;
    }

    /// <summary>
    /// Neutral and Latin have no slot of their own and get a Missing entry named default.
    /// </summary>
    private static EffectiveFontSlotInfo GetFontSlotInfo(EffectiveFontInfo font, CharacterSlot slot)
    {
        return slot switch
        {
            CharacterSlot.Ascii => font.AsciiFont,
            CharacterSlot.HighAnsi => font.HighAnsiFont,
            CharacterSlot.EastAsia => font.EastAsiaFont,
            CharacterSlot.ComplexScript => font.ComplexScriptFont,
            _ => EffectiveFontSlotInfo.Missing("default")
        };
    }

    /// <summary>
    /// Theme-resolved slots read as theme:&lt;slot&gt;:&lt;reference&gt;; others as the bare slot
    /// name.
    /// </summary>
    private static string FormatSelectedFontSlot(EffectiveFontSlotInfo slot)
        => slot.IsThemeResolved ? "theme:" + slot.SlotName + ":" + slot.ThemeReference : slot.SlotName;

    /// <summary>
    /// The first layer whose rFonts has a hint attribute wins, so a direct hint of default hides an
    /// eastAsia hint in a style. Any value other than eastAsia or cs, and the case where no layer
    /// sets one, yields "default".
    /// </summary>
    private static string ResolveFontHint(IEnumerable<PropertySource> sources)
    {
        foreach (var source in sources)
        {
            var hint = source.Element.GetFirstChild<RunFonts>()?.Hint?.Value;
            if (hint.HasValue)
            {
                return FormatFontHint(hint.Value);
            }
        }
        return "default";
    }

    /// <summary>
    /// RawValue is the theme reference for a theme font and the literal name otherwise;
    /// IsAliasNormalized is set when normalization changed the trimmed name.
    /// </summary>
    private static EffectiveFontSlotInfo CreateFontSlotInfo(CharacterSlot slot, FontSlotValue value)
    {
        var normalized = NormalizeNullableFont(value.FontName) ?? string.Empty;
        return new EffectiveFontSlotInfo
        {
            SlotName = slot switch
            {
                CharacterSlot.Ascii => "ascii",
                CharacterSlot.HighAnsi => "hAnsi",
                CharacterSlot.EastAsia => "eastAsia",
                CharacterSlot.ComplexScript => "cs",
                _ => "default"
            },
            RawValue = value.IsTheme ? value.ThemeReference ?? string.Empty : value.FontName ?? string.Empty,
            ThemeReference = value.ThemeReference ?? string.Empty,
            FontName = normalized,
            NormalizedFontName = normalized,
            Source = value.Source,
            Status = GetFontResolutionStatus(value.Source, value.FontName),
            IsThemeResolved = value.IsTheme,
            IsAliasNormalized = !string.IsNullOrWhiteSpace(value.FontName)
                && !string.Equals(value.FontName.Trim(), normalized, StringComparison.Ordinal)
        };
    }

    /// <summary>
    /// Checked in order: no name gives Missing, a diagnostic gives Conflict, theme resolution gives
    /// ThemeResolved (also for a fallback to the theme default), a named fallback gives Missing,
    /// and the rest is Inherited or Resolved.
    /// </summary>
    private static FontResolutionStatus GetFontResolutionStatus(FormattingSourceInfo source, string? fontName)
    {
        if (string.IsNullOrWhiteSpace(fontName))
        {
            return FontResolutionStatus.Missing;
        }
        if (!string.IsNullOrWhiteSpace(source.Diagnostic))
        {
            return FontResolutionStatus.Conflict;
        }
        if (source.IsThemeResolved)
        {
            return FontResolutionStatus.ThemeResolved;
        }
        if (source.IsFallback)
        {
            return FontResolutionStatus.Missing;
        }
        return source.IsInherited ? FontResolutionStatus.Inherited : FontResolutionStatus.Resolved;
    }

    /// <summary>
    /// Returns the first layer with a font for the slot. When none has one, ResolveFontSlot repeats
    /// the scan, finds nothing and returns the theme default font for the slot.
    /// </summary>
    private FontSlotValue ResolveCharacterFont(IReadOnlyList<PropertySource> sources, CharacterSlot slot)
    {
        foreach (var source in sources)
        {
            var value = ResolveFontFromSource(source, slot);
            if (!string.IsNullOrWhiteSpace(value.FontName))
            {
                return value;
            }
        }
        return ResolveFontSlot(sources, slot);
    }

    /// <summary>
    /// Reads only the literal attribute for the slot, for example w:eastAsia for EastAsia, ignoring
    /// theme attributes and other slots. A Neutral slot uses the eastAsia or cs attribute when the
    /// same rFonts carries the matching hint; Latin and other cases yield no font. Blank names
    /// become null.
    /// </summary>
    private static (string? FontName, string ConflictDiagnostic, string SlotName) ResolveDirectFontForSlot(RunFonts fonts, CharacterSlot slot)
    {
        var highAnsi = NormalizeDirectFont(fonts.HighAnsi?.Value);
        var ascii = NormalizeDirectFont(fonts.Ascii?.Value);
        var eastAsia = NormalizeDirectFont(fonts.EastAsia?.Value);
        var complexScript = NormalizeDirectFont(fonts.ComplexScript?.Value);
        var hint = fonts.Hint?.Value;
        IEnumerable<(string? Value, string Label)> candidates = slot switch
        {
            CharacterSlot.Ascii => new[] { (ascii, "ascii") },
            CharacterSlot.HighAnsi => new[] { (highAnsi, "hAnsi") },
            CharacterSlot.EastAsia => new[] { (eastAsia, "eastAsia") },
            CharacterSlot.ComplexScript => new[] { (complexScript, "cs") },
            CharacterSlot.Neutral when hint == FontTypeHintValues.EastAsia => new[] { (eastAsia, "eastAsia") },
            CharacterSlot.Neutral when hint == FontTypeHintValues.ComplexScript => new[] { (complexScript, "cs") },
            _ => Array.Empty<(string? Value, string Label)>()
        };
        var selected = candidates.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value.Value));
        return (selected.Value, string.Empty, selected.Label ?? string.Empty);
    }

    private static string? NormalizeDirectFont(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string FormatFontHint(FontTypeHintValues hint)
    {
        return hint == FontTypeHintValues.EastAsia
            ? "eastAsia"
            : hint == FontTypeHintValues.ComplexScript
                ? "cs"
                : "default";
    }

    private static string ThemeSlotName(CharacterSlot slot, string? themeReference)
    {
        var name = slot switch
        {
            CharacterSlot.Ascii => "ascii",
            CharacterSlot.HighAnsi => "hAnsi",
            CharacterSlot.EastAsia => "eastAsia",
            CharacterSlot.ComplexScript => "cs",
            _ => "default"
        };
        return "theme:" + name + ":" + (themeReference ?? "default");
    }

    /// <summary>
    /// Uses the slot the theme resolver reports when it gives one, otherwise the requested slot,
    /// and "default" when there is no theme reference.
    /// </summary>
    private static string ThemeSlotName(CharacterSlot slot, WordThemeFontResolver.ThemeFontResult result)
    {
        var name = string.IsNullOrWhiteSpace(result.SelectedSlot)
            ? slot switch
            {
                CharacterSlot.Ascii => "ascii",
                CharacterSlot.HighAnsi => "hAnsi",
                CharacterSlot.EastAsia => "eastAsia",
                CharacterSlot.ComplexScript => "cs",
                _ => "default"
            }
            : result.SelectedSlot;
        return "theme:" + name + ":" + (result.ThemeReference ?? "default");
    }

    /// <summary>
    /// Within one layer the literal slot attribute beats the theme attribute. Returns the default
    /// value, with a null name, when the layer has no rFonts or neither form resolves, so callers
    /// move on to the next layer; Neutral and Latin slots skip theme resolution.
    /// </summary>
    private FontSlotValue ResolveFontFromSource(PropertySource source, CharacterSlot slot)
    {
        var fonts = source.Element.GetFirstChild<RunFonts>();
        if (fonts is null)
        {
            return default;
        }
        var direct = ResolveDirectFontForSlot(fonts, slot);
        if (!string.IsNullOrWhiteSpace(direct.FontName))
        {
            return new FontSlotValue(
                direct.FontName,
                string.IsNullOrWhiteSpace(direct.ConflictDiagnostic)
                    ? source.Info
                    : source.Info.WithDiagnostic(direct.ConflictDiagnostic),
                false,
                null,
                direct.SlotName);
        }

        var themeResult = slot switch
        {
            CharacterSlot.Ascii => _theme.ResolveAscii(fonts),
            CharacterSlot.HighAnsi => _theme.ResolveHighAnsi(fonts),
            CharacterSlot.EastAsia => _theme.ResolveEastAsia(fonts),
            CharacterSlot.ComplexScript => _theme.ResolveComplexScript(fonts),
            _ => default
        };
        if (!string.IsNullOrWhiteSpace(themeResult.FontName))
        {
            return new FontSlotValue(
                themeResult.FontName,
                source.Info.WithThemeResolution(themeResult.ThemeReference),
                themeResult.IsTheme,
                themeResult.ThemeReference,
                ThemeSlotName(slot, themeResult));
        }
        return default;
    }

    /// <summary>
    /// Returns the first layer that yields a font for the slot; when none does, it falls back to
    /// the theme's default font for that slot, labelled as a Word default and flagged as
    /// theme-resolved when the theme supplied it. If the theme gives nothing, FontName stays null
    /// and the description says unset.
    /// </summary>
    private FontSlotValue ResolveFontSlot(IReadOnlyList<PropertySource> sources, CharacterSlot slot)
    {
        foreach (var source in sources)
        {
            var value = ResolveFontFromSource(source, slot);
            if (string.IsNullOrWhiteSpace(value.FontName))
            {
                continue;
            }
            return value;
        }
        var theme = slot switch
        {
            CharacterSlot.Ascii => _theme.ResolveDefaultAscii(),
            CharacterSlot.HighAnsi => _theme.ResolveDefaultHighAnsi(),
            CharacterSlot.EastAsia => _theme.ResolveDefaultEastAsia(),
            CharacterSlot.ComplexScript => _theme.ResolveDefaultComplexScript(),
            _ => default
        };
        var fallbackSource = FormattingSourceInfo.WordDefault(theme.FontName is null ? "未明确设置" : "主题默认字体");
        if (theme.IsTheme)
        {
            fallbackSource = fallbackSource.WithThemeResolution(theme.ThemeReference);
        }
        return new FontSlotValue(theme.FontName, fallbackSource, theme.IsTheme, theme.ThemeReference, ThemeSlotName(slot, theme));
    }

    /// <summary>
    /// Reads w:szCs only when the text has complex-script characters and every UTF-16 unit
    /// classifies as complex script; one space, Latin letter or digit among them makes it read
    /// w:sz. The first positive value wins: w:sz 21 gives 10.5 pt. With no layer setting a size,
    /// the Word default of 11 pt (22 half-points) is returned.
    /// </summary>
    private (double? PointSize, double? RawHalfPoints, FormattingSourceInfo Source) ResolveFontSize(
        IReadOnlyList<PropertySource> sources,
        string text)
    {
        var useComplex = ContainsComplexScriptText(text)
            && !text.Any(character => ClassifyCharacter(character) != CharacterSlot.ComplexScript);
        foreach (var source in sources)
        {
            var element = FindChild(source.Element, useComplex ? "szCs" : "sz");
            // In complex mode a layer lacking szCs still supplies its own sz before the search
            // moves down.
            element ??= useComplex ? FindChild(source.Element, "sz") : null;
            if (double.TryParse(GetAttribute(element, "val"), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var rawHalfPoints) && rawHalfPoints > 0)
            {
                return (rawHalfPoints / 2d, rawHalfPoints, source.Info);
            }
        }
        return (11d, 22d, FormattingSourceInfo.WordDefault("Word默认字号11磅"));
    }

    /// <summary>
    /// The first layer with a w:color element decides, even when it says auto. A resolvable
    /// themeColor beats val; otherwise a six-digit hex val is used; anything else, including auto
    /// or a missing val, gives the automatic color. Example: val "#ff0000" becomes FF0000, shown as
    /// 红色.
    /// </summary>
    private EffectiveColorInfo ResolveColor(IReadOnlyList<PropertySource> sources)
    {
        foreach (var source in sources)
        {
            var element = FindChild(source.Element, "color");
            if (element is null)
            {
                continue;
            }
            // A w:color without val counts as auto.
            var raw = GetAttribute(element, "val") ?? "auto";
            var themeColor = GetAttribute(element, "themeColor");
            var tint = GetAttribute(element, "themeTint") ?? string.Empty;
            var shade = GetAttribute(element, "themeShade") ?? string.Empty;
            var automatic = string.Equals(raw, "auto", StringComparison.OrdinalIgnoreCase);
            var isTheme = !string.IsNullOrWhiteSpace(themeColor);
            string rgb;
            if (isTheme && _theme.TryResolveColor(themeColor, tint, shade, out var resolved))
            {
                rgb = resolved;
            }
            else if (TryNormalizeRgb(raw, out var normalized))
            {
                rgb = normalized;
            }
            else
            {
                rgb = _automaticTextColor;
                // Any unusable value, not only "auto", is treated as automatic.
                automatic = true;
            }
            return new EffectiveColorInfo
            {
                RawValue = raw,
                FinalRgb = rgb,
                DisplayName = FormatColorName(rgb, automatic),
                IsAutomatic = automatic,
                IsThemeColor = isTheme,
                ThemeReference = themeColor ?? string.Empty,
                ThemeTint = tint,
                ThemeShade = shade,
                IsStrictBlack = EffectiveColorComparer.IsStrictBlack(rgb),
                IsNearBlack = EffectiveColorComparer.IsNearBlack(rgb),
                Source = source.Info
            };
        }
        // No layer sets a color: the automatic color with a Word default source.
        return new EffectiveColorInfo
        {
            RawValue = "auto",
            FinalRgb = _automaticTextColor,
            DisplayName = FormatColorName(_automaticTextColor, true),
            IsAutomatic = true,
            IsStrictBlack = EffectiveColorComparer.IsStrictBlack(_automaticTextColor),
            IsNearBlack = EffectiveColorComparer.IsNearBlack(_automaticTextColor),
            Source = FormattingSourceInfo.WordDefault("自动颜色")
        };
    }

    /// <summary>
    /// The first layer with a numeric line attribute decides, and its lineRule is read from the
    /// same element. exact and atLeast values are twentieths of a point; auto, missing or other
    /// rules are 240ths of a line. Example: 360 auto gives 1.5 and "1.5倍行距"; 400 exact gives 20 pt.
    /// </summary>
    private EffectiveLineSpacingInfo ResolveLineSpacing(IReadOnlyList<PropertySource> sources)
    {
        foreach (var source in sources)
        {
            var spacing = FindChild(source.Element, "spacing");
            if (!double.TryParse(GetAttribute(spacing, "line"), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var raw))
            {
                continue;
            }
            var rule = GetAttribute(spacing, "lineRule") ?? "auto";
            if (rule.Equals("exact", StringComparison.OrdinalIgnoreCase))
            {
                var points = raw / 20d;
                return new EffectiveLineSpacingInfo
                {
                    Rule = "Exactly",
                    RawValue = raw,
                    Points = points,
                    DisplayText = $"固定值{points:0.##}磅",
                    Source = source.Info
                };
            }
            if (rule.Equals("atLeast", StringComparison.OrdinalIgnoreCase))
            {
                var points = raw / 20d;
                return new EffectiveLineSpacingInfo
                {
                    Rule = "AtLeast",
                    RawValue = raw,
                    Points = points,
                    DisplayText = $"最小值{points:0.##}磅",
                    Source = source.Info
                };
            }
            var multiple = raw / 240d;
            return new EffectiveLineSpacingInfo
            {
                Rule = "Auto",
                RawValue = raw,
                Multiple = multiple,
                DisplayText = FormatMultiple(multiple),
                Source = source.Info
            };
        }
        // No layer sets line spacing: the default instance is returned with nothing filled in.
        return new EffectiveLineSpacingInfo();
    }

    /// <summary>
    /// The first layer with a non-blank jc value decides. "both" is justified, "distribute" and
    /// "thaiDistribute" distributed, "right" and "end" right, "center" centred; every other value,
    /// including "left", "start" and unknown ones, becomes left.
    /// </summary>
    private (string Alignment, FormattingSourceInfo Source) ResolveAlignment(IReadOnlyList<PropertySource> sources)
    {
        foreach (var source in sources)
        {
            var value = GetAttribute(FindChild(source.Element, "jc"), "val");
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }
            var alignment = value.Trim().ToLowerInvariant() switch
            {
                "center" => "居中对齐",
                "right" or "end" => "右对齐",
                "both" => "两端对齐",
                "distribute" or "thaidistribute" => "分散对齐",
                _ => "左对齐"
            };
            return (alignment, source.Info);
        }
        return ("左对齐", FormattingSourceInfo.WordDefault("左对齐"));
    }
    /// <summary>
    /// Orders run layers from most to least specific: the run's rPr, its character style chain, the
    /// paragraph mark rPr when requested, the paragraph style chain (or the default paragraph
    /// style), the nearest table's style chain, the default character style chain, and docDefaults
    /// rPr. Resolvers take the first layer holding a property, so this order is the precedence.
    /// </summary>
    private List<PropertySource> BuildRunSources(
        Run run,
        Paragraph? paragraph,
        bool includeParagraphMarkProperties = true)
    {
        var sources = new List<PropertySource>();
        if (run.RunProperties is not null)
        {
            sources.Add(new(run.RunProperties, DirectSource("Run直接格式")));
        }
        // A missing or blank rStyle adds nothing.
        AddRunStyleSources(sources, run.RunProperties?.RunStyle?.Val?.Value, "字符样式");
        // The paragraph mark rPr is the first rPr child of pPr. Callers that resolve visible text
        // pass false so that mark formatting does not leak into runs; the boldRanges source
        // lookup and the numbering label pass true.
        var paragraphRunProperties = includeParagraphMarkProperties
            ? paragraph?.ParagraphProperties?
                .ChildElements
                .FirstOrDefault(child => child.LocalName == "rPr")
            : null;
        if (paragraphRunProperties is not null)
        {
            sources.Add(new(
                paragraphRunProperties,
                DirectSource("Paragraph直接字符格式")));
        }
        // GetParagraphStyleId falls back to the default paragraph style, so runs outside a
        // paragraph or in paragraphs without pStyle still inherit it.
        AddRunStyleSources(sources, GetParagraphStyleId(paragraph), "段落样式");
        AddTableRunSources(sources, paragraph);
        if (!string.IsNullOrWhiteSpace(_defaultCharacterStyleId))
        {
            // Added for every run, even one with its own rStyle; if the run names this same style,
            // deduplication keeps its earlier place.
            AddRunStyleSources(sources, _defaultCharacterStyleId, "默认字符样式");
        }
        var defaults = _styles?.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle;
        if (defaults is not null)
        {
            // docDefaults come last and are marked inherited, not fallback.
            sources.Add(new(defaults, new() { SourceType = "文档默认", Description = "docDefaults字符格式", IsInherited = true }));
        }
        return DeduplicateSources(sources);
    }

    /// <summary>
    /// Orders paragraph layers from most to least specific: direct pPr, the paragraph style chain
    /// (or default paragraph style), the nearest table's style chain, then docDefaults pPr.
    /// </summary>
    private List<PropertySource> BuildParagraphSources(Paragraph paragraph)
    {
        var sources = new List<PropertySource>();
        if (paragraph.ParagraphProperties is not null)
        {
            sources.Add(new(paragraph.ParagraphProperties, DirectSource("Paragraph直接格式")));
        }
        AddParagraphStyleSources(sources, GetParagraphStyleId(paragraph), "段落样式");
        AddTableParagraphSources(sources, paragraph);
        var defaults = _styles?.DocDefaults?.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle;
        if (defaults is not null)
        {
            sources.Add(new(defaults, new() { SourceType = "文档默认", Description = "docDefaults段落格式", IsInherited = true }));
        }
        return DeduplicateSources(sources);
    }

    /// <summary>
    /// Walks the chain from the named style up to its root and adds each style's rPr with its
    /// depth. Styles without rPr add nothing but still count toward depth, so for C based on B
    /// based on A where B has no rPr, C gets depth 0 and A depth 2.
    /// </summary>
    private void AddRunStyleSources(ICollection<PropertySource> sources, string? styleId, string sourceType)
    {
        var depth = 0;
        foreach (var style in GetStyleChain(styleId))
        {
            if (style.StyleRunProperties is not null)
            {
                sources.Add(new(style.StyleRunProperties, StyleSource(style, sourceType, depth)));
            }
            depth++;
        }
    }

    /// <summary>
    /// Same walk as AddRunStyleSources, collecting each style's pPr instead.
    /// </summary>
    private void AddParagraphStyleSources(ICollection<PropertySource> sources, string? styleId, string sourceType)
    {
        var depth = 0;
        foreach (var style in GetStyleChain(styleId))
        {
            if (style.StyleParagraphProperties is not null)
            {
                sources.Add(new(style.StyleParagraphProperties, StyleSource(style, sourceType, depth)));
            }
            depth++;
        }
    }

    /// <summary>
    /// Only the nearest enclosing table supplies a style, as Ancestors yields the innermost table
    /// first.
    /// </summary>
    private void AddTableRunSources(ICollection<PropertySource> sources, Paragraph? paragraph)
    {
        var tableStyle = paragraph?.Ancestors<Table>().FirstOrDefault()?.TableProperties?.TableStyle?.Val?.Value;
        AddRunStyleSources(sources, tableStyle, "表格样式");
    }

    private void AddTableParagraphSources(ICollection<PropertySource> sources, Paragraph paragraph)
    {
        var tableStyle = paragraph.Ancestors<Table>().FirstOrDefault()?.TableProperties?.TableStyle?.Val?.Value;
        AddParagraphStyleSources(sources, tableStyle, "表格样式");
    }

    /// <summary>
    /// A blank id gives an empty chain; other ids are built once and then served from the cache.
    /// </summary>
    private IReadOnlyList<Style> GetStyleChain(string? styleId)
    {
        if (string.IsNullOrWhiteSpace(styleId))
        {
            return Array.Empty<Style>();
        }
        return _styleChains.GetOrAdd(styleId, BuildStyleChain);
    }

    /// <summary>
    /// Follows BasedOn from the given id, stopping at a blank BasedOn, a repeated id, a missing
    /// style or MaximumStyleInheritanceDepth styles. Example: A based on B based on A returns [A,
    /// B] and logs a cycle; A based on a missing X returns [A] and logs the missing reference.
    /// </summary>
    private IReadOnlyList<Style> BuildStyleChain(string styleId)
    {
        var chain = new List<Style>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = styleId;
        for (var depth = 0; !string.IsNullOrWhiteSpace(current) && depth < MaximumStyleInheritanceDepth; depth++)
        {
            if (!seen.Add(current))
            {
                LogBrokenStyleOnce(styleId, "检测到BasedOn循环引用，已停止继承解析。");
                break;
            }
            if (!_styleMap.TryGetValue(current, out var style))
            {
                LogBrokenStyleOnce(styleId, $"BasedOn引用的样式“{current}”不存在，已停止继承解析。");
                break;
            }
            chain.Add(style);
            current = style.BasedOn?.Val?.Value;
        }
        // Reached only when the depth limit ended the loop with a BasedOn still pending.
        if (!string.IsNullOrWhiteSpace(current) && chain.Count >= MaximumStyleInheritanceDepth)
        {
            LogBrokenStyleOnce(styleId, $"BasedOn继承超过{MaximumStyleInheritanceDepth}层，已截断。");
        }
        return chain;
    }

    private string? GetParagraphStyleId(Paragraph? paragraph)
    {
        var value = paragraph?.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        // A blank pStyle is treated like a missing one.
        return string.IsNullOrWhiteSpace(value) ? _defaultParagraphStyleId : value;
    }

    /// <summary>
    /// Takes the first style in the map with the given type and w:default set; with several
    /// flagged, dictionary enumeration order decides.
    /// </summary>
    private string? FindDefaultStyleId(StyleValues type)
        => _styleMap.Values.FirstOrDefault(style => style.Type?.Value == type && style.Default?.Value == true)?.StyleId?.Value;

    /// <summary>
    /// Keyed by starting id, so only the first message for a given starting style is written.
    /// </summary>
    private void LogBrokenStyleOnce(string styleId, string message)
    {
        if (_reportedBrokenStyles.TryAdd(styleId, 0))
        {
            AppLogService.WriteDebug($"样式“{styleId}”：{message}");
        }
    }

    /// <summary>
    /// Compares elements by reference and keeps the earliest occurrence, so a style reached both as
    /// the run's style and as a default keeps its higher-precedence place.
    /// </summary>
    private static List<PropertySource> DeduplicateSources(IEnumerable<PropertySource> sources)
    {
        var seen = new HashSet<OpenXmlElement>(ReferenceEqualityComparer.Instance);
        return [.. sources.Where(source => seen.Add(source.Element))];
    }

    private static FormattingSourceInfo DirectSource(string description)
        => new() { SourceType = "直接格式", Description = description };

    /// <summary>
    /// The starting style is labelled with the caller's type; ancestors are labelled as parent
    /// styles and carry their depth.
    /// </summary>
    private static FormattingSourceInfo StyleSource(Style style, string sourceType, int depth)
    {
        var id = style.StyleId?.Value ?? string.Empty;
        var name = style.StyleName?.Val?.Value ?? id;
        return new FormattingSourceInfo
        {
            SourceType = depth == 0 ? sourceType : "上级样式",
            Description = depth == 0 ? $"样式“{name}”" : $"上级样式“{name}”",
            StyleId = id,
            InheritanceDepth = depth,
            IsInherited = true
        };
    }

    /// <summary>
    /// The first layer with the element decides through ParseOnOff, so &lt;w:b w:val="0"/&gt; in
    /// direct formatting turns off bold set by a style; the default applies only when no layer has
    /// the element.
    /// </summary>
    private static bool ResolveBoolean(IReadOnlyList<PropertySource> sources, string localName, bool defaultValue)
    {
        foreach (var source in sources)
        {
            var element = FindChild(source.Element, localName);
            if (element is not null)
            {
                return ParseOnOff(GetAttribute(element, "val"));
            }
        }
        return defaultValue;
    }

    private static bool ResolveEffectiveOnOffForCharacter(
        IReadOnlyList<PropertySource> sources,
        char character,
        string regularPropertyName,
        string complexPropertyName)
    {
        var propertyName = GetScriptCategory(character) == ScriptCategory.ComplexScript
            ? complexPropertyName
            : regularPropertyName;
        return ResolveBoolean(sources, propertyName, false);
    }

    /// <summary>
    /// Empty text gives '\0', which GetScriptCategory classes as Latin, so the regular property is
    /// read; text made only of complex-script characters returns its first character, so the cs
    /// property is read.
    /// </summary>
    private static char SelectBooleanRepresentativeCharacter(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return '\0';
        }
        foreach (var character in text)
        {
            if (GetScriptCategory(character) != ScriptCategory.ComplexScript)
            {
                return character;
            }
        }
        return text[0];
    }

    /// <summary>
    /// Reports the first layer containing the element, regardless of whether it turns the property
    /// on or off.
    /// </summary>
    private static FormattingSourceInfo FindBooleanSource(IReadOnlyList<PropertySource> sources, string localName)
    {
        return sources.FirstOrDefault(source => FindChild(source.Element, localName) is not null)?.Info
            ?? FormattingSourceInfo.WordDefault("Word默认行为");
    }

    /// <summary>
    /// A missing or blank val means on, as in &lt;w:b/&gt;; "0", "false", "off" and "none" mean off
    /// case-insensitively; any other value, such as "1", "true" or "on", means on.
    /// </summary>
    private static bool ParseOnOff(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            || (!value.Equals("0", StringComparison.OrdinalIgnoreCase)
                && !value.Equals("false", StringComparison.OrdinalIgnoreCase)
                && !value.Equals("off", StringComparison.OrdinalIgnoreCase)
                && !value.Equals("none", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The first u element decides: no val means single, "none" or "0" mean none, and any other val
    /// is returned as written.
    /// </summary>
    private static string ResolveUnderline(IReadOnlyList<PropertySource> sources)
    {
        foreach (var source in sources)
        {
            var element = FindChild(source.Element, "u");
            if (element is not null)
            {
                var value = GetAttribute(element, "val") ?? "single";
                return value.Equals("none", StringComparison.OrdinalIgnoreCase) || value.Equals("0", StringComparison.OrdinalIgnoreCase)
                    ? "none"
                    : value;
            }
        }
        return "none";
    }

    /// <summary>
    /// The first vertAlign element decides; baseline or an unknown val returns Baseline and ends
    /// the search.
    /// </summary>
    private static EffectiveVerticalAlignment ResolveVerticalAlignment(IReadOnlyList<PropertySource> sources)
    {
        foreach (var source in sources)
        {
            var align = FindChild(source.Element, "vertAlign");
            if (align is not null)
            {
                var value = GetAttribute(align, "val") ?? string.Empty;
                if (value.Equals("superscript", StringComparison.OrdinalIgnoreCase))
                {
                    return EffectiveVerticalAlignment.Superscript;
                }
                if (value.Equals("subscript", StringComparison.OrdinalIgnoreCase))
                {
                    return EffectiveVerticalAlignment.Subscript;
                }
                return EffectiveVerticalAlignment.Baseline;
            }
        }
        return EffectiveVerticalAlignment.Baseline;
    }

    /// <summary>
    /// The first matching element decides: no val counts as a border, while none, nil or 0 mean no
    /// border.
    /// </summary>
    private static bool ResolveBorder(IReadOnlyList<PropertySource> sources, string localName)
    {
        foreach (var source in sources)
        {
            var border = FindChild(source.Element, localName);
            if (border is not null)
            {
                var value = GetAttribute(border, "val") ?? "single";
                return !value.Equals("none", StringComparison.OrdinalIgnoreCase)
                    && !value.Equals("nil", StringComparison.OrdinalIgnoreCase)
                    && !value.Equals("0", StringComparison.OrdinalIgnoreCase);
            }
        }
        return false;
    }

    /// <summary>
    /// The first pBdr decides: true when any child border's val is not none, nil or 0. A pBdr whose
    /// children are all none returns false without consulting lower layers.
    /// </summary>
    private static bool ResolveParagraphBorder(IReadOnlyList<PropertySource> sources)
    {
        foreach (var source in sources)
        {
            var container = FindChild(source.Element, "pBdr");
            if (container is not null)
            {
                return container.ChildElements.Any(border =>
                {
                    var value = GetAttribute(border, "val") ?? "single";
                    return !value.Equals("none", StringComparison.OrdinalIgnoreCase)
                        && !value.Equals("nil", StringComparison.OrdinalIgnoreCase)
                        && !value.Equals("0", StringComparison.OrdinalIgnoreCase);
                });
            }
        }
        return false;
    }

    /// <summary>
    /// The first shd decides. It counts when fill is set and not auto or FFFFFF, when color is set
    /// and not auto, or when the pattern is other than clear or nil. Example: val clear with fill
    /// FFFFFF gives false; fill FFFF00 gives true.
    /// </summary>
    private static bool ResolveShading(IReadOnlyList<PropertySource> sources)
    {
        foreach (var source in sources)
        {
            var shading = FindChild(source.Element, "shd");
            if (shading is not null)
            {
                var fill = GetAttribute(shading, "fill") ?? string.Empty;
                var color = GetAttribute(shading, "color") ?? string.Empty;
                var pattern = GetAttribute(shading, "val") ?? string.Empty;
                return !(string.IsNullOrWhiteSpace(fill)
                    || fill.Equals("auto", StringComparison.OrdinalIgnoreCase)
                    || fill.Equals("FFFFFF", StringComparison.OrdinalIgnoreCase))
                    || !(string.IsNullOrWhiteSpace(color) || color.Equals("auto", StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(pattern)
                        && !pattern.Equals("clear", StringComparison.OrdinalIgnoreCase)
                        && !pattern.Equals("nil", StringComparison.OrdinalIgnoreCase));
            }
        }
        return false;
    }

    /// <summary>
    /// Same lookup as ResolveBoolean with a default of false; FindChild ignores namespaces, so
    /// extension elements such as glow or textFill match by local name.
    /// </summary>
    private static bool ResolvePresenceEffect(IReadOnlyList<PropertySource> sources, string localName)
    {
        foreach (var source in sources)
        {
            var element = FindChild(source.Element, localName);
            if (element is not null)
            {
                return ParseOnOff(GetAttribute(element, "val"));
            }
        }
        return false;
    }

    /// <summary>
    /// Takes the first layer whose element has any of the named attributes, trying them in order
    /// within each layer, and converts twips to points: 240 gives 12 pt. Returns 0 when no layer
    /// sets one.
    /// </summary>
    private static double ResolveTwips(IReadOnlyList<PropertySource> sources, string childName, params string[] attributeNames)
    {
        foreach (var source in sources)
        {
            var element = FindChild(source.Element, childName);
            foreach (var name in attributeNames)
            {
                if (double.TryParse(GetAttribute(element, name), System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var twips))
                {
                    return twips / 20d;
                }
            }
        }
        return 0;
    }
    /// <summary>
    /// Character-based first-line or hanging values in any layer beat twips-based values in every
    /// layer, and within one element hanging beats first line. Characters are hundredths of a
    /// character times the reference size: firstLineChars 200 at 12 pt gives 2 characters and 24
    /// pt; firstLine 480 twips gives 24 pt and 2 characters. Hanging values are taken as absolute
    /// values.
    /// </summary>
    private static EffectiveIndentationInfo ResolveIndentation(IReadOnlyList<PropertySource> sources, double referenceFontSizePoints)
    {
        // A non-positive reference size is replaced by 12 pt, keeping the divisions by size below
        // finite.
        var size = referenceFontSizePoints > 0 ? referenceFontSizePoints : 12d;
        // The deconstruction puts the points into left and the character count into leftPoints,
        // matching the record's LeftPoints and LeftCharacters positions.
        var (left, leftPoints) = ResolveIndentSide(sources, size, ["leftChars", "startChars"], ["left", "start"]);
        var (right, rightPoints) = ResolveIndentSide(sources, size, ["rightChars", "endChars"], ["right", "end"]);
        foreach (var source in sources)
        {
            var indentation = FindChild(source.Element, "ind");
            if (TryReadNumber(indentation, "hangingChars", out var hangingCharacters))
            {
                var characters = Math.Abs(hangingCharacters) / 100d;
                // The raw firstLineChars and firstLine values are read from the same ind element,
                // whichever branch is chosen.
                return new(left, right, 0d, characters * size, leftPoints, rightPoints, 0d, characters, source.Info, TryReadInt(indentation, "firstLineChars"), TryReadNullableNumber(indentation, "firstLine"));
            }
            if (TryReadNumber(indentation, "firstLineChars", out var firstLineCharacters))
            {
                var characters = firstLineCharacters / 100d;
                // The raw character count is rounded to an integer, e.g. 150.4 becomes 150.
                return new(left, right, characters * size, 0d, leftPoints, rightPoints, characters, 0d, source.Info, new int?((int)Math.Round(firstLineCharacters)), TryReadNullableNumber(indentation, "firstLine"));
            }
        }
        foreach (var source in sources)
        {
            var indentation = FindChild(source.Element, "ind");
            if (TryReadNumber(indentation, "hanging", out var hangingTwips))
            {
                var points = Math.Abs(hangingTwips) / 20d;
                return new(left, right, 0d, points, leftPoints, rightPoints, 0d, points / size, source.Info, TryReadInt(indentation, "firstLineChars"), TryReadNullableNumber(indentation, "firstLine"));
            }
            if (TryReadNumber(indentation, "firstLine", out var firstLineTwips))
            {
                var points = firstLineTwips / 20d;
                return new(left, right, points, 0d, leftPoints, rightPoints, points / size, 0d, source.Info, TryReadInt(indentation, "firstLineChars"), firstLineTwips);
            }
        }
        // No layer sets a first-line or hanging indent: both are zero with a default source, while
        // left and right keep the values found above.
        return new(left, right, 0d, 0d, leftPoints, rightPoints, 0d, 0d, FormattingSourceInfo.WordDefault("未设置段落缩进"), null, null);
    }

    /// <summary>
    /// Character attributes (leftChars, then startChars, or their right-side forms) in any layer
    /// beat twips attributes in every layer. Example at 10.5 pt: leftChars 200 gives 21 pt and 2
    /// characters; left 420 twips gives 21 pt and 2 characters.
    /// </summary>
    private static (double Points, double Characters) ResolveIndentSide(IReadOnlyList<PropertySource> sources, double referenceFontSizePoints, IReadOnlyList<string> characterAttributes, IReadOnlyList<string> twipsAttributes)
    {
        foreach (var source in sources)
        {
            var indentation = FindChild(source.Element, "ind");
            foreach (var attribute in characterAttributes)
            {
                if (TryReadNumber(indentation, attribute, out var raw))
                {
                    var characters = raw / 100d;
                    return (characters * referenceFontSizePoints, characters);
                }
            }
        }
        foreach (var source in sources)
        {
            var indentation = FindChild(source.Element, "ind");
            foreach (var attribute in twipsAttributes)
            {
                if (TryReadNumber(indentation, attribute, out var twips))
                {
                    var points = twips / 20d;
                    return (points, points / referenceFontSizePoints);
                }
            }
        }
        return (0, 0);
    }

    /// <summary>
    /// Uses invariant culture; a missing element or attribute gives false.
    /// </summary>
    private static bool TryReadNumber(OpenXmlElement? element, string attributeName, out double value)
        => double.TryParse(GetAttribute(element, attributeName), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value);

    private static double? TryReadNullableNumber(OpenXmlElement? element, string attributeName)
        => TryReadNumber(element, attributeName, out var value) ? value : null;

    /// <summary>
    /// A decimal string such as "150.5" gives null, since only integers are accepted.
    /// </summary>
    private static int? TryReadInt(OpenXmlElement? element, string attributeName)
        => int.TryParse(GetAttribute(element, attributeName), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : null;
    /// <summary>
    /// Returns the first direct child whose local name matches case-insensitively, in any
    /// namespace. A null parent gives null, which lets callers chain lookups without checks.
    /// </summary>
    private static OpenXmlElement? FindChild(OpenXmlElement? parent, string localName)
    {
        if (parent is null)
        {
            return null;
        }
        return parent.ChildElements.FirstOrDefault(child =>
            child.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Matches the local name case-insensitively in any namespace; a missing or blank value gives
    /// null.
    /// </summary>
    private static string? GetAttribute(OpenXmlElement? element, string localName)
    {
        if (element is null)
        {
            return null;
        }
        var attribute = element.GetAttributes()
            .FirstOrDefault(item => item.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase));
        return !string.IsNullOrWhiteSpace(attribute.Value)
            ? attribute.Value
            : null;
    }
    /// <summary>
    /// "#ff0000" gives FF0000 and true; "auto" gives false. The out value holds the cleaned string
    /// even when the result is false.
    /// </summary>
    private static bool TryNormalizeRgb(string? value, out string rgb)
    {
        rgb = (value ?? string.Empty).Trim().TrimStart('#').ToUpperInvariant();
        return rgb.Length == 6 && rgb.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Reads the document's w:background, trying its theme color first, then its color attribute,
    /// and otherwise assumes white. A weighted luminance of 0.299 R, 0.587 G and 0.114 B then picks
    /// the text color: black 000000 scores 0 and gives white text, white scores 255 and gives
    /// black, and gray 808080 scores 128 and gives black.
    /// </summary>
    private static string ResolveAutomaticTextColor(MainDocumentPart mainPart, WordThemeFontResolver theme)
    {
        var background = mainPart.Document?.ChildElements
            .FirstOrDefault(element => element.LocalName.Equals(
                "background",
                StringComparison.OrdinalIgnoreCase));
        var backgroundRgb = "FFFFFF";
        var themeColor = GetAttribute(background, "themeColor");
        if (!string.IsNullOrWhiteSpace(themeColor)
            && theme.TryResolveColor(
                themeColor,
                GetAttribute(background, "themeTint"),
                GetAttribute(background, "themeShade"),
                out var resolvedTheme))
        {
            backgroundRgb = resolvedTheme;
        }
        else if (TryNormalizeRgb(GetAttribute(background, "color"), out var rawRgb))
        {
            backgroundRgb = rawRgb;
        }
        // The first two hex digits are red, the next two green, the last two blue.
        var red = int.Parse(backgroundRgb[..2], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        var green = int.Parse(backgroundRgb[2..4], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        var blue = int.Parse(backgroundRgb[4..6], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        var luminance = (299 * red + 587 * green + 114 * blue) / 1000d;
        return luminance < 128 ? "FFFFFF" : "000000";
    }

    /// <summary>
    /// Names five exact colors and renders every other value as #RRGGBB; only black is marked when
    /// automatic.
    /// </summary>
    private static string FormatColorName(string rgb, bool automatic)
    {
        return rgb.ToUpperInvariant() switch
        {
            "000000" => automatic ? "黑色（自动）" : "黑色",
            "FFFFFF" => "白色",
            "FF0000" => "红色",
            "00FF00" => "绿色",
            "0000FF" => "蓝色",
            _ => "#" + rgb
        };
    }

    /// <summary>
    /// Within FontSizeTolerance of 1, 1.5 or 2 the fixed labels are used, so 1.04 reads as single
    /// spacing; otherwise the multiple is shown with up to two decimals, e.g. 1.25 gives "1.25倍行距".
    /// </summary>
    private static string FormatMultiple(double multiple)
    {
        if (Math.Abs(multiple - 1d) <= FontSizeTolerance)
        {
            return "单倍行距";
        }
        if (Math.Abs(multiple - 1.5) <= FontSizeTolerance)
        {
            return "1.5倍行距";
        }
        if (Math.Abs(multiple - 2d) <= FontSizeTolerance)
        {
            return "2倍行距";
        }
        return $"{multiple:0.##}倍行距";
    }

    /// <summary>
    /// Classifies single UTF-16 units for ResolveFontSize: complex-script ranges first, then arrow
    /// and symbol ranges or any symbol become Neutral, then East Asian ranges; everything else,
    /// including surrogate halves of supplementary characters, is Latin.
    /// </summary>
    private static CharacterSlot ClassifyCharacter(char character)
    {
        var value = character;
        if (value is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF')
        {
            return CharacterSlot.ComplexScript;
        }
        if (value is >= '\u2190' and <= '\u2BFF'
            or >= '\u2460' and <= '\u24FF'
            or >= '\u2160' and <= '\u2188'
            || char.IsSymbol(character))
        {
            return CharacterSlot.Neutral;
        }
        if (value is >= '\u2E80' and <= '\u9FFF'
            or >= '\uAC00' and <= '\uD7AF'
            or >= '\uF900' and <= '\uFAFF'
            or >= '\uFE10' and <= '\uFE6F'
            or >= '\uFF00' and <= '\uFFEF')
        {
            return CharacterSlot.EastAsia;
        }
        return CharacterSlot.Latin;
    }

    /// <summary>
    /// Maps script categories to font slots: Latin to Ascii and HighAnsi to HighAnsi; symbols,
    /// combining marks and neutral characters become Neutral so callers resolve them from context.
    /// </summary>
    private static CharacterSlot ClassifyCharacter(Rune rune)
    {
        return GetScriptCategory(rune) switch
        {
            ScriptCategory.EastAsia => CharacterSlot.EastAsia,
            ScriptCategory.ComplexScript => CharacterSlot.ComplexScript,
            ScriptCategory.Latin => CharacterSlot.Ascii,
            ScriptCategory.HighAnsi => CharacterSlot.HighAnsi,
            _ => CharacterSlot.Neutral
        };
    }
    /// <summary>
    /// Length is the range's text length in UTF-16 units.
    /// </summary>
    private static FormattingRangeInfo<string> CreateFontRange(string value, int start, string text, FormattingSourceInfo source, string selectedFontSlot)
        => new() { Value = value, Start = start, Length = text.Length, Text = text, Source = source, SelectedFontSlot = selectedFontSlot };

    private static string? NormalizeNullableFont(string? value) => string.IsNullOrWhiteSpace(value) ? null : NormalizeFontName(value);

    /// <summary>
    /// Returns the key whose runs cover the most characters, the first one on a tie, and null for
    /// an empty sequence.
    /// </summary>
    private static string? SelectPrimary(
        IEnumerable<RunValue> values,
        Func<RunValue, string> selector,
        IEqualityComparer<string> comparer)
    {
        return values.GroupBy(selector, comparer)
            .OrderByDescending(group => group.Sum(item => item.Text.Length))
            .Select(group => group.Key)
            .FirstOrDefault();
    }

    /// <summary>
    /// Groups sizes within FontSizeTolerance and returns the one covering the most characters, or
    /// null when there are no runs.
    /// </summary>
    private static double? SelectPrimarySize(IEnumerable<RunValue> values)
    {
        return values.GroupBy(item => item.Formatting.FontSizePoints, NullableDoubleComparer.Instance)
            .OrderByDescending(group => group.Sum(item => item.Text.Length))
            .Select(group => group.Key)
            .FirstOrDefault();
    }

    /// <summary>
    /// Sets IsMinority on each range whose value and the primary are both non-null, to true when
    /// they differ and false when they match; ranges with a null value stay unmarked.
    /// </summary>
    private static void MarkMinorities<T>(
        IEnumerable<FormattingRangeInfo<T>> ranges,
        T primary,
        IEqualityComparer<T> comparer)
    {
        foreach (var range in ranges)
        {
            if (range.Value is not null && primary is not null)
            {
                range.IsMinority = !comparer.Equals(range.Value, primary);
            }
        }
    }

    /// <summary>
    /// Pairs a property container (pPr, rPr or a style's property element) with the description of
    /// the layer it came from.
    /// </summary>
    private sealed record PropertySource(OpenXmlElement? Element, FormattingSourceInfo Info);

    /// <summary>
    /// Points and character-unit figures for each side, plus the raw first-line values read from
    /// the element that decided.
    /// </summary>
    private sealed record EffectiveIndentationInfo(double LeftPoints, double RightPoints, double FirstLinePoints, double HangingPoints, double LeftCharacters, double RightCharacters, double FirstLineCharacters, double HangingCharacters, FormattingSourceInfo Source, int? RawFirstLineChars, double? RawFirstLineTwips);
    private sealed record RunValue(int Start, string Text, EffectiveRunFormatting Formatting);
    /// <summary>
    /// SlotName records what supplied the font, either a bare slot name or
    /// theme:&lt;slot&gt;:&lt;reference&gt;. The default value has a null FontName, which callers
    /// read as nothing found.
    /// </summary>
    private readonly record struct FontSlotValue(string? FontName, FormattingSourceInfo Source, bool IsTheme, string? ThemeReference, string SlotName)
    {
        public FontSlotValue WithFallback(FontSlotValue fallback)
            => string.IsNullOrWhiteSpace(FontName) ? fallback : this;
    }

    /// <summary>
    /// Treats two sizes as equal when both are null or they differ by at most FontSizeTolerance;
    /// the hash buckets a value by rounding it divided by the tolerance, e.g. 10.5 gives 210.
    /// </summary>
    private sealed class NullableDoubleComparer : IEqualityComparer<double?>
    {
        public static NullableDoubleComparer Instance { get; } = new();

        public bool Equals(double? left, double? right)
        {
            return (!left.HasValue && !right.HasValue)
                || (left.HasValue && right.HasValue && Math.Abs(left.Value - right.Value) <= FontSizeTolerance);
        }

        public int GetHashCode(double? value)
        {
            return value.HasValue ? Math.Round(value.Value / FontSizeTolerance).GetHashCode() : 0;
        }
    }

    /// <summary>
    /// Latin comes only from the char overload of ClassifyCharacter; Neutral marks characters whose
    /// slot must come from the hint or the surrounding text.
    /// </summary>
    private enum CharacterSlot
    {
        Ascii,
        HighAnsi,
        EastAsia,
        Latin,
        ComplexScript,
        Neutral
    }
}
