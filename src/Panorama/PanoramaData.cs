/*
 * Holds one panorama as a mutable, serializable record: image and thumbnail bytes, camera pose,
 * project name, dimensions and upload links. Fields marked XmlIgnore are left out of XML
 * serialization.
 */
using System;
using System.Xml.Serialization;

namespace Eltador.ViewModels.Panorama;

[Serializable]
public sealed class PanoramaData
{
    public string ViewId;
    public string DeleteLink;

    public Guid AccountPanoramaGuid;
    [XmlIgnore]
    public string AccountViewLink;
    [XmlIgnore]
    public bool AccountPanoramaUploadedWithTrial;
    public string ProjectName;
    public DateTime TimeOfCreation;
    public string ViewLink;
    public bool IsStereo;
    public int Width;
    public int Height;
    public bool UploadedWithTrial;
    public bool ImageIsRotated;
    public PanoramaCameraParams Camera;
    public byte[] ThumbnailContent;
    public byte[] ImageContent;
    [XmlIgnore]
    public bool IsProcessing;
    [XmlIgnore]
    public bool IsLegacyPanorama;

    /// <summary>
    /// Shallow copy: array fields such as ImageContent and ThumbnailContent are shared with the
    /// original, not duplicated.
    /// </summary>
    public PanoramaData Clone()
    {
        return (PanoramaData) this.MemberwiseClone();
    }
}
