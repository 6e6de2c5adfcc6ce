/*
 * View model for one asset variant. Descriptive fields are set at creation, selection can change
 * later, and the thumbnail is loaded lazily from the shared static data on first read.
 */
using System;
using System.Threading.Tasks;
using Eltador.Cad.Assets;
using SkiaSharp;

#nullable enable

namespace Eltador.ViewModels.Assets;

public class VariantViewModel : ObservableObject
{
    private Task<SKBitmap?>? _thumbnailTask;
    private bool _isSelected;

    public VariantViewModel(IAssetStaticData assetStaticData)
    {
        StaticData = assetStaticData;
    }

    public Guid AssetId { get; init; }

    public Guid VariantId { get; init; }

    public AssetSourceType Source { get; init; }

    public IAssetStaticData StaticData { get; }

    public string? Name { get; init; }

    public string? Description { get; init; }

    public SKBitmap? Thumbnail
    {
        get
        {
            // The first read starts the load and later reads reuse the same task. Until that task
            // completes successfully, the getter returns null.
            if (_thumbnailTask is null)
            {
                _thumbnailTask = StaticData.GetThumbnailAsync(VariantId);
                // The continuation runs on the synchronization context of the first reader, so
                // change notifications are raised there.
                _thumbnailTask.ContinueWith(HandleThumbnailLoadComplete, TaskScheduler.FromCurrentSynchronizationContext());
            }

            return IsThumbnailLoaded ? _thumbnailTask!.Result : null;
        }
    }

    public bool IsThumbnailLoaded => _thumbnailTask?.Status is TaskStatus.RanToCompletion;

    public bool IsNew { get; init; }

    public bool HasMaterialCustomization { get; init; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    private void HandleThumbnailLoadComplete(Task<SKBitmap?> task)
    {
        if (task.IsCompleted)
        {
            RaisePropertyChanged(nameof(Thumbnail));
            RaisePropertyChanged(nameof(IsThumbnailLoaded));
        }
    }
}
