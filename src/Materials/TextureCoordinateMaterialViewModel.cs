/*
 * Keeps a material-wide coordinate system in step with the coordinate systems of its texture
 * slots, in both directions. When the slots or their coordinate settings change, the material
 * value is recomputed from the slots that hold data. When the material value is set, it is pushed
 * down to the slots. The _isInternalUpdate flag stops that push from echoing back through the
 * slots' change events and starting a recompute in the middle of the update.
 */
using System.ComponentModel;
using System.Linq;
using Eltador.Cad;
using Eltador.ViewModels.Materials.Textures;

namespace Eltador.ViewModels.Materials;

public class TextureCoordinateMaterialViewModel : MaterialViewModelBase
{
    private IEnumerable<TextureSlotBase> _textureSlots = [];
    private TextureCoordinateSystem? _coordinateSystem;
    private bool _isInternalUpdate;

    public IEnumerable<TextureSlotBase> TextureSlots
    {
        get => _textureSlots;
        set
        {
            // Assigning the same collection does nothing; only a changed collection is subscribed
            // and used for a recompute.
            if (!SetProperty(ref _textureSlots, value))
                return;

            SubscribeTextureSlotEvents();
            UpdateModelCoordinateSystem();
        }
    }

    public TextureCoordinateSystem? CoordinateSystem
    {
        get => _coordinateSystem;
        set
        {
            if (!SetProperty(ref _coordinateSystem, value))
                return;

            UpdateTextureSlotCoordinateSystem();
        }
    }

    public bool CanModifyCoordinateSystem { get; }

    public TextureCoordinateMaterialViewModel(ICadEnvironment? cadEnvironment = null)
    {
        // Only a SketchUp host allows changing the coordinate system; a missing environment gives
        // false.
        CanModifyCoordinateSystem = cadEnvironment?.HostCad is HostCad.SketchUp;
    }

    private void OnTextureSlotPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (_isInternalUpdate)
            return;

        switch (eventArgs.PropertyName)
        {
            case nameof(TextureSlotBase.CoordinateSystem):
            // UseAlbedoTransformation decides whether a slot's CoordinateSystem getter returns the
            // albedo's value, so a change to it can change the result and also triggers a
            // recompute.
            case nameof(AlbedoAwareTextureSlot.UseAlbedoTransformation):
                UpdateModelCoordinateSystem();
                break;
        }
    }

    private void SubscribeTextureSlotEvents()
    {
        foreach (var textureSlot in _textureSlots)
            PropertyChangedWeakEventManager.AddHandler(textureSlot, OnTextureSlotPropertyChanged, this);
    }

    private void UpdateModelCoordinateSystem()
    {
        var distinctCoordinateSystems = _textureSlots
            .Where(textureSlot => textureSlot.HasData)
            .Select(textureSlot => textureSlot.CoordinateSystem)
            .Distinct()
            .ToArray();

        // Example: if no slot has data, the result is Object. If every slot with data uses the
        // same system, the result is that system. If two slots use different systems, the result
        // is null.
        if (distinctCoordinateSystems.Length is 0)
        {
            CoordinateSystem = TextureCoordinateSystem.Object;
            return;
        }

        if (distinctCoordinateSystems.Length is 1)
        {
            CoordinateSystem = distinctCoordinateSystems[0];
            return;
        }

        CoordinateSystem = null;
    }

    private void UpdateTextureSlotCoordinateSystem()
    {
        _isInternalUpdate = true;

        if (_coordinateSystem is { } coordinateSystem)
        {
            foreach (var textureSlot in _textureSlots)
                textureSlot.CoordinateSystem = coordinateSystem;
        }
        else
        {
            // With a null value, slots that have data keep their own system and only empty slots
            // are reset to Object.
            foreach (var textureSlot in _textureSlots)
            {
                if (textureSlot.HasData)
                    continue;

                textureSlot.CoordinateSystem = TextureCoordinateSystem.Object;
            }
        }

        _isInternalUpdate = false;
    }
}
