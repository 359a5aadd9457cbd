/*
 * Captures the resolved formatting of an indexed Word document as a read-only snapshot. The
 * builder walks the index's paragraph nodes, resolves each paragraph's effective formatting, then
 * resolves every visible character and records it twice: as the resolver's own character record
 * and as a flattened DocumentElement that points back to the paragraph snapshot. A second pass
 * over run nodes resolves run-level formatting keyed by run node id. The snapshot's constructor
 * groups the character records for per-paragraph lookup, and every node-id lookup here compares
 * ids case-insensitively.
 */
using System.Collections.ObjectModel;
using ZenviRix.AuditSystem.Services;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Models;

public sealed class DocumentFormattingSnapshot
{
    /// <summary>
    /// Keyed by each character record's own NodeId, so GetCharacters finds a paragraph's characters
    /// only where those ids equal the paragraph's NodeId.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IReadOnlyList<ResolvedVisibleCharacterFormatting>> _charactersByParagraphId;

    internal DocumentFormattingSnapshot(
        IReadOnlyList<DocumentElement> elements,
        IReadOnlyList<ResolvedVisibleCharacterFormatting> characters,
        IReadOnlyDictionary<string, ParagraphFormatSnapshot> paragraphs,
        IReadOnlyDictionary<string, RunFormatSnapshot> runs)
    {
        Elements = elements;
        Characters = characters;
        Paragraphs = paragraphs;
        Runs = runs;
        // GroupBy and ToDictionary use the same case-insensitive comparer, so ids differing only
        // in case merge into one group and ToDictionary never sees a duplicate key.
        _charactersByParagraphId = new ReadOnlyDictionary<string, IReadOnlyList<ResolvedVisibleCharacterFormatting>>(
            characters.GroupBy(item => item.NodeId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => (IReadOnlyList<ResolvedVisibleCharacterFormatting>)group.ToArray(),
                    StringComparer.OrdinalIgnoreCase));
    }

    public IReadOnlyList<DocumentElement> Elements { get; }

    public IReadOnlyList<ResolvedVisibleCharacterFormatting> Characters { get; }

    public IReadOnlyDictionary<string, ParagraphFormatSnapshot> Paragraphs { get; }

    public IReadOnlyDictionary<string, RunFormatSnapshot> Runs { get; }

    /// <summary>
    /// Returns an empty array rather than null when no characters are stored under the paragraph's
    /// id.
    /// </summary>
    public IReadOnlyList<ResolvedVisibleCharacterFormatting> GetCharacters(DocumentIndexNode paragraph)
    {
        return _charactersByParagraphId.TryGetValue(paragraph.NodeId, out var characters)
            ? characters
            : Array.Empty<ResolvedVisibleCharacterFormatting>();
    }

    /// <summary>
    /// Unlike GetCharacters, this returns null for a paragraph that has no snapshot.
    /// </summary>
    public ParagraphFormatSnapshot? GetParagraphFormat(DocumentIndexNode paragraph)
    {
        return Paragraphs.TryGetValue(paragraph.NodeId, out var snapshot) ? snapshot : null;
    }
}

/// <summary>
/// One visible character in flattened form: the builder copies the resolved character's font, size,
/// emphasis, colour and range, and adds the paragraph style, paragraph and run node ids, and the
/// paragraph snapshot.
/// </summary>
public sealed class DocumentElement
{
    public string Text { get; init; } = string.Empty;

    public DocumentLocator? Location { get; init; }

    /// <summary>
    /// Copied from the resolved font size in points, which can be null.
    /// </summary>
    public double? Size { get; init; }

    public bool Bold { get; init; }

    public bool Italic { get; init; }

    public bool Superscript { get; init; }

    public bool Subscript { get; init; }

    /// <summary>
    /// Set from the character's start offset, with Length from its character length.
    /// </summary>
    public int Position { get; init; }

    public int Length { get; init; }

    public string Font { get; init; } = string.Empty;

    public string RawFont { get; init; } = string.Empty;

    /// <summary>
    /// Holds the font slot the resolver selected, alongside the mapped Font and the unmapped
    /// RawFont.
    /// </summary>
    public string FontSlot { get; init; } = string.Empty;

    public string Underline { get; init; } = "none";

    public string Color { get; init; } = string.Empty;

    public string Style { get; init; } = string.Empty;

    public string ParagraphNodeId { get; init; } = string.Empty;

    public string RunNodeId { get; init; } = string.Empty;

    /// <summary>
    /// The builder assigns the same snapshot instance that it stores in Paragraphs, so all elements
    /// from one paragraph share a single object.
    /// </summary>
    public ParagraphFormatSnapshot ParagraphFormat { get; init; } = new();
}

/// <summary>
/// The line-spacing fields are copied from the resolved line spacing's rule, raw value, points and
/// multiple; EffectiveFormatting keeps the full resolved result.
/// </summary>
public sealed class ParagraphFormatSnapshot
{
    public string NodeId { get; init; } = string.Empty;

    public string Text { get; init; } = string.Empty;

    public DocumentLocator? Location { get; init; }

    public int Position { get; init; }

    public string Style { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to "Auto" until the builder copies the resolved rule.
    /// </summary>
    public string LineSpacingRule { get; init; } = "Auto";

    public double? LineSpacing { get; init; }

    public double? LineSpacingPoints { get; init; }

    public double? LineSpacingMultiple { get; init; }

    public double SpaceBefore { get; init; }

    public double SpaceAfter { get; init; }

    public EffectiveParagraphFormatting EffectiveFormatting { get; init; } = new();
}

/// <summary>
/// Run-level view built in the second pass; FontName comes from the effective font name and Color
/// from the final RGB of the resolved colour.
/// </summary>
public sealed class RunFormatSnapshot
{
    public string NodeId { get; init; } = string.Empty;

    public string ParagraphNodeId { get; init; } = string.Empty;

    public string Text { get; init; } = string.Empty;

    public DocumentLocator? Location { get; init; }

    public int Position { get; init; }

    public string Style { get; init; } = string.Empty;

    public string FontName { get; init; } = string.Empty;

    public double? FontSize { get; init; }

    public bool Bold { get; init; }

    public bool Italic { get; init; }

    public string Underline { get; init; } = "none";

    public string Color { get; init; } = string.Empty;

    public bool Superscript { get; init; }

    public bool Subscript { get; init; }

    public EffectiveRunFormatting EffectiveFormatting { get; init; } = new();
}

internal static class DocumentFormattingSnapshotBuilder
{
    /// <summary>
    /// Needs a populated index and a resolver; the token is checked once per paragraph and once per
    /// run node, and is also passed to the resolver.
    /// </summary>
    public static DocumentFormattingSnapshot Build(
        DocumentAuditIndex index,
        EffectiveFormattingResolver resolver,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(resolver);

        var paragraphs = new Dictionary<string, ParagraphFormatSnapshot>(StringComparer.OrdinalIgnoreCase);
        var characters = new List<ResolvedVisibleCharacterFormatting>();
        var elements = new List<DocumentElement>();
        foreach (var paragraphNode in index.ParagraphNodes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Paragraph nodes whose element is not an OpenXML Paragraph are skipped and produce no
            // snapshot, characters or elements.
            if (paragraphNode.Element is not Paragraph paragraph)
            {
                continue;
            }

            var paragraphFormat = resolver.ResolveParagraphFormatting(paragraph, cancellationToken);
            var paragraphSnapshot = new ParagraphFormatSnapshot
            {
                NodeId = paragraphNode.NodeId,
                Text = paragraphNode.OriginalText,
                Location = index.CreateLocator(paragraphNode),
                Style = paragraphNode.StyleId,
                LineSpacingRule = paragraphFormat.LineSpacing.Rule,
                LineSpacing = paragraphFormat.LineSpacing.RawValue,
                LineSpacingPoints = paragraphFormat.LineSpacing.Points,
                LineSpacingMultiple = paragraphFormat.LineSpacing.Multiple,
                SpaceBefore = paragraphFormat.SpaceBeforePoints,
                SpaceAfter = paragraphFormat.SpaceAfterPoints,
                EffectiveFormatting = paragraphFormat
            };
            // The indexer overwrites rather than throws, so a second paragraph whose NodeId
            // matches an earlier one case-insensitively replaces that snapshot, while the earlier
            // paragraph's characters and elements stay in the lists.
            paragraphs[paragraphNode.NodeId] = paragraphSnapshot;

            // The resolver also receives the index, and each character it yields is recorded in
            // both lists in the same order, so Elements[i] always describes Characters[i].
            foreach (var character in resolver.ResolveVisibleCharacterFormatting(paragraph, cancellationToken, index))
            {
                // Maps the character's source run back to its index node; when no node matches,
                // RunNodeId is left empty.
                var sourceNode = index.FindByElement(character.SourceRun);
                characters.Add(character);
                elements.Add(new DocumentElement
                {
                    Text = character.Character,
                    Location = character.Locator,
                    Font = character.FontName,
                    RawFont = character.RawFontName,
                    FontSlot = character.SelectedFontSlot,
                    Size = character.FontSizePoints,
                    Bold = character.Bold,
                    Italic = character.Italic,
                    Underline = character.Underline,
                    Color = character.Color,
                    Superscript = character.VerticalAlignment == EffectiveVerticalAlignment.Superscript,
                    Subscript = character.VerticalAlignment == EffectiveVerticalAlignment.Subscript,
                    Position = character.CharacterStart,
                    Length = character.CharacterLength,
                    Style = paragraphNode.StyleId,
                    ParagraphNodeId = paragraphNode.NodeId,
                    RunNodeId = sourceNode?.NodeId ?? string.Empty,
                    ParagraphFormat = paragraphSnapshot
                });
            }
        }

        var runs = new Dictionary<string, RunFormatSnapshot>(StringComparer.OrdinalIgnoreCase);
        // Selects nodes by the recorded ElementType string "Run", then checks that the live
        // element really is a Run before using it.
        foreach (var node in index.Nodes.Where(node => node.ElementType == nameof(Run)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (node.Element is not Run run)
            {
                continue;
            }

            // Runs whose containing paragraph cannot be found, or whose paragraph element is not a
            // Paragraph, are left out, so Runs may lack entries for some run nodes.
            var paragraphNode = index.FindParagraph(run);
            if (paragraphNode == null || paragraphNode.Element is not Paragraph paragraph)
            {
                continue;
            }

            var effective = resolver.ResolveRunFormatting(run, paragraph, cancellationToken);
            runs[node.NodeId] = new RunFormatSnapshot
            {
                NodeId = node.NodeId,
                ParagraphNodeId = paragraphNode.NodeId,
                Text = node.OriginalText,
                Location = index.CreateLocator(paragraphNode, node.CharacterStart, node.CharacterLength),
                Position = node.CharacterStart,
                Style = paragraphNode.StyleId,
                FontName = effective.Font.EffectiveFontName,
                FontSize = effective.FontSizePoints,
                Bold = effective.Bold,
                Italic = effective.Italic,
                Underline = effective.Underline,
                Color = effective.Color.FinalRgb,
                Superscript = effective.VerticalAlignment == EffectiveVerticalAlignment.Superscript,
                Subscript = effective.VerticalAlignment == EffectiveVerticalAlignment.Subscript,
                EffectiveFormatting = effective
            };
        }

        // The lists are wrapped with AsReadOnly and the dictionaries in ReadOnlyDictionary, so
        // consumers get read-only views over the collections built here.
        return new DocumentFormattingSnapshot(
            elements.AsReadOnly(),
            characters.AsReadOnly(),
            new ReadOnlyDictionary<string, ParagraphFormatSnapshot>(paragraphs),
            new ReadOnlyDictionary<string, RunFormatSnapshot>(runs));
    }
}
