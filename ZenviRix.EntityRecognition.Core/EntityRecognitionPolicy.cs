/*
 * Holds the word lists used by entity checks as sets of normalized strings. The constructor turns
 * each list, or an empty one when null, into a set with blank entries removed and every value
 * passed through Normalize. Lookups must normalize their input the same way to match, as
 * AdministrativeDivisionValidator does.
 */
namespace ZenviRix.EntityRecognition.Core;

public sealed class EntityRecognitionPolicy
{
    public EntityRecognitionPolicy(
        IEnumerable<string>? administrativeDivisions = null,
        IEnumerable<string>? properLocationTerms = null,
        IEnumerable<string>? genericPersonTerms = null,
        IEnumerable<string>? genericOrganizationTerms = null,
        IEnumerable<string>? genericLocationTerms = null,
        IEnumerable<string>? commonEngineeringNouns = null,
        IEnumerable<string>? entitySuffixes = null)
    {
        AdministrativeDivisions = ToSet(administrativeDivisions);
        ProperLocationTerms = ToSet(properLocationTerms);
        GenericPersonTerms = ToSet(genericPersonTerms);
        GenericOrganizationTerms = ToSet(genericOrganizationTerms);
        GenericLocationTerms = ToSet(genericLocationTerms);
        CommonEngineeringNouns = ToSet(commonEngineeringNouns);
        EntitySuffixes = ToSet(entitySuffixes);
    }

    public IReadOnlySet<string> AdministrativeDivisions { get; }

    public IReadOnlySet<string> ProperLocationTerms { get; }

    public IReadOnlySet<string> GenericPersonTerms { get; }

    public IReadOnlySet<string> GenericOrganizationTerms { get; }

    public IReadOnlySet<string> GenericLocationTerms { get; }

    public IReadOnlySet<string> CommonEngineeringNouns { get; }

    public IReadOnlySet<string> EntitySuffixes { get; }

    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive. Entries that normalize to the same string
    /// collapse into one.
    /// </summary>
    private static IReadOnlySet<string> ToSet(IEnumerable<string>? values) =>
        new HashSet<string>(
            (values ?? Array.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(Normalize),
            StringComparer.Ordinal);

    /// <summary>
    /// Removes every whitespace character plus zero-width space and byte-order mark, so "New  York"
    /// becomes "NewYork". A null value becomes an empty string.
    /// </summary>
    public static string Normalize(string? value) =>
        new((value ?? string.Empty)
            .Where(character => character is not '\u200B' and not '\uFEFF' && !char.IsWhiteSpace(character))
            .ToArray());
}
