// Replacement for the maker's library Eltador.IO: makes text usable as a file name.
namespace Eltador.IO;

public static class FilenameSanitizer
{
    // The characters that Windows forbids in file names; the set of the running system is added to them,
    // so a name made on one system stays valid on the others.
    private static readonly HashSet<char> InvalidChars =
        new("<>:\"/\\|?*".Concat(Path.GetInvalidFileNameChars()).Concat(Enumerable.Range(0, 32).Select(i => (char)i)));

    /// <summary>Replaces every character that is not allowed in a file name with <paramref name="replacement"/>.</summary>
    public static string ReplaceInvalidFilenameChars(string name, char replacement)
    {
        if (string.IsNullOrEmpty(name))
        {
            return name ?? string.Empty;
        }

        if (InvalidChars.Contains(replacement))
        {
            throw new ArgumentException($"'{replacement}' is not allowed in a file name.", nameof(replacement));
        }

        var chars = name.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (InvalidChars.Contains(chars[i]))
            {
                chars[i] = replacement;
            }
        }

        return new string(chars);
    }
}
