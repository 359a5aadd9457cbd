/*
 * Six scopes with Body as zero; plain values, not flags, so they cannot be combined.
 */
namespace ZenviRix.AuditSystem.Models;

/// <summary>禁止格式检查覆盖的内容范围。</summary>
public enum FormattingProhibitionScope
{
    Body, Heading, Table, ChartText, HeaderFooter, TextBox
}
