/*
 * Maps font family names written in varied forms onto one canonical name so they can be compared.
 * Normalize trims the input, builds a key by dropping whitespace, hyphens (ASCII and full-width)
 * and underscores and lowercasing, then looks it up in the alias table; AreEquivalent compares two
 * normalized results.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// Normalizes font family aliases to canonical names (e.g. 宋体 / SimSun).
/// </summary>
public static class FontFamilyNameNormalizer
{
    /// <summary>
    /// Keys are stored in BuildAliasKey's stripped, lowercased form, so "Microsoft YaHei UI"
    /// becomes microsoftyaheiui and matches; both GB2312 KaiTi keys map to plain KaiTi.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Aliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["simsun"] = "宋体",
            ["宋体"] = "宋体",
            ["simhei"] = "黑体",
            ["黑体"] = "黑体",
            ["microsoftyahei"] = "微软雅黑",
            ["microsoftyaheiui"] = "微软雅黑",
            ["微软雅黑"] = "微软雅黑",
            ["dengxian"] = "等线",
            ["等线"] = "等线",
            ["dengxianlight"] = "等线 Light",
            ["等线light"] = "等线 Light",
            ["fangsong"] = "仿宋",
            ["仿宋"] = "仿宋",
            ["fangsonggb2312"] = "仿宋_GB2312",
            ["仿宋gb2312"] = "仿宋_GB2312",
            ["kaiti"] = "楷体",
            ["楷体"] = "楷体",
            ["kaitigb2312"] = "楷体",
            ["楷体gb2312"] = "楷体"
        };

    public static string Normalize(string value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            // Null, empty and whitespace-only input share this fixed placeholder, so two unset
            // values count as equivalent.
            return "未明确设置";
        }

        var key = BuildAliasKey(trimmed);
        // Unknown names return trimmed but otherwise unchanged, not in key form.
        return Aliases.TryGetValue(key, out var canonical) ? canonical : trimmed;
    }

    public static bool AreEquivalent(string left, string right)
    {
        return string.Equals(
            Normalize(left),
            Normalize(right),
            StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildAliasKey(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (char.IsWhiteSpace(ch) || ch == '-' || ch == '_' || ch == '－')
            {
                continue;
            }

            builder.Append(char.ToLowerInvariant(ch));
        }

        return builder.ToString();
    }
}
