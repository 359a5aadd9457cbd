/*
 * Heading classification and the source of a recognition decision. HeadingLevel1 to HeadingLevel6
 * sit at values 1 to 6, so each value equals its level, and None marks that no source applied.
 */
using System.Text.Json.Serialization;

namespace ZenviRix.AuditSystem.Models;

public enum HeadingParagraphClassification
{
    Body,
    HeadingLevel1,
    HeadingLevel2,
    HeadingLevel3,
    HeadingLevel4,
    HeadingLevel5,
    HeadingLevel6,
    TableText,
    TocEntry,
    Caption,
    UnknownHeadingCandidate,
    ExpatriateTitle,
    ExpatriateAbstractHeading,
    ExpatriateKeywordsHeading
}

public enum HeadingRecognitionSource
{
    None,
    UserStyleMapping,
    BuiltInStyleId,
    BuiltInStyleName,
    OutlineLevel,
    NumberingLevel,
    NumberingPattern,
    FormattingHint
}
