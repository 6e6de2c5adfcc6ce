/*
 * XmlSerializer classes for viewpoint.bcfv: an orthogonal or perspective camera, each given as a
 * view point plus direction and up vectors, along with repeated Bitmap elements and a Guid
 * attribute.
 */
using System;
using System.Xml.Serialization;

namespace Eltador.ViewModels.Collaboration.Bcf.Dto;

/// <summary>
/// The root of viewpoint.bcfv (BCF-XML 2.1, visinfo.xsd): a camera and the bitmaps placed in the
/// view.
/// </summary>
[Serializable]
[XmlRoot(Namespace = "", IsNullable = false)]
public class VisualizationInfo
{
    /// <summary>
    /// XmlSerializer leaves out a null camera element, so a viewpoint may carry either camera, both
    /// or none.
    /// </summary>
    public OrthogonalCamera OrthogonalCamera { get; set; }

    public PerspectiveCamera PerspectiveCamera { get; set; }

    /// <summary>
    /// Each bitmap is written as a Bitmap element directly under the root, without a wrapper.
    /// </summary>
    [XmlElement("Bitmap")]
    public VisualizationInfoBitmap[] Bitmap { get; set; }

    [XmlAttribute]
    public string Guid { get; set; }
}

[Serializable]
public class OrthogonalCamera
{
    public Point CameraViewPoint { get; set; }

    public Direction CameraDirection { get; set; }

    public Direction CameraUpVector { get; set; }

    public double ViewToWorldScale { get; set; }
}

[Serializable]
public class PerspectiveCamera
{
    public Point CameraViewPoint { get; set; }

    public Direction CameraDirection { get; set; }

    public Direction CameraUpVector { get; set; }

    public double FieldOfView { get; set; }
}

[Serializable]
public class Point
{
    public double X { get; set; }

    public double Y { get; set; }

    public double Z { get; set; }
}

[Serializable]
public class Direction
{
    public double X { get; set; }

    public double Y { get; set; }

    public double Z { get; set; }
}
