/*
 * Sorts a Word paragraph with no visible text into a blank-paragraph kind by its place in the
 * document, and returns a reason string with it. Classify runs its checks in a fixed order and the
 * first match wins: visible text, section properties, page breaks, images, technical anchors,
 * table cells, a trailing paragraph after a final body table, text boxes or header and footer
 * parts, and last, direct children of Body. Paragraphs inside a cell go to ClassifyCellParagraph.
 * That method looks only at the cell's direct flow of paragraphs and tables. Changing the order of
 * the checks changes the results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 根据 Word 段落在 body、表格、叠层、文本框、页眉页脚等视觉流中的结构位置分类。
/// </summary>
public readonly record struct BlankParagraphClassification(
    BlankParagraphKind Kind,
    string Reason)
{
    public bool IsBlank => Kind != BlankParagraphKind.NotBlank;
    /// <summary>
    /// True for every blank kind except RealBlankParagraph, so UnknownBlankParagraph also counts as
    /// structural.
    /// </summary>
    public bool IsStructural => IsBlank && Kind != BlankParagraphKind.RealBlankParagraph;
}

public static class BlankParagraphClassifier
{
    /// <summary>
    /// Matched against each element's LocalName without case, so an element from any namespace with
    /// one of these local names counts as an anchor.
    /// </summary>
    private static readonly HashSet<string> TechnicalAnchorNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "bookmarkStart", "bookmarkEnd", "commentRangeStart", "commentRangeEnd",
        "commentReference", "proofErr", "permStart", "permEnd",
        "fldChar", "instrText", "lastRenderedPageBreak"
    };

    public static BlankParagraphClassification Classify(
        Paragraph paragraph,
        string? sourcePart = null)
    {
        ArgumentNullException.ThrowIfNull(paragraph);

        // A paragraph with visible text is never blank, even if it also holds a section break, a
        // page break or an image.
        if (HasVisibleText(paragraph))
            return new(BlankParagraphKind.NotBlank, "包含可见文字");
        if (paragraph.ParagraphProperties?.SectionProperties != null)
            return new(BlankParagraphKind.SectionBreakParagraph, "段落包含SectionProperties");
        if (HasExplicitPageBreak(paragraph) || HasPageBreakBefore(paragraph))
            return new(BlankParagraphKind.PageBreakParagraph, "段落包含显式分页边界");
        if (HasImage(paragraph))
            return new(BlankParagraphKind.ImageAnchorParagraph, "段落仅承载图片或Drawing锚点");
        if (HasOnlyTechnicalAnchors(paragraph))
            return new(BlankParagraphKind.TechnicalAnchorParagraph, "段落仅包含内部定位或域技术锚点");

        // Takes the nearest enclosing cell, so a paragraph in a nested table is judged against its
        // innermost cell.
        var cell = paragraph.Ancestors<TableCell>().FirstOrDefault();
        if (cell is not null)
            return ClassifyCellParagraph(paragraph, cell);

        if (IsFinalTableTrailingParagraph(paragraph))
            return new(BlankParagraphKind.FinalTableTrailingParagraph, "文档末表后的最终必需段落");
        // sourcePart is compared without case, and null or any other value falls through to the
        // next checks.
        if (IsInsideTextBox(paragraph) ||
            string.Equals(sourcePart, "Header", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(sourcePart, "Footer", StringComparison.OrdinalIgnoreCase))
        {
            return new(BlankParagraphKind.StructuralBlankParagraph, "段落位于辅助故事区域");
        }
        if (paragraph.Parent is Body)
            return new(BlankParagraphKind.RealBlankParagraph, "正文视觉流中的无结构标记空段落");

        // Reached by empty paragraphs that are neither direct children of Body nor inside a cell
        // or a text box, for example a paragraph wrapped in a block content control.
        return new(BlankParagraphKind.UnknownBlankParagraph, "无法确认所属Word视觉流，保守排除并记录");
    }

    private static BlankParagraphClassification ClassifyCellParagraph(
        Paragraph paragraph,
        TableCell cell)
    {
        if (IsVerticalMergeContinuation(cell))
            return new(BlankParagraphKind.TableMergeContinuationParagraph, "纵向合并 continuation 单元格中的结构段落");
        // A paragraph nested deeper in the cell, such as inside a content control, is not a direct
        // child and is marked structural.
        if (!ReferenceEquals(paragraph.Parent, cell))
            return new(BlankParagraphKind.CellStructuralParagraph, "段落不在当前单元格的直接视觉流中");

        // Keeps only direct paragraph and table children, which leaves out cell properties and all
        // other elements.
        var flow = cell.ChildElements
            .Where(item => item is Paragraph or Table)
            .ToList();
        var paragraphIndex = flow.FindIndex(item => ReferenceEquals(item, paragraph));
        if (paragraphIndex < 0)
            return new(BlankParagraphKind.CellStructuralParagraph, "无法确定单元格段落的直接视觉流位置");

        var containsTable = flow.Any(item => item is Table);
        if (containsTable && IsNestedTableTrailingParagraph(flow, paragraphIndex))
            return new(BlankParagraphKind.NestedTableStructuralParagraph, "嵌套表格后的Word必需结构段落");
        // Every path after this one also returns RealBlankParagraph, and the remaining branches
        // differ only in their reason text.
        if (!containsTable && flow.Count == 1)
            return new(BlankParagraphKind.RealBlankParagraph, "完全空白单元格中的可见空段落");

        var hasNonEmptySibling = flow.OfType<Paragraph>().Any(HasVisibleText);
        // Example: for a flow of Table, empty paragraph, Table, paragraph, index 1 fails the
        // nested-trailing check because a table follows it, and lands here through containsTable.
        if (containsTable || hasNonEmptySibling || paragraphIndex < flow.Count - 1)
            return new(BlankParagraphKind.RealBlankParagraph, "单元格完整块结构中的用户真实空段落");

        return new(BlankParagraphKind.RealBlankParagraph, "单元格中的连续可见空段落");
    }

    private static bool IsVerticalMergeContinuation(TableCell cell)
    {
        var merge = cell.TableCellProperties?.GetFirstChild<VerticalMerge>();
        if (merge is null)
            return false;
        // Reads the val attribute by its local name. A vMerge with no val gives an empty string,
        // which is not "restart", so the cell is treated as a continuation.
        var value = merge.GetAttributes()
            .FirstOrDefault(attribute => string.Equals(attribute.LocalName, "val", StringComparison.OrdinalIgnoreCase))
            .Value ?? string.Empty;
        return !string.Equals(value, "restart", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsNestedTableTrailingParagraph(
        IReadOnlyList<OpenXmlElement> flow,
        int paragraphIndex)
    {
        // Example: for a flow of Table then paragraph, index 1 passes this check. For a single
        // paragraph, index 0 returns false.
        if (paragraphIndex <= 0 || flow[paragraphIndex - 1] is not Table)
            return false;
        return !flow.Skip(paragraphIndex + 1).Any(item => item is Table);
    }

    /// <summary>
    /// Whitespace, control characters and Unicode format characters such as U+200D do not count.
    /// Only Text elements are checked, so field instruction text is ignored.
    /// </summary>
    private static bool HasVisibleText(Paragraph paragraph) =>
        paragraph.Descendants<Text>().Any(text =>
            (text.Text ?? string.Empty).Any(character =>
                !char.IsWhiteSpace(character) &&
                !char.IsControl(character) &&
                char.GetUnicodeCategory(character) != UnicodeCategory.Format));

    private static bool HasExplicitPageBreak(Paragraph paragraph) =>
        paragraph.Descendants<Break>().Any(item => item.Type?.Value == BreakValues.Page);

    /// <summary>
    /// A PageBreakBefore element with no Val is treated as on.
    /// </summary>
    private static bool HasPageBreakBefore(Paragraph paragraph) =>
        paragraph.ParagraphProperties?.PageBreakBefore is { } pageBreakBefore &&
        (pageBreakBefore.Val?.Value ?? true);

    private static bool HasImage(Paragraph paragraph) =>
        paragraph.Descendants<Drawing>().Any() ||
        paragraph.Descendants<Picture>().Any() ||
        paragraph.Descendants().Any(item => item.LocalName is "imagedata" or "graphic" or "object");

    private static bool HasOnlyTechnicalAnchors(Paragraph paragraph)
    {
        var hasAnchor = paragraph.Descendants().Any(item => TechnicalAnchorNames.Contains(item.LocalName));
        if (!hasAnchor)
            return false;

        return !paragraph.Descendants().Any(item =>
            item is Table or Drawing or Picture ||
            (item is Text text && !string.IsNullOrWhiteSpace(text.Text)));
    }

    private static bool IsFinalTableTrailingParagraph(Paragraph paragraph)
    {
        if (paragraph.Parent is not Body body)
            return false;
        var bodyFlow = body.ChildElements.Where(item => item is Paragraph or Table).ToList();
        var paragraphIndex = bodyFlow.FindIndex(item => ReferenceEquals(item, paragraph));
        // Example: for a body flow of paragraph, Table, paragraph, the last paragraph (index 2)
        // qualifies. A trailing section-properties element is filtered out and does not affect
        // this.
        return paragraphIndex > 0 &&
               paragraphIndex == bodyFlow.Count - 1 &&
               bodyFlow[paragraphIndex - 1] is Table;
    }

    /// <summary>
    /// Matches ancestors by local name, so both VML and DrawingML text box containers are covered.
    /// </summary>
    private static bool IsInsideTextBox(OpenXmlElement element) =>
        element.Ancestors().Any(ancestor =>
            ancestor.LocalName is "txbxContent" or "textbox" or "txbx");
}
