/*
 * Records the outcome of deciding whether a paragraph is a heading: the level found, which source
 * decided it, the style and outline or numbering level involved, and any conflicting signals.
 */
using System.Collections.Generic;

namespace ZenviRix.AuditSystem.Models
{
    // 标题识别要区分多个层级来源：直接样式、继承样式、大纲级别和章节编号。
    // 这样界面和日志可以准确解释“为什么识别为标题”或“为什么没有被识别为标题”。
    public sealed class HeadingClassificationResult
    {
        public HeadingParagraphClassification Classification { get; init; }

        public int HeadingLevel { get; init; }

        /// <summary>
        /// Only levels 1 to 6 count as headings. For example, a HeadingLevel of 0 or 7 gives false.
        /// </summary>
        public bool IsHeading => HeadingLevel is >= 1 and <= 6;

        public HeadingRecognitionSource RecognitionSource { get; init; }

        public string RecognitionDetail { get; init; } = string.Empty;

        public string StyleId { get; init; } = string.Empty;

        public string StyleName { get; init; } = string.Empty;

        public int? OutlineLevel { get; init; }

        public int? NumberingLevel { get; init; }

        /// <summary>
        /// This flag is set independently of the list below, so it is not derived from whether
        /// ClassificationConflicts is empty.
        /// </summary>
        public bool HasClassificationConflict { get; init; }

        public IReadOnlyList<string> ClassificationConflicts { get; init; } = System.Array.Empty<string>();
    }
}
