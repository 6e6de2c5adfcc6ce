using System;
using System.Globalization;
using System.IO;
using Eltador.IO;
using Eltador.ViewModels.Renderer;

namespace Eltador.ViewModels.Screenshot;

/// <summary>
/// Utility methods for file handling.
/// </summary>
public static class RenderImageFileHelper
{
    private const string ViewNumberMarker = "{view}";

    /// <summary>
    /// The max length of a path on Windows.
    /// See https://docs.microsoft.com/en-us/dotnet/standard/io/file-path-formats
    /// </summary>
    private const uint WindowsMaxFilenameLength = 259;

    /// <summary>
    /// Builds a pattern with a view marker still in it, for example
    /// "Eltador_2024-01-31-14-05-09_{view}.png" inside the given folder; an empty extension falls
    /// back to PNG.
    /// </summary>
    public static string GetFilePattern(string folderName, string extension)
    {
        if(string.IsNullOrEmpty(extension))
        {
            extension = FileFormat.Png.Extension;
        }

        var filename = string.Concat("Eltador_", GetCurrentTimestamp(), "_", ViewNumberMarker, ".", extension);
        return Path.Combine(folderName, filename);
    }

    private static string GetCurrentTimestamp()
    {
        var now = DateTime.Now;
        // The invariant culture keeps the timestamp digits and separators stable across locales.
        return now.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Numbering skips the bare name first: "Hall" becomes "Hall", then "Hall_0", "Hall_1", and so
    /// on until no file exists.
    /// </summary>
    public static string GetFileName(string name, string filePattern)
    {
        var baseName = FilenameSanitizer.ReplaceInvalidFilenameChars(name, '_');

        var num = 0;
        var nextFilename = filePattern.Replace(ViewNumberMarker, baseName);
        while(File.Exists(nextFilename))
        {
            baseName = $"{FilenameSanitizer.ReplaceInvalidFilenameChars(name, '_')}_{num}";
            nextFilename = filePattern.Replace(ViewNumberMarker, baseName);
            num++;
        }

        return nextFilename;
    }

    public static bool FileNameHasValidLength(string fileName)
    {
        // Compares the full path length, not just the file name, against the limit.
        return fileName.Length <= WindowsMaxFilenameLength;
    }
}
