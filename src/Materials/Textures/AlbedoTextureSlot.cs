/*
 * Albedo texture slot that other slots can borrow from. It registers itself with the slot
 * collector and remembers the last initial transformation for resets. After a new texture is set
 * interactively, it refreshes every slot backed by it: a backed mask is cleared, the user may be
 * asked to use the albedo's alpha channel as the mask, and the remaining backed slots copy the
 * albedo again. Video textures get their own title and keep brightness and inversion at their
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using Eltador.Cad;
using Eltador.Materials.Textures;

namespace Eltador.ViewModels.Materials.Textures;
using Localization = Eltador.Localization.MaterialEditor;

public class AlbedoTextureSlot : TextureSlotBase
{
    private readonly ITextureSlotCollector _slotCollector;
    private readonly IAlphaMaskExtractor _alphaMaskExtractor;

    // Default texture transformation is used when removing the texture of this slot.
    private static readonly DecomposedTransformation DefaultTextureTransformation = new(1, 1, 0);

    /// <summary>
    /// Last transformation passed to ApplyInitialTransform. ResetTextureTransformation applies it
    /// again, and RemoveTexture sets it back to scale 1, 1 and rotation 0.
    /// </summary>
    private DecomposedTransformation _initialTransformation = DefaultTextureTransformation;

    public override string Title
    {
        get => HoldsVideoTexture ? Localization.Video_Title : base.Title;
        set => base.Title = value;
    }

    public bool HoldsVideoTexture => FilePath.IsVideoTextureFile();

    public AlbedoTextureSlot(
        ITextureSlotCollector slotCollector,
        TextureSourceProvider.AlbedoTextureSourceProvider textureSourceProvider,
        IAlphaMaskExtractor alphaMaskExtractor,
        ITextureTransformationStyleProvider textureTransformationStyleProvider,
        IDataValidator dataValidator,
        ICadEnvironment? cadEnvironment = null)
        : base(
            TextureSlotType.Albedo,
            textureSourceProvider,
            textureTransformationStyleProvider,
            dataValidator,
            cadEnvironment,
            Localization.Albedo_Title
        )
    {
        _slotCollector = slotCollector;
        // Registering here lets the collector's TryGetSlot hand this slot to the slots that borrow
        // from it.
        _slotCollector.RegisterSlot(this);

        _alphaMaskExtractor = alphaMaskExtractor;
    }

    public void ResetTextureTransformation() => ApplyInitialTransform(_initialTransformation);

    protected override void EndLoading()
    {
        UpdateVideoTextureDependentProperties();
        base.EndLoading();
    }

    public override async Task SetTextureInteractivelyAsync(string filePath, Func<Task<bool>> confirmAlphaChannel, CancellationToken cancellationToken = default)
    {
        await base.SetTextureInteractivelyAsync(filePath, confirmAlphaChannel, cancellationToken);

        var slotsBackedByAlbedo = _slotCollector.GetSlotsBackedByAlbedo();

        // SingleOrDefault expects at most one backed mask. That mask is cleared and removed from
        // the list, so the alpha check below decides on its own whether the mask should use the
        // new albedo.
        var maskSlotBackedByAlbedo = slotsBackedByAlbedo.SingleOrDefault(s => s.SlotType == TextureSlotType.Mask);
        if (maskSlotBackedByAlbedo is not null)
        {
            maskSlotBackedByAlbedo.RemoveTexture();
            slotsBackedByAlbedo.Remove(maskSlotBackedByAlbedo);
        }

        // If the albedo has an alpha channel, ask the user whether it should be used as mask.
        if (_slotCollector.TryGetSlot<MaskTextureSlot>(out var maskSlot) &&
            maskSlot.IsEnabled.IsLocked == false)
        {
            // A locked mask enable state skips the question entirely. Otherwise the user is asked
            // only when an image is loaded and it has an alpha channel, and declining leaves the
            // mask empty.
            var setMask = OriginalImage is not null && _alphaMaskExtractor.HasAlphaChannel(OriginalImage);

            if (setMask)
                setMask = await confirmAlphaChannel();

            if (setMask)
                maskSlot.UseAlbedo();
        }

        // The remaining backed slots take the new albedo texture and transformation again.
        foreach (var slot in slotsBackedByAlbedo)
            slot?.UseAlbedo();

        UpdateVideoTextureDependentProperties();
    }

    private void UpdateVideoTextureDependentProperties()
    {
        // For a video, brightness and inversion cannot be edited and are reset to their defaults.
        CanModifyBrightness = !HoldsVideoTexture;
        if (!CanModifyBrightness)
        {
            IsInverted.SetToDefault();
            Brightness.SetToDefault();
        }
        RaisePropertyChanged(nameof(HoldsVideoTexture));
        RaisePropertyChanged(nameof(Title));
    }

    public override void RemoveTexture()
    {
        _initialTransformation = DefaultTextureTransformation;

        // Backed slots lose their borrowed texture together with the albedo.
        foreach (var backedSlot in _slotCollector.GetSlotsBackedByAlbedo())
            backedSlot.RemoveTexture();

        base.RemoveTexture();
    }

    public override void ApplyInitialTransform(DecomposedTransformation transform)
    {
        _initialTransformation = transform;
        base.ApplyInitialTransform(transform);
    }

    /// <summary>
    /// The albedo image is displayed unchanged.
    /// </summary>
    public override SKBitmap ProcessImageForDisplay(SKBitmap image) => image;
}
