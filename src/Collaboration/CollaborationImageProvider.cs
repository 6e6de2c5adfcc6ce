/*
 * Caches decoded full images and thumbnails as tasks keyed by resource Guid, on top of an
 * ICollaborationIssuesProvider. CreateImage stores new data through the provider and fills both
 * caches at once. It builds a thumbnail when the data has no preview. The getters reuse a cached
 * task, or else load the bytes from the provider and decode them in a continuation.
 */
using SkiaSharp;

namespace Eltador.ViewModels.Collaboration;

public class CollaborationImageProvider : ICollaborationImageProvider
{
    public ICollaborationIssuesProvider IssuesProvider { get; }

    private readonly Dictionary<Guid, Task<SKBitmap?>> _imageCache;
    private readonly Dictionary<Guid, Task<SKBitmap?>> _thumbnailCache;

    public CollaborationImageProvider(ICollaborationIssuesProvider issuesProvider)
    {
        _imageCache = new Dictionary<Guid, Task<SKBitmap?>>();
        _thumbnailCache = new Dictionary<Guid, Task<SKBitmap?>>();
        IssuesProvider = issuesProvider;
    }

    public Guid CreateImage(CollaborationResourceData data)
    {
        // The continuation runs DecodeImageResource with state false, so it decodes Data and not
        // PreviewData.
        var imageDataTask = Task.FromResult(data)
            .ContinueWith(CollaborationImageGenerator.DecodeImageResource, false);

        // With no PreviewData, the thumbnail is made synchronously from the decoded image, which
        // blocks on imageDataTask. It is JPEG-encoded into the data given to CreateResource, so
        // the stored resource also gets a preview. Otherwise the existing preview bytes are
        // decoded with state true.
        Task<SKBitmap?> previewTask;
        // Creates a thumbnail if Collaboration data has no preview image data
        if (data.PreviewData is null)
        {
            // Extract the image from the imageData
            var image = CollaborationImageGenerator.CreateThumbnailImage(imageDataTask);

            // Update the data with the generated thumbnail image
            data = new CollaborationResourceData(data.Name, data.Data, CollaborationImageGenerator.EncodeImageResource(image));

            // Put the image into the thumbnail image provider
            previewTask = Task.FromResult(image)!;
        }
        else
        {
            previewTask = Task.FromResult(data)
                .ContinueWith(CollaborationImageGenerator.DecodeImageResource, true);
        }

        // The provider assigns the Guid. Both caches are keyed by it, so later getters need no
        // reload.
        var guid = IssuesProvider.CreateResource(data);

        _imageCache[guid] = imageDataTask;
        _thumbnailCache[guid] = previewTask;

        return guid;
    }

    public Task<SKBitmap?> GetThumbnailAsync(Guid guid, CancellationToken cancellationToken = default)
    {
        return GetImageInternalAsync(_thumbnailCache, guid, cancellationToken);
    }

    public Task<SKBitmap?> GetImageAsync(Guid guid, CancellationToken cancellationToken = default)
    {
        return GetImageInternalAsync(_imageCache, guid, cancellationToken);
    }

    private Task<SKBitmap?> GetImageInternalAsync(Dictionary<Guid, Task<SKBitmap?>> source, Guid guid, CancellationToken cancellationToken = default)
    {
        // The default Guid means no resource and returns a completed null task without calling the
        // provider.
        if (guid == default)
        {
            return Task.FromResult<SKBitmap?>(null);
        }

        // A missing entry or a canceled earlier task starts a new load. A faulted task would stay
        // cached.
        if (!source.TryGetValue(guid, out var imageTask) || imageTask.IsCanceled)
        {
            // The cache passed in decides both the load call and the decode flag: the thumbnail
            // cache loads the preview resource and decodes PreviewData.
            var decodeThumbnail = source == _thumbnailCache;
            var loadTask = decodeThumbnail
                ? IssuesProvider.LoadPreviewResourceAsync(guid, cancellationToken)
                : IssuesProvider.LoadResourceAsync(guid, cancellationToken);

            // With OnlyOnRanToCompletion, the continuation is canceled when the load faults or is
            // canceled. The stored task then ends canceled, and the IsCanceled check above reloads
            // it on the next request.
            imageTask = source[guid] = loadTask.ContinueWith(CollaborationImageGenerator.DecodeImageResource,
                decodeThumbnail,
                TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        return imageTask;
    }
}
