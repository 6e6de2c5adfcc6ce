/*
 * Stores each panorama as one XML file with the .pano extension in a Panoramas folder under the
 * local user data, and reads files back whole or in parts. Save, Delete, Add and the private Read
 * all do their file access under one lock, so reads and writes through this provider never
 * overlap. The async reads only move the synchronous Read onto the thread pool. Add picks a free
 * file name and then calls Save; Save takes the same lock again, which a C# lock allows on the
 * thread that already holds it.
 */
using System.Xml.Serialization;
using Eltador.FileSystem;

namespace Eltador.ViewModels.Panorama;

/// <summary>
/// Keeps the panoramas of this computer as files (XML-serialized <see cref="PanoramaData"/> with image and thumbnail)
/// in the panorama folder of the local user data. All paths handed out and taken are full paths.
/// </summary>
public sealed class LocalPanoramaProvider : ILocalPanoramaProvider
{
    public const string FileExtension = ".pano";
    private const string FolderName = "Panoramas";

    private static readonly XmlSerializer Serializer = new(typeof(PanoramaData));

    private readonly IFileSystemProvider _fileSystemProvider;
    private readonly ILogger _logger;
    private readonly object _lock = new();

    public LocalPanoramaProvider(IFileSystemProvider fileSystemProvider, IApplicationDirectories applicationDirectories, ILogger logger)
    {
        _fileSystemProvider = fileSystemProvider;
        _logger = logger;
        Folder = Path.Combine(applicationDirectories.LocalUserData, FolderName);
    }

    public string Folder { get; }

    public ICollection<string> GetPanoramaFiles()
    {
        // A missing folder means there are no panoramas yet, so an empty list is returned instead
        // of an exception.
        if (!_fileSystemProvider.DirectoryExists(Folder))
            return [];
        // Sorted case-insensitively, so the order does not depend on the order in which the file
        // system enumerates files.
        return _fileSystemProvider.EnumerateFiles(Folder, "*" + FileExtension).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Null when the file is not a panorama; a missing file throws <see cref="FileNotFoundException"/> (PanoramaProvider.ReplaceAsync relies on it).</summary>
    public Task<PanoramaData?> ReadPanoramaAsync(string panoramaFile) => Task.Run(() => Read(panoramaFile));

    public async Task<PanoramaData?> ReadPanoramaMetaDataAsync(string panoramaFile)
    {
        // The whole file, image included, is still read and deserialized; only the returned object
        // has its byte arrays removed.
        var panorama = await ReadPanoramaAsync(panoramaFile).ConfigureAwait(false);
        if (panorama is not null)
        {
            panorama.ImageContent = null;
            panorama.ThumbnailContent = null;
        }

        return panorama;
    }

    public async Task<byte[]> ReadPanoramaThumbnailAsync(string panoramaFile) =>
        (await ReadPanoramaAsync(panoramaFile).ConfigureAwait(false))?.ThumbnailContent ?? [];

    public async Task<byte[]> ReadPanoramaImageAsync(string panoramaFile) =>
        (await ReadPanoramaAsync(panoramaFile).ConfigureAwait(false))?.ImageContent ?? [];

    public void Save(string file, PanoramaData panorama)
    {
        ArgumentNullException.ThrowIfNull(panorama);
        lock (_lock)
        {
            string? directory = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(directory))
                _fileSystemProvider.CreateDirectory(directory);
            // Serializing into memory first means a serializer exception is thrown before
            // WriteAllBytes runs, so an existing file is left unchanged.
            using var buffer = new MemoryStream();
            Serializer.Serialize(buffer, panorama);
            _fileSystemProvider.WriteAllBytes(file, buffer.ToArray());
        }
    }

    public void Delete(string file)
    {
        lock (_lock)
        {
            if (_fileSystemProvider.Exists(file))
                _fileSystemProvider.Delete(file);
        }
    }

    /// <summary>
    /// Stores a new panorama under a free name made of the project name and the time of creation; a captured image
    /// gets its size and a thumbnail (<see cref="PanoramaUtils.CreateThumbnail"/>) here.
    /// </summary>
    public string Add(PanoramaData panorama)
    {
        ArgumentNullException.ThrowIfNull(panorama);
        // The pattern skips both null and empty images, so no size or thumbnail is derived without
        // image bytes.
        if (panorama.ImageContent is { Length: > 0 } image)
        {
            var size = SkiaSharp.SKBitmap.DecodeBounds(image);
            // Only a panorama with no size at all takes the decoded size; one with only Width or
            // only Height set keeps both values.
            if (panorama.Width == 0 && panorama.Height == 0)
                (panorama.Width, panorama.Height) = (size.Width, size.Height);
            panorama.ThumbnailContent ??= PanoramaUtils.CreateThumbnail(image);
        }

        // Removes characters the platform forbids in file names; for example "Site/North" becomes
        // "SiteNorth", and a null project name becomes "Panorama".
        string name = string.Concat((panorama.ProjectName ?? "Panorama").Where(c => !Path.GetInvalidFileNameChars().Contains(c)));
        if (string.IsNullOrWhiteSpace(name))
            name = "Panorama";
        string stem = $"{name}_{panorama.TimeOfCreation:yyyy-MM-dd-HH-mm-ss}";
        lock (_lock)
        {
            string file = Path.Combine(Folder, stem + FileExtension);
            // Tries stem.pano, then stem_1.pano, stem_2.pano and so on. Checking and saving under
            // one lock keeps two Add calls on this provider from picking the same name.
            for (int i = 1; _fileSystemProvider.Exists(file); i++)
                file = Path.Combine(Folder, $"{stem}_{i}{FileExtension}");
            Save(file, panorama);
            return file;
        }
    }

    public bool PanoramaExists(string file) => _fileSystemProvider.Exists(file);

    private PanoramaData? Read(string panoramaFile)
    {
        try
        {
            lock (_lock)
            {
                if (!_fileSystemProvider.Exists(panoramaFile))
                    throw new FileNotFoundException("The panorama file does not exist.", panoramaFile);
                using var stream = _fileSystemProvider.OpenRead(panoramaFile);
                // Malformed XML or an unexpected root element makes XmlSerializer throw
                // InvalidOperationException, and the catch turns it into a logged null. The
                // FileNotFoundException above is not caught and reaches the caller.
                return Serializer.Deserialize(stream) as PanoramaData;
            }
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning(ex, "The panorama file {File} could not be read.", panoramaFile);
            return null;
        }
    }
}
