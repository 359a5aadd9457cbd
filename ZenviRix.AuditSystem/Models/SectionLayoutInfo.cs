/*
 * Describes one document section: its paragraph range, page span, orientation, size, and margins
 * in twips. The Open XML paragraph and section properties are kept alongside but excluded from
 * JSON.
 */
using System.Text.Json.Serialization;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Models;

public sealed class SectionLayoutInfo
{
    public int SectionIndex { get; init; }

    public string SectionNodeId { get; init; } = string.Empty;

    public string StartParagraphNodeId { get; init; } = string.Empty;

    public string EndParagraphNodeId { get; init; } = string.Empty;

    public string StartParagraphPreview { get; init; } = string.Empty;

    public int StartParagraphIndex { get; init; }

    public int EndParagraphIndex { get; init; }

    /// <summary>
    /// Nullable, so a section whose page span is unknown carries null rather than zero.
    /// </summary>
    public int? StartPage { get; init; }

    public int? EndPage { get; init; }

    public string SectionBreakType { get; init; } = string.Empty;

    public string Orientation { get; init; } = string.Empty;

    public string PageSize { get; init; } = string.Empty;

    /// <summary>
    /// Top and bottom margins are signed and the others unsigned, as in Open XML PageMargin. 1440
    /// twips make an inch; for example, 1417 twips is about 2.50 cm.
    /// </summary>
    public int? TopMarginTwips { get; init; }

    public int? BottomMarginTwips { get; init; }

    public uint? LeftMarginTwips { get; init; }

    public uint? RightMarginTwips { get; init; }

    public uint? HeaderDistanceTwips { get; init; }

    public uint? FooterDistanceTwips { get; init; }

    public uint? GutterTwips { get; init; }

    public uint? PageWidthTwips { get; init; }

    public uint? PageHeightTwips { get; init; }

    /// <summary>
    /// JsonIgnore keeps the live Open XML element out of the serialized output. It can be null when
    /// no starting paragraph is attached.
    /// </summary>
    [JsonIgnore]
    public Paragraph? StartParagraph { get; init; }

    /// <summary>
    /// Defaults to an empty SectionProperties element, not null. It is also excluded from JSON.
    /// </summary>
    [JsonIgnore]
    public SectionProperties SectionProperties { get; init; } = new();
}
