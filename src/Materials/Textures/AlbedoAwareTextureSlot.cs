/*
 * Base for texture slots that can borrow the albedo slot's texture and transformation. The slot
 * collector supplies the albedo slot and says whether it may serve as backing, and the albedo
 * slot's change events are relayed for the names in _backedProperties. While
 * UseAlbedoTransformation is on, Width, Height, Rotation and CoordinateSystem are read from the
 * albedo slot, and while IsBackedByAlbedo is set, IsEmbedded is too; setters write this slot's own
 * values. The albedo reference is looked up again at construction and whenever loading begins.
 * Relayed notifications are held back during loading and raised together when it ends.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Eltador.Cad;
using SkiaSharp;

namespace Eltador.ViewModels.Materials.Textures;
using Localization = Eltador.Localization.MaterialEditor;

public abstract class AlbedoAwareTextureSlot : TextureSlotBase
{
    /// <summary>
    /// Names of the properties whose getters may read from the albedo slot; notifications for these
    /// are forwarded from that slot and raised again after loading.
    /// </summary>
    private readonly HashSet<string> _backedProperties = new()
    {
        nameof(IsEmbedded),
        nameof(Width),
        nameof(Height),
        nameof(Rotation),
        nameof(CoordinateSystem),
    };

    protected ITextureSlotCollector SlotCollector { get; }

    /// <summary>
    /// Lifetime that the albedo-slot handler is registered against; a fresh one is created on every
    /// lookup of the albedo slot, and the old one is disposed first.
    /// </summary>
    private WeakSubscriptionLifetime _lifetime;
    private bool _canUseAlbedo = true;
    private AlbedoTextureSlot _albedoTextureSlot;
    private bool _useAlbedoTransformation = true;
    private bool _isBackedByAlbedo;

    protected AlbedoAwareTextureSlot(TextureSlotType slotType,
                                     ITextureSlotCollector slotCollector,
                                     TextureSourceProvider.ITextureSourceProvider textureSourceProvider,
                                     ITextureTransformationStyleProvider textureTransformationStyleProvider,
                                     IDataValidator dataValidator,
                                     string title,
                                     ICadEnvironment? cadEnvironment = null)
        : base(slotType, textureSourceProvider, textureTransformationStyleProvider, dataValidator, cadEnvironment, title)
    {
        // CanUseAlbedo requires OriginalImage to be null, so loading or clearing an image makes
        // bindings re-read it.
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(OriginalImage))
                RaisePropertyChanged(nameof(CanUseAlbedo));
        };

        SlotCollector = slotCollector;
        // Only changes to IsAlbedoAvailableAsBackingSlot reach the handler, which re-raises the
        // three properties derived from it.
        PropertyChangedWeakEventManager.AddHandler(SlotCollector, SlotCollector_OnAlbedoAvailabilityChanged, this, nameof(ITextureSlotCollector.IsAlbedoAvailableAsBackingSlot));
        SetAlbedoSlotFromSlotCollector();

        UseAlbedoCommand = new RelayCommand(
            o =>
            {
                UseAlbedo();
            },
            o => CanUseAlbedo
        );
    }

    private void SlotCollector_OnAlbedoAvailabilityChanged(object sender, PropertyChangedEventArgs e)
    {
        RaisePropertyChanged(nameof(CanUseAlbedo));
        RaisePropertyChanged(nameof(IsAlbedoAvailable));
        RaisePropertyChanged(nameof(UseAlbedoTransformation));
    }

    public ICommand UseAlbedoCommand { get; protected set; }

    /// <summary>
    /// The transformation counts as implicit only when the slot is enabled and follows the albedo
    /// transformation.
    /// </summary>
    public override bool HasImplicitTransformation => IsEnabled.ActiveValue && UseAlbedoTransformation;

    public override bool IsEmbedded
    {
        get => IsBackedByAlbedo ? _albedoTextureSlot.IsEmbedded : base.IsEmbedded;
        protected set => base.IsEmbedded = value;
    }

    public override double Width
    {
        // If no albedo slot was found, this slot's own value is returned even when
        // UseAlbedoTransformation is true; Height, Rotation and CoordinateSystem follow the same
        // rule.
        get => UseAlbedoTransformation && _albedoTextureSlot is not null ? _albedoTextureSlot.Width : base.Width;
        set => base.Width = value;
    }

    public override double Height
    {
        get => UseAlbedoTransformation && _albedoTextureSlot is not null ? _albedoTextureSlot.Height : base.Height;
        set => base.Height = value;
    }

    public override double Rotation
    {
        get => UseAlbedoTransformation && _albedoTextureSlot is not null ? _albedoTextureSlot.Rotation : base.Rotation;
        set => base.Rotation = value;
    }

    public override TextureCoordinateSystem CoordinateSystem
    {
        get => UseAlbedoTransformation && _albedoTextureSlot is not null ? _albedoTextureSlot.CoordinateSystem : base.CoordinateSystem;
        set => base.CoordinateSystem = value;
    }

    public bool CanUseAlbedo
    {
        // The albedo is offered only when the flag is set, this slot has no image of its own, and
        // the collector allows the albedo as a backing slot.
        get => _canUseAlbedo && OriginalImage is null && IsAlbedoAvailable;
        set => SetProperty(ref _canUseAlbedo, value);
    }

    public bool IsBackedByAlbedo
    {
        get => _isBackedByAlbedo;
        set => SetProperty(ref _isBackedByAlbedo, value);
    }

    public bool IsAlbedoAvailable => SlotCollector.IsAlbedoAvailableAsBackingSlot;

    public bool UseAlbedoTransformation
    {
        // Reads false whenever the albedo is unavailable, whatever value was stored.
        get => IsAlbedoAvailable && _useAlbedoTransformation;
        set
        {
            // The stored value is ANDed with availability, so a true set while the albedo is
            // unavailable is lost, and the flag stays false after availability returns.
            _useAlbedoTransformation = IsAlbedoAvailable & value;
            RaisePropertyChanged();

            // During loading only the flag and its notification change, so transformation values
            // loaded from the material are not overwritten.
            if (Loading) return;

            // With an albedo slot, its values are copied into this slot's own fields, so they stay
            // in place if the link is later turned off. Without an albedo slot, turning the flag
            // on resets the transformation instead.
            if (_albedoTextureSlot is not null)
            {
                Height = _albedoTextureSlot.Height;
                Width = _albedoTextureSlot.Width;
                Rotation = _albedoTextureSlot.Rotation;
                CoordinateSystem = _albedoTextureSlot.CoordinateSystem;
            }
            else if (_useAlbedoTransformation)
            {
                ResetTransformation();
            }
        }
    }

    private void AlbedoSlot_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (Loading)
            return;

        // Only albedo properties that this slot mirrors are re-raised, under the same name.
        if (_backedProperties.Contains(e.PropertyName))
            RaisePropertyChanged(e.PropertyName);
    }

    /// <summary>
    /// Does nothing when there is no albedo slot or when the albedo yields an empty texture source.
    /// </summary>
    public void UseAlbedo()
    {
        if (_albedoTextureSlot is null)
            return;

        var textureSource = TextureSourceProvider.GetSourceFromTextureSlot(_albedoTextureSlot);
        if (textureSource == TextureSource.Empty)
            return;

        // The borrowed texture starts with default brightness and inversion, and the albedo's
        // transformation values are linked and copied in.
        SetTextureData(textureSource);
        Brightness.SetToDefault();
        IsInverted.SetToDefault();
        UseAlbedoTransformation = true;
        Width = _albedoTextureSlot.Width;
        Height = _albedoTextureSlot.Height;
        Rotation = _albedoTextureSlot.Rotation;
        CoordinateSystem = _albedoTextureSlot.CoordinateSystem;
        IsBackedByAlbedo = true;
        OriginalTextureSource = _albedoTextureSlot.OriginalTextureSource;
    }

    public override void SetTexture(TextureSource textureSource)
    {
        base.SetTexture(textureSource);
        // The slot stays backed only when its file path and its own embedded state match the
        // albedo's. base.IsEmbedded is read because the overridden getter would return the
        // albedo's value while the slot is backed.
        IsBackedByAlbedo = _albedoTextureSlot is not null && FilePath == _albedoTextureSlot.FilePath &&
                           base.IsEmbedded == _albedoTextureSlot.IsEmbedded;
    }

    public override void RemoveTexture()
    {
        base.RemoveTexture();

        // Removing the texture links the transformation back to the albedo and ends the backing.
        UseAlbedoTransformation = true;
        IsBackedByAlbedo = false;
    }

    private void RaisePropertyChangedForAlbedoBackedProperties()
    {
        if (Loading)
            return;
        foreach (var prop in _backedProperties)
            RaisePropertyChanged(prop);
    }

    private void SetAlbedoSlotFromSlotCollector()
    {
        _lifetime?.Dispose();
        _lifetime = new WeakSubscriptionLifetime();

        // Called again whenever loading begins, so an albedo slot registered after construction is
        // picked up then.
        if (SlotCollector.TryGetSlot(out _albedoTextureSlot))
            PropertyChangedWeakEventManager.AddHandler(_albedoTextureSlot, AlbedoSlot_OnPropertyChanged, _lifetime);
    }

    protected override void BeginLoading()
    {
        base.BeginLoading();
        SetAlbedoSlotFromSlotCollector();
    }

    protected override void EndLoading()
    {
        base.EndLoading();
        // Notifications that AlbedoSlot_OnPropertyChanged skipped during loading are raised here
        // once for every mirrored property.
        RaisePropertyChangedForAlbedoBackedProperties();
    }
}
