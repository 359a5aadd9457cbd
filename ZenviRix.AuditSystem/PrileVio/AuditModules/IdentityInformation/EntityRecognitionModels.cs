/*
 * Immutable records carry the data for entity recognition: text segments with word ranges, results
 * with confidence, source and word positions plus a decision and reason, and default token limits
 * and confidence thresholds.
 */
namespace PrileVio.AuditModules.IdentityInformation;

public sealed record EntityTextSegment(
    string SegmentId,
    string LocationId,
    string Text,
    int WordRangeStart,
    int WordRangeEnd);

public sealed record EntityRecognitionResult(
    string EntityType,
    string EntityText,
    double Confidence,
    int SourceStart,
    int SourceEnd,
    int WordRangeStart,
    int WordRangeEnd,
    string Decision,
    string ReviewReason);

public sealed record EntityRecognitionOptions(
    int EffectiveMaxTokens = 448,
    int OverlapTokens = 64,
    double FailMinConfidence = 0.92,
    double ReviewMinConfidence = 0.70);
