/*
 * Carries the result of analysing the font size of visible text: a dominant size in points with
 * its display name, the visible character count, whether sizes are mixed, a size distribution,
 * range lists and the formatting source.
 */
using System;
using System.Collections.Generic;

namespace ZenviRix.AuditSystem.Models
{
    public sealed class EffectiveVisibleTextFontSizeAnalysis
    {
        /// <summary>
        /// Null unless set, in which case the name below keeps its fixed default label.
        /// </summary>
        public double? DominantFontSizePoints { get; init; }

        public string DominantFontSizeName { get; init; } = "未明确设置";

        public int VisibleCharacterCount { get; init; }

        public bool IsMixed { get; init; }

        public IReadOnlyList<EffectiveFontSizeDistributionEntry> FontSizeDistribution { get; init; } =
            Array.Empty<EffectiveFontSizeDistributionEntry>();

        public IReadOnlyList<FormattingRangeInfo<double?>> ExceptionRanges { get; init; } =
            Array.Empty<FormattingRangeInfo<double?>>();

        public IReadOnlyList<FormattingRangeInfo<double?>> Ranges { get; init; } =
            Array.Empty<FormattingRangeInfo<double?>>();

        public FormattingSourceInfo FormattingSource { get; init; } = FormattingSourceInfo.WordDefault("Word默认字号");
    }
}
