using System.Collections.Generic;
using System.ComponentModel;

namespace Eltador.ViewModels.Materials.Textures;

/// <summary>
/// Manages instances of <see cref="TextureSlotBase"/>, so it is possible to query slots by their <see cref="TextureSlotType"/>.
/// </summary>
public interface ITextureSlotCollector : INotifyPropertyChanged
{
    /// <summary>
    /// Raised when a property of any registered slot changes, so listeners need not subscribe to
    /// each slot.
    /// </summary>
    event PropertyChangedEventHandler PropertyOfCollectedSlotChanged;

    bool IsAlbedoAvailableAsBackingSlot { get; }

    /// <summary>
    /// Slots that fall back on the albedo texture.
    /// </summary>
    ICollection<AlbedoAwareTextureSlot> GetSlotsBackedByAlbedo();
    /// <summary>
    /// Active slots that use the same texture file, which matters before replacing or removing that
    /// file.
    /// </summary>
    ICollection<TextureSlotBase> GetActiveSlotsWithSharedFile(string textureFilePath);

    /// <summary>
    /// Slots are queried by type, so register each slot on creation and unregister it when it goes
    /// away.
    /// </summary>
    void RegisterSlot<T>(T textureSlot) where T : TextureSlotBase;
    void UnregisterSlot<T>(T textureSlot) where T : TextureSlotBase;

    /// <summary>
    /// Returns false and no slot when none of that type is registered.
    /// </summary>
    bool TryGetSlot<T>(out T textureSlot) where T : TextureSlotBase;
    bool TryGetSlot(TextureSlotType slotType, out TextureSlotBase textureSlot);
}
