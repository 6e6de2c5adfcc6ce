/*
 * Records a batch rendering export for click tracking. Each constructor fills one entry list,
 * leaves the other empty and sets the matching export type; both list counts are written to JSON.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

/// <summary>
/// The known types let the data contract serializer handle the arrays stored behind the
/// IReadOnlyList properties.
/// </summary>
[DataContract]
[KnownType(typeof(BatchRenderingImageData[]))]
[KnownType(typeof(RenderingPanoramaData[]))]
public class BatchRenderingExportUserAction : ExportUserAction
{
    public BatchRenderingExportUserAction(IEnumerable<BatchRenderingImageData> entries)
    {
        ImageEntries = entries.ToArray();
        // The unused list is an empty array, not null, so its count below reads zero.
        PanoramaEntries = Array.Empty<RenderingPanoramaData>();
        ExportType = UserExportTypes.BatchRendering;
    }

    public BatchRenderingExportUserAction(IEnumerable<RenderingPanoramaData> entries)
    {
        ImageEntries = Array.Empty<BatchRenderingImageData>();
        PanoramaEntries = entries.ToArray();
        ExportType = UserExportTypes.PanoramaBatchRendering;
    }

    public override UserExportTypes ExportType { get; }

    [DataMember]
    public IReadOnlyList<BatchRenderingImageData> ImageEntries { get; private set; }

    [DataMember]
    public IReadOnlyList<RenderingPanoramaData> PanoramaEntries { get; private set; }

    [JsonProperty]
    public int ImagesEntryCount => ImageEntries.Count;

    [JsonProperty]
    public int PanoramaEntryCount => PanoramaEntries.Count;
}
