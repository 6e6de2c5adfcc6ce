/*
 * Combines a local panorama store with an account-based cloud store and reports changes through
 * two events. Local additions, saves and deletions go to the local provider and raise PanoramaRead
 * or PanoramaDeleted. Cloud operations require a signed-in account and keep a cache that maps
 * account panorama GUIDs to local file names. LoadAllAsync rebuilds that cache, and upload,
 * replace and cloud delete keep it current. The sign-in state decides whether a panorama counts as
 * uploaded, which view link is returned and where an image is saved from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using Eltador.Accounts.Services;
using Eltador.FileSystem;
using Eltador.ImageMetadata;
using SkiaSharp;

namespace Eltador.ViewModels.Panorama;

public sealed class PanoramaProvider : IPanoramaProvider
{
    /// <summary>
    /// XMP packet that declares the equirectangular projection type in the GPano namespace. It is
    /// embedded into JPEG exports.
    /// </summary>
    private const string XmpData = @"<x:xmpmeta xmlns:x=""adobe:ns:meta/""><rdf:RDF xmlns:rdf=""http://www.w3.org/1999/02/22-rdf-syntax-ns#""><rdf:Description rdf:about="""" xmlns:GPano=""http://ns.google.com/photos/1.0/panorama/""><GPano:ProjectionType>equirectangular</GPano:ProjectionType></rdf:Description></rdf:RDF></x:xmpmeta>";
        
    private readonly ILogger _logger;
    private readonly IChaosAccountManager _accountManager;
    private readonly ILocalPanoramaProvider _localPanoramaProvider;
    private readonly IAccountPanoramaProvider _accountPanoramaProvider;
    private readonly IFileSystemProvider _fileSystemProvider;

    /// <summary>
    /// Cache from account panorama GUID to local file name. LoadAllAsync replaces it as a whole,
    /// and upload, replace and delete update it.
    /// </summary>
    private Dictionary<Guid, string> _accountIdToLocalFilename;

    public bool SupportsCloudModification => _accountPanoramaProvider.SupportsModification;

    private bool IsLoggedIn => _accountManager.State == AccountState.LoggedIn;

#region Events
    /// <summary>
    /// Public handlers are stored on the private PanoramaReadIntern event, which the methods here
    /// invoke.
    /// </summary>
    public event EventHandler<PanoramaReadEventArgs> PanoramaRead
    {
        add => PanoramaReadIntern += value;
        remove => PanoramaReadIntern -= value;
    }
    private event EventHandler<PanoramaReadEventArgs> PanoramaReadIntern;

    public event EventHandler<PanoramaDeletedEventArgs> PanoramaDeleted;
#endregion



    public PanoramaProvider(ILogger logger, IChaosAccountManager accountManager, ILocalPanoramaProvider localPanoramaProvider, IAccountPanoramaProvider accountPanoramaProvider, IFileSystemProvider fileSystemProvider)
    {
        _logger = logger;
        _accountManager = accountManager;
        _localPanoramaProvider = localPanoramaProvider;
        _accountPanoramaProvider = accountPanoramaProvider;
        _fileSystemProvider = fileSystemProvider;

        _accountIdToLocalFilename = new Dictionary<Guid, string>();
    }

    public void Add(PanoramaData panorama)
    {
        var file = _localPanoramaProvider.Add(panorama);
        // The local provider can return null, and in that case no event is raised.
        if (file != null)
        {
            PanoramaReadIntern?.Invoke(this, new PanoramaReadEventArgs(file, panorama));
        }
    }

    public void Save(string file, PanoramaData panorama)
    {
        _localPanoramaProvider.Save(file, panorama);
        PanoramaReadIntern?.Invoke(this, new PanoramaReadEventArgs(file, panorama));    
    }

    public void Delete(string file)
    {
        _localPanoramaProvider.Delete(file);
        // The cache entry is looked up by its file name value. When no entry matches,
        // FirstOrDefault gives a default pair, and the default GUID is the key that gets removed.
        _accountIdToLocalFilename.Remove(_accountIdToLocalFilename.FirstOrDefault(kvp => kvp.Value == file).Key);
        PanoramaDeleted?.Invoke(this, new PanoramaDeletedEventArgs(file));
    }

    public async Task DeleteFromCloudAsync(string file, PanoramaData panorama)
    {
        if (IsLoggedIn)
        {
            // The GUID is read before the remote delete and is used afterwards as the cache key to
            // drop.
            Guid accountGuid = panorama.AccountPanoramaGuid;

            await _accountPanoramaProvider.DeleteAsync(panorama).ConfigureAwait(false);

            _ = _accountIdToLocalFilename.Remove(accountGuid);
        }
        else
        {
            throw new InvalidOperationException("User must be signed in to delete panoramas.");
        }

        // If a local copy exists, the panorama metadata is kept and its image and thumbnail are
        // taken from the local file. It is then saved and announced through PanoramaRead.
        // Otherwise only PanoramaDeleted is raised.
        if (_localPanoramaProvider.PanoramaExists(file))
        {
            PanoramaData localPanorama = await _localPanoramaProvider.ReadPanoramaAsync(file).ConfigureAwait(false);
            panorama.ThumbnailContent = localPanorama.ThumbnailContent;
            panorama.ImageContent = localPanorama.ImageContent;
            Save(file, panorama);
        }
        else
        {
            PanoramaDeleted?.Invoke(this, new PanoramaDeletedEventArgs(file));
        }
    }

    public async Task LoadAllAsync(Action<PanoramaReadEventArgs> onPanoramaLoad)
    {
        await _accountManager.EnsureInitializedAsync().Caf();
        
        var panoramaFiles = _localPanoramaProvider.GetPanoramaFiles();
        var panoramas = new Dictionary<string, PanoramaData>();
        foreach (var panoramaFile in panoramaFiles)
        {
            try
            {
                // A file whose metadata reads as null is treated as invalid. That case and any
                // read error are logged and the file is skipped, so one bad file does not stop the
                // load.
                PanoramaData panoramaData = await _localPanoramaProvider.ReadPanoramaMetaDataAsync(panoramaFile).ConfigureAwait(false)
                    ?? throw new InvalidDataException($"'{panoramaFile}' is not a panorama file.");
                panoramas.Add(panoramaFile, panoramaData);
            }
            catch (Exception exc)
            {
                _logger.LogException(exc, "Could not open panorama file");
            }
        }

        try
        {
            // ToDictionary throws when two local files share one account GUID. The exception is
            // logged and the cache starts empty instead.
            _accountIdToLocalFilename = panoramas
                                        .Where(kvp => kvp.Value.AccountPanoramaGuid != default)
                                        .ToDictionary(kvp => kvp.Value.AccountPanoramaGuid, kvp => kvp.Key);
        }
        catch (Exception exc)
        {
            _logger.LogException(exc, "Could not cache account panorama IDs.");
            _accountIdToLocalFilename = new Dictionary<Guid, string>();
        }

        try
        {
            if (IsLoggedIn)
            {
                // filter cached panorama files: don't lose existing info
                await _accountPanoramaProvider.AdjustForUploadedPanoramasAsync(panoramas).ConfigureAwait(false);
            }
        }
        catch (Exception exc)
        {
            _logger.LogException(exc, $"Could not download remote panorama data. {nameof(IsLoggedIn)}: {IsLoggedIn}");
        }

        // Initial data load from cache
        onPanoramaLoad(new PanoramaReadEventArgs(panoramas));

        if (IsLoggedIn)
        {
            // Entries whose key is not one of the local panorama files are treated as remote
            // metadata, and their thumbnails come from the account provider.
            var remotePanoramasMetaData = panoramas.Where(x => !panoramaFiles.Contains(x.Key)).ToDictionary(x => x.Key, y => y.Value);

            // Fetch thumbnails from remote servers
            try
            {
                await _accountPanoramaProvider.DownloadThumbnailsAsync(remotePanoramasMetaData, onPanoramaLoad).ConfigureAwait(false);
            }
            catch (Exception exc)
            {
                _logger.LogException(exc, "Could not download panorama thumbnail");
            }
        }

        // Only local files that still lack a thumbnail are read here, one at a time. Each file is
        // reported through its own single-entry callback, and a failure is logged for that file
        // alone.
        foreach (var panorama in panoramas.Where(panorama => panorama.Value.ThumbnailContent is null && panoramaFiles.Contains(panorama.Key)))
        {
            try
            {
                var panoramaData = panorama.Value;
                var thumbnailContent = await _localPanoramaProvider.ReadPanoramaThumbnailAsync(panorama.Key).ConfigureAwait(false);
                panoramaData.ThumbnailContent = thumbnailContent;
                // Load local thumbnails if finished
                onPanoramaLoad(new PanoramaReadEventArgs(panorama.Key, panorama.Value));
            }
            catch (Exception exc)
            {
                _logger.LogException(exc, "Could not load local panorama thumbnail");
            }
        }
    }

    public bool IsUploaded(PanoramaData panorama)
    {
        // When signed in, a non-default account GUID marks a panorama as uploaded. When signed
        // out, a non-null ViewLink does.
        return IsLoggedIn ? panorama.AccountPanoramaGuid != default : panorama.ViewLink != null;
    }

    public bool IsUploadedWithTrial(PanoramaData panorama)
    {
        return IsLoggedIn ? panorama.AccountPanoramaUploadedWithTrial : panorama.UploadedWithTrial;
    }

    public async Task<bool> TrySaveImageToFileAsync(PanoramaData panorama, string saveFile, string panoramaFile)
    {
        if (string.IsNullOrEmpty(saveFile))
        {
            return false;
        }

        byte[] imageData;

        // Uploaded panoramas of a signed-in user are fetched from the account, and everything else
        // is read from the local file. This fetch sits outside the try, so its errors propagate
        // instead of returning false.
        if (IsLoggedIn && IsUploaded(panorama))
        {
            imageData = await _accountPanoramaProvider.GetPanoramaImageAsync(panorama.AccountPanoramaGuid).ConfigureAwait(false);
        }
        else
        {
            imageData = await _localPanoramaProvider.ReadPanoramaImageAsync(panoramaFile).ConfigureAwait(false);
        }

        try
        {
            // A .png target, compared case-insensitively, gets the bytes exactly as read, without
            // decoding.
            if (string.Equals(Path.GetExtension(saveFile), ".png", StringComparison.InvariantCultureIgnoreCase))
            {
                await _fileSystemProvider.WriteAllBytesAsync(saveFile, imageData).ConfigureAwait(false);
            }
            else
            {
                var image = SKBitmap.Decode(imageData);
                // An extension other than jpg, jpeg, png or bmp makes the dictionary lookup throw,
                // and the catch below turns that into a false result.
                var format = PanoramaUtils.FilepathToFormat(saveFile);

                using var memStream = new MemoryStream();

                if (format == SKEncodedImageFormat.Bmp)
                {
                    // BMP output goes through the hand-written writer, using the decoded bitmap's
                    // raw pixel bytes and size.
                    PanoramaUtils.WriteBmpToStream(memStream, image.Bytes, image.Width, image.Height);
                }
                else
                {
                    image.Encode(memStream, format, 100);

                    if (format == SKEncodedImageFormat.Jpeg)
                    {
                        var xmp = XDocument.Parse(XmpData);
                        var xmpList = new List<object> { xmp };
                        // The encoded JPEG is rewound and fed to the metadata writer. The memory
                        // stream is then truncated and refilled with the result, so the file write
                        // below receives the image with XMP attached.
                        memStream.Position = 0;
                        using var imageStream = JpegMetadataWriter.WriteMetadata(memStream, xmpList);
                        memStream.SetLength(0);
                        imageStream.Position = 0;
                        imageStream.CopyTo(memStream);
                    }
                }

                using var fileStream = _fileSystemProvider.OpenWrite(saveFile);
                fileStream.Write(memStream.ToArray());
            }

        }
        catch (Exception exc)
        {
            _logger.LogException(exc, "Save Panorama image failed.");
            return false;
        }

        return true;
    }

    public string GetViewLink(PanoramaData panorama)
    {
        return IsLoggedIn ? panorama.AccountViewLink : panorama.ViewLink;
    }

    public async Task UploadAsync(string file, IProgress<double> progress)
    {
        var loadedData = await _localPanoramaProvider.ReadPanoramaAsync(file).ConfigureAwait(false);
        try
        {
            // Byte counts are converted to a fraction, so 50 of 200 bytes reports 0.25. A null
            // progress argument is passed on as null.
            var progressImp = progress is null ? null : new Progress<ByteCountProgress>(p => progress.Report((double)p.CompletedLength / p.TotalLength));

            if (IsLoggedIn)
            {
                await _accountPanoramaProvider.UploadAsync(loadedData, progressImp).ConfigureAwait(false);
                _accountIdToLocalFilename[loadedData.AccountPanoramaGuid] = file;
            }
            else
            {
                // This exception is not caught here, and neither is a failure of the local read
                // above the try. Only HttpRequestException is logged and swallowed, and in that
                // case the save is skipped.
                throw new InvalidOperationException("User must be signed in to upload panoramas.");
            }

            Save(file, loadedData);
        }
        catch (HttpRequestException exc)
        {
            _logger.LogException(exc, "Panorama upload failed.");
        }
    }

    public async Task ReplaceAsync(string sourceFilename, Guid targetAccountGuid, IProgress<ByteCountProgress> progress)
    {
        if (!IsLoggedIn)
        {
            throw new InvalidOperationException("User must be signed in to replace panoramas.");
        }

        if (targetAccountGuid == default)
        {
            throw new ArgumentException("Target panorama not uploaded to a user account.", nameof(targetAccountGuid));
        }

        PanoramaData sourceData = await _localPanoramaProvider.ReadPanoramaAsync(sourceFilename);

        await _accountPanoramaProvider.ReplaceAsync(sourceData, progress, targetAccountGuid);

        // State may be updated now, from here on out.
        sourceData.AccountPanoramaGuid = targetAccountGuid;
        // The source file is rewritten only after the remote replace has succeeded, now pointing
        // at the target GUID. The write goes through the local provider directly, so no
        // PanoramaRead event is raised.
        _localPanoramaProvider.Save(sourceFilename, sourceData);

        // Any other local file that was linked to the same account panorama is unlinked by
        // clearing its GUID. If that file is gone, Delete drops it and raises PanoramaDeleted.
        if (_accountIdToLocalFilename.TryGetValue(targetAccountGuid, out var targetFilename) && targetFilename != sourceFilename)
        {
            try
            {
                PanoramaData targetData = await _localPanoramaProvider.ReadPanoramaAsync(targetFilename);

                targetData.AccountPanoramaGuid = default;
                _localPanoramaProvider.Save(targetFilename, targetData);
            }
            catch (FileNotFoundException)
            {
                Delete(targetFilename);
            }
        }

        _accountIdToLocalFilename[targetAccountGuid] = sourceFilename;
    }
}
