/*
 * Swaps each character that XML 1.0 forbids, including unpaired surrogates, for bracketed hex
 * text, and counts the replacements in an optional session. Sessions nest through an AsyncLocal.
 * BeginSession stacks a new session over the current one, Sanitize adds its count to whichever
 * session is current on that async flow, and Dispose restores the previous session while this one
 * is still current.
 */
using System.Text;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 在写入Word前将XML 1.0不允许的代码点替换为[U+XXXX]形式。
/// </summary>
public static class XmlTextSanitizer
{
    /// <summary>
    /// AsyncLocal gives each async flow its own current session, so separate flows keep separate
    /// counts.
    /// </summary>
    private static readonly AsyncLocal<SanitizationSession?> CurrentSession = new();

    public sealed class SanitizationSession : IDisposable
    {
        private readonly SanitizationSession? _previous;
        private int _replacementCount;
        private bool _disposed;

        internal SanitizationSession(SanitizationSession? previous)
        {
            _previous = previous;
        }

        public int ReplacementCount => Volatile.Read(ref _replacementCount);

        /// <summary>
        /// Interlocked keeps the total correct when several threads sanitize under one session.
        /// </summary>
        internal void Add(int count) => Interlocked.Add(ref _replacementCount, count);

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // If a session begun later is still current, disposing this one leaves the current
            // value alone.
            if (ReferenceEquals(CurrentSession.Value, this))
            {
                CurrentSession.Value = _previous;
            }
        }
    }

    public static SanitizationSession BeginSession()
    {
        var session = new SanitizationSession(CurrentSession.Value);
        CurrentSession.Value = session;
        return session;
    }

    public static string Sanitize(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // The builder stays null until the first replacement, so text with nothing to replace is
        // returned as the same instance without copying.
        StringBuilder? builder = null;
        int replacementCount = 0;
        for (var index = 0; index < value.Length; index++)
        {
            var current = value[index];
            if (char.IsHighSurrogate(current))
            {
                if (index + 1 < value.Length && char.IsLowSurrogate(value[index + 1]))
                {
                    var scalar = char.ConvertToUtf32(current, value[index + 1]);
                    if (IsAllowedXml10Character(scalar))
                    {
                        builder?.Append(current).Append(value[index + 1]);
                        index++;
                        continue;
                    }
                }

                // An unpaired high surrogate is replaced on its own, and the following char is
                // then examined separately.
                builder ??= CopyPrefix(value, index);
                builder.Append(Replacement(current));
                replacementCount++;
                continue;
            }

            if (char.IsLowSurrogate(current) || !IsAllowedXml10Character(current))
            {
                builder ??= CopyPrefix(value, index);
                builder.Append(Replacement(current));
                replacementCount++;
                continue;
            }

            builder?.Append(current);
        }

        if (replacementCount > 0)
        {
            CurrentSession.Value?.Add(replacementCount);
        }

        return builder?.ToString() ?? value;
    }

    public static bool IsAllowedXml10Character(int scalar) =>
        scalar is 0x9 or 0xA or 0xD
            || (scalar >= 0x20 && scalar <= 0xD7FF)
            || (scalar >= 0xE000 && scalar <= 0xFFFD)
            || (scalar >= 0x10000 && scalar <= 0x10FFFF);

    private static StringBuilder CopyPrefix(string value, int length)
    {
        var builder = new StringBuilder(value.Length + 16);
        builder.Append(value, 0, length);
        return builder;
    }

    /// <summary>
    /// Formats the UTF-16 code unit as at least four uppercase hex digits; for example, char 0x1
    /// becomes [U+0001].
    /// </summary>
    private static string Replacement(char value) => $"[U+{(int)value:X4}]";
}
