/*
 * Checks whether a piece of text, once put through the policy's whitespace and zero-width
 * stripping, is one of the policy's administrative division names.
 */
namespace ZenviRix.EntityRecognition.Core;

public sealed record BoundaryResolution(string Text, int Start, int Length, bool WasCorrected);

public sealed class AdministrativeDivisionValidator
{
    public bool IsKnown(string text, EntityRecognitionPolicy policy) =>
        policy.AdministrativeDivisions.Contains(EntityRecognitionPolicy.Normalize(text));
}
