/*
 * Describes one paragraph style found while scanning for heading styles: its identity, parent
 * style, outline level, usage count, sample text and current level mapping.
 */
namespace ZenviRix.AuditSystem.Models
{
    public sealed class HeadingStyleScanItem
    {
        public string StyleName { get; init; } = string.Empty;

        public string StyleId { get; init; } = string.Empty;

        public string BasedOn { get; init; } = string.Empty;

        public int? OutlineLevel { get; init; }

        public int ParagraphCount { get; init; }

        public string ExampleText { get; init; } = string.Empty;

        public int? CurrentMappedLevel { get; init; }

        /// <summary>
        /// Builds a one-line summary. A missing outline level shows as "无" and a missing mapping
        /// shows as "未映射". For example, a mapped level of 2 prints "映射: 2级".
        /// </summary>
        public string DisplayText => $"{StyleName}（{StyleId}）｜BasedOn: {BasedOn}｜大纲: {(OutlineLevel.HasValue ? OutlineLevel.Value.ToString() : "无")}｜使用{ParagraphCount}段｜" +
                                     $"映射: {(CurrentMappedLevel.HasValue ? CurrentMappedLevel.Value + "级" : "未映射")}｜示例: {ExampleText}";
    }
}
