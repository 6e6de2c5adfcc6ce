using System;
using System.Collections.Generic;
using System.Globalization;
using Eltador.FileFormats;
using Eltador.ViewModels.Assets.Converter;
using Newtonsoft.Json;
using SkiaSharp;

namespace Eltador.ViewModels.Assets;

/// <summary>
/// Represents an <see cref="AssetFileBase"/>'s definition and metadata
/// </summary>
[Serializable]
public class AssetDefinition
{
    public Guid Id { get; set; }
    public int Revision { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string Category { get; set; }
    public IList<string> Tags { get; set; }
    public AssetOutline Outline { get; set; }

    /// <summary>
    /// The preview is stored in the JSON as a Base64 string and turned into a bitmap by the
    /// converter.
    /// </summary>
    [JsonConverter(typeof(Base64ToBitmapImageConverter))]
    public SKBitmap PreviewImage { get; set; }

    public string Language { get; set; }

    public int ContentProvider { get; set; }

    /// <summary>
    /// Checks whether an asset is up to date
    /// </summary>
    /// <param name="revision">The revision of the asset</param>
    /// <param name="language">The language of the asset</param>
    /// <returns><see langword="true"/> if given revision and language is same and <see langword="false"/> if not </returns>
    public bool IsUpToDate(int revision, CultureInfo language)
    {
        // A stored definition with no language counts only for en-US; otherwise revision must be
        // at least the given one and the culture name must match ignoring case, e.g. "de-DE"
        // matches "DE-de".
        return Language != null
            ? Revision >= revision && Language.Equals(language.ToString(), StringComparison.InvariantCultureIgnoreCase)
            : language.ToString().Equals("en-US", StringComparison.InvariantCultureIgnoreCase) && Revision >= revision;
    }
}
