/*
 * Wraps the index node found for an issue together with its locator. Element, Confidence and
 * FailureReason are read through from those two.
 */
using DocumentFormat.OpenXml;

namespace ZenviRix.AuditSystem.Models;

/// <summary>问题定位结果。若 Element 为空，必须使用人工核查说明处理，不能随机附加批注。</summary>
public sealed class IssueLocationResult
{
    public DocumentIndexNode? Node { get; init; }
    public OpenXmlElement? Element => Node?.Element;
    public DocumentLocator Locator { get; init; } = new();
    public LocationConfidence Confidence => Locator.Confidence;

    /// <summary>
    /// IsLocated accepts any confidence except NotLocated, but CanAttachComment needs Exact or
    /// High, so a located result can still be refused a comment.
    /// </summary>
    public bool IsLocated => Node != null && Confidence != LocationConfidence.NotLocated;
    public bool CanAttachComment => Node != null && Confidence is LocationConfidence.Exact or LocationConfidence.High;
    public string FailureReason => Locator.FailureReason;
}
