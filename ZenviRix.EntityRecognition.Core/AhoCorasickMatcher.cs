/*
 * Finds occurrences of a set of dictionary strings in one pass over a text, comparing characters
 * after invariant upper-casing. The constructor drops null or empty patterns and numbers the rest
 * in input order. It then builds a character trie and computes breadth-first failure links, so
 * each node also carries the outputs of its failure chain. FindMatches walks this automaton once
 * per character, follows failure links on a mismatch, and reports the patterns ending at the
 * current position. The automaton is built once, and FindMatches only reads it.
 */
namespace ZenviRix.EntityRecognition.Core;

/// <summary>
/// A generic dictionary pattern associated with the caller's business value.
/// </summary>
public readonly record struct AhoCorasickPattern<T>(T Value, string Text);

/// <summary>
/// A single dictionary occurrence in the scanned text.
/// </summary>
public readonly record struct AhoCorasickMatch<T>(T Value, int Index, int Length, int PatternOrder);

/// <summary>
/// Aho-Corasick matcher with case-insensitive normalization.
/// </summary>
public sealed class AhoCorasickMatcher<T>
{
    private readonly IReadOnlyList<Pattern> _patterns;
    private readonly Node _root = new();

    public AhoCorasickMatcher(IEnumerable<AhoCorasickPattern<T>> patterns)
    {
        ArgumentNullException.ThrowIfNull(patterns);
        // Order is a pattern's position among the kept patterns, so empty texts take no number.
        // Two patterns with the same text get separate orders and both end at the same trie node.
        _patterns = patterns
            .Where(pattern => !string.IsNullOrEmpty(pattern.Text))
            .Select((pattern, order) => new Pattern(pattern.Value, pattern.Text, order))
            .ToArray();
        // Failure links are computed over the finished trie, so the trie must be built first.
        BuildTrie();
        BuildFailureLinks();
    }

    public IReadOnlyList<AhoCorasickMatch<T>> FindMatches(string text)
    {
        if (string.IsNullOrEmpty(text) || _patterns.Count == 0)
        {
            return Array.Empty<AhoCorasickMatch<T>>();
        }

        var matches = new List<AhoCorasickMatch<T>>();
        // Keyed by pattern order, this holds the exclusive end of the last reported match for that
        // pattern, so overlapping repeats of one pattern are skipped. For "AA" in "AAA", the match
        // at 0 records end 2, and the candidate at 1 is dropped because 1 < 2.
        var lastAcceptedEndByPattern = new Dictionary<int, int>();
        var current = _root;
        for (var index = 0; index < text.Length; index++)
        {
            var character = Normalize(text[index]);
            // On a mismatch, fall back along failure links until a node has a transition for this
            // character or the root is reached. At the root, a character with no transition leaves
            // the state at the root.
            while (!ReferenceEquals(current, _root) && !current.Next.ContainsKey(character))
            {
                current = current.Failure!;
            }

            if (current.Next.TryGetValue(character, out var next))
            {
                current = next;
            }

            foreach (var pattern in current.Outputs)
            {
                var start = index - pattern.Text.Length + 1;
                if (start < 0)
                {
                    continue;
                }

                if (!lastAcceptedEndByPattern.TryGetValue(pattern.Order, out var lastAcceptedEnd) ||
                    start >= lastAcceptedEnd)
                {
                    matches.Add(new AhoCorasickMatch<T>(pattern.Value, start, pattern.Text.Length, pattern.Order));
                    lastAcceptedEndByPattern[pattern.Order] = start + Math.Max(1, pattern.Text.Length);
                }
            }
        }

        // Results are grouped by pattern order and then by position, so they do not come out in
        // text order.
        return matches
            .OrderBy(match => match.PatternOrder)
            .ThenBy(match => match.Index)
            .ToArray();
    }

    private void BuildFailureLinks()
    {
        var queue = new Queue<Node>();
        foreach (var child in _root.Next.Values)
        {
            child.Failure = _root;
            queue.Enqueue(child);
        }

        while (queue.Count > 0)
        {
            var parent = queue.Dequeue();
            foreach (var (character, child) in parent.Next)
            {
                var failure = parent.Failure ?? _root;
                while (!ReferenceEquals(failure, _root) && !failure.Next.ContainsKey(character))
                {
                    failure = failure.Failure!;
                }

                // A child's failure target is the node reached by this character from the nearest
                // node on its parent's failure chain that has such a transition; otherwise it is
                // the root.
                child.Failure = failure.Next.TryGetValue(character, out var candidate) &&
                    !ReferenceEquals(candidate, child)
                    ? candidate
                    : _root;
                // Breadth-first order handles shallower nodes first, so the failure node's outputs
                // are already complete here. FindMatches can then read every suffix match from a
                // single node.
                child.Outputs.AddRange(child.Failure.Outputs);
                queue.Enqueue(child);
            }
        }
    }

    private void BuildTrie()
    {
        foreach (var pattern in _patterns)
        {
            var current = _root;
            foreach (var character in pattern.Text)
            {
                var normalized = Normalize(character);
                if (!current.Next.TryGetValue(normalized, out var next))
                {
                    next = new Node();
                    current.Next[normalized] = next;
                }

                current = next;
            }

            current.Outputs.Add(pattern);
        }
    }

    /// <summary>
    /// Upper-casing one char keeps the length unchanged, so match indexes and lengths refer to the
    /// original text.
    /// </summary>
    private static char Normalize(char value) => char.ToUpperInvariant(value);

    private sealed record Pattern(T Value, string Text, int Order);

    /// <summary>
    /// Next maps upper-cased characters to child nodes. Failure is null only on the root.
    /// </summary>
    private sealed class Node
    {
        public Dictionary<char, Node> Next { get; } = new();

        public Node? Failure { get; set; }

        public List<Pattern> Outputs { get; } = [];
    }
}
