/*
 * XmlSerializer classes for markup.bcf: the root holds one topic plus repeated comment and
 * viewpoint entries, with the Guid, type and status kept as string attributes.
 */
using System;
using System.Xml.Serialization;

namespace Eltador.ViewModels.Collaboration.Bcf.Dto;

/// <summary>
/// The root of markup.bcf (BCF-XML 2.1, markup.xsd): the topic, its comments and its viewpoints.
/// </summary>
[Serializable]
[XmlRoot(Namespace = "", IsNullable = false)]
public class Markup
{
    public Topic Topic { get; set; }

    /// <summary>
    /// XmlElement on an array writes each item as its own Comment element directly under the root,
    /// with no wrapper element.
    /// </summary>
    [XmlElement("Comment")]
    public Comment[] Comment { get; set; }

    [XmlElement("Viewpoints")]
    public ViewPoint[] Viewpoints { get; set; }
}

[Serializable]
public class Topic
{
    public string Title { get; set; }

    public int Index { get; set; }

    public DateTime CreationDate { get; set; }

    public string CreationAuthor { get; set; }

    public DateTime ModifiedDate { get; set; }

    /// <summary>
    /// By XmlSerializer's Specified convention, ModifiedDate is written only when this is true; the
    /// flag itself is never written.
    /// </summary>
    [XmlIgnore]
    public bool ModifiedDateSpecified { get; set; }

    public string Description { get; set; }

    [XmlAttribute]
    public string Guid { get; set; }

    [XmlAttribute]
    public string TopicType { get; set; }

    [XmlAttribute]
    public string TopicStatus { get; set; }
}

[Serializable]
public class Comment
{
    public DateTime Date { get; set; }

    public string Author { get; set; }

    /// <summary>
    /// C# forbids a member named like its class, so the text is held in Comment1 and mapped back to
    /// a Comment element.
    /// </summary>
    [XmlElement("Comment")]
    public string Comment1 { get; set; }

    public DateTime ModifiedDate { get; set; }

    [XmlIgnore]
    public bool ModifiedDateSpecified { get; set; }

    [XmlAttribute]
    public string Guid { get; set; }
}

[Serializable]
public class ViewPoint
{
    public string Viewpoint { get; set; }

    public string Snapshot { get; set; }

    [XmlAttribute]
    public string Guid { get; set; }
}
