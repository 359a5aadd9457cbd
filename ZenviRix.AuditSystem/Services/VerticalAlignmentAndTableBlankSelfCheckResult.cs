/*
 * Immutable result of the vertical-alignment and blank-table self-check, holding the check counts,
 * per-check details, and the sample document and report paths.
 */
using System.IO.Compression;
using System.Windows;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using TableCell = DocumentFormat.OpenXml.Wordprocessing.TableCell;
using TableRow = DocumentFormat.OpenXml.Wordprocessing.TableRow;
using ZenviRix.EntityRecognition.Core;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 垂直对齐 + 空白表格 专项自检结果。
/// </summary>
public sealed record VerticalAlignmentAndTableBlankSelfCheckResult(
    int TotalCount,
    int PassedCount,
    IReadOnlyList<string> Details,
    string SampleDocumentPath,
    string ReportFilePath)
{
    /// <summary>
    /// This is a plain equality test, so a run with zero checks counts as passed.
    /// </summary>
    public bool Passed => TotalCount == PassedCount;
}
