/*
 * Pairs linked-preset and favorite flags with a payload for a batch rendering export entry; Data
 * is typed as object, so any value can be stored.
 */
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

[DataContract]
public struct BatchRenderingExport(bool useLinkedPreset, bool isFavorite, object data)
{
    [DataMember]
    public bool UseLinkedPreset { get; private set; } = useLinkedPreset;

    [DataMember]
    public bool IsFavorite { get; private set; } = isFavorite;

    [DataMember]
    public object Data { get; private set; } = data;
}
