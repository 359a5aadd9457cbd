/*
 * Holds a table cell's resolved shading: the cell with its row and cell position, and the shading
 * value with its color, source and flags.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 带行列位置的单元格有效底纹（Req 2/18）。
/// </summary>
public sealed record EffectiveTableCellShading(int RowIndex, int CellIndex, TableCell Cell, EffectiveShadingValue Value);

/// <summary>
/// 单元格底纹解析结果。无底纹时 <see cref="HasVisibleShading"/> 为 false。
/// </summary>
public sealed record EffectiveShadingValue(
    bool HasVisibleShading,
    string Source,
    string RawColor,
    string Rgb,
    bool IsDirectFormatting,
    bool IsTableStyle,
    bool IsPattern)
{
    /// <summary>
    /// A shared no-shading value that uses empty strings rather than nulls.
    /// </summary>
    public static EffectiveShadingValue None { get; } = new(false, string.Empty, string.Empty, string.Empty, false, false, false);
}
