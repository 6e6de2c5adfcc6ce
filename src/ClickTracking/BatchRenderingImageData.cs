/*
 * Describes one image in a batch rendering export: linked-preset and favorite flags plus the
 * image's rendering details, all serialized as data contract members.
 */
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

[DataContract]
public struct BatchRenderingImageData(bool useLinkedPreset, bool isFavorite, RenderingImageData data)
{
    [DataMember]
    public bool UseLinkedPreset { get; private set; } = useLinkedPreset;

    [DataMember]
    public bool IsFavorite { get; private set; } = isFavorite;

    [DataMember]
    public RenderingImageData Data { get; private set; } = data;
}
