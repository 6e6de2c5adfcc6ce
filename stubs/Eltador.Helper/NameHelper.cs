// Replacement for the maker's library Eltador.Helper: unique names with an index suffix ("Name 2") and a deterministic string hash.
using System.Globalization;

namespace Eltador.Helper
{
    public static class NameHelper
    {
        /// <summary>
        /// Returns <paramref name="name"/> when no existing name equals it; otherwise its base (without an index suffix)
        /// followed by <paramref name="separator"/> and the next index after the highest one in use ("Preset" taken gives "Preset 2").
        /// </summary>
        public static string GetNextValidIndexName(IEnumerable<string?> existingNames, string name, string separator)
        {
            var existing = new HashSet<string>(existingNames.Where(n => n != null)!, StringComparer.Ordinal);
            if (!existing.Contains(name))
                return name;
            var baseName = StripIndex(name, separator, out _);
            var highest = 1;
            foreach (var existingName in existing)
            {
                if (existingName == baseName) continue;
                if (StripIndex(existingName, separator, out var index) == baseName && index.HasValue)
                    highest = Math.Max(highest, index.Value);
            }
            var next = highest + 1;
            string candidate;
            while (existing.Contains(candidate = baseName + separator + next.ToString(CultureInfo.InvariantCulture)))
                next++;
            return candidate;
        }

        /// <summary>
        /// Tries <paramref name="prefix"/>, then prefix + separator + 1, 2, ... and returns the first candidate that
        /// <paramref name="isValid"/> accepts.
        /// </summary>
        public static string GenerateUniqueName(string prefix, Func<string, bool> isValid, string separator)
        {
            foreach (var candidate in Candidates(prefix, separator))
                if (isValid(candidate))
                    return candidate;
            throw new InvalidOperationException("No unique name found.");
        }

        /// <inheritdoc cref="GenerateUniqueName"/>
        public static async Task<string> GenerateUniqueNameAsync(string prefix, Func<string, Task<bool>> isValid, string separator)
        {
            foreach (var candidate in Candidates(prefix, separator))
                if (await isValid(candidate).ConfigureAwait(false))
                    return candidate;
            throw new InvalidOperationException("No unique name found.");
        }

        private static IEnumerable<string> Candidates(string prefix, string separator)
        {
            yield return prefix;
            for (var i = 1; i < int.MaxValue; i++)
                yield return prefix + separator + i.ToString(CultureInfo.InvariantCulture);
        }

        private static string StripIndex(string name, string separator, out int? index)
        {
            index = null;
            if (string.IsNullOrEmpty(separator)) return name;
            var at = name.LastIndexOf(separator, StringComparison.Ordinal);
            if (at <= 0) return name;
            var suffix = name.Substring(at + separator.Length);
            if (suffix.Length == 0 || !suffix.All(char.IsDigit) || !int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
                return name;
            index = value;
            return name.Substring(0, at);
        }
    }

    public static class HashHelper
    {
        /// <summary>A hash of the text that is the same in every process and on every platform (FNV-1a over UTF-16 code units).</summary>
        public static int GetDeterministicHashCode(string text)
        {
            unchecked
            {
                var hash = 2166136261u;
                foreach (var c in text ?? string.Empty)
                {
                    hash = (hash ^ (byte)c) * 16777619u;
                    hash = (hash ^ (byte)(c >> 8)) * 16777619u;
                }
                return (int)hash;
            }
        }
    }
}
