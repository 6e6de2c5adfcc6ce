/*
 * XmlSerializer classes for project.bcfp: the root carries the project and an ExtensionSchema
 * string, and the project's name is an element while ProjectId is an attribute.
 */
using System;
using System.Xml.Serialization;

namespace Eltador.ViewModels.Collaboration.Bcf.Dto;

/// <summary>
/// The root of project.bcfp (BCF-XML 2.1, project.xsd).
/// </summary>
[Serializable]
[XmlRoot(Namespace = "", IsNullable = false)]
public class ProjectExtension
{
    public Project Project { get; set; }

    public string ExtensionSchema { get; set; }
}

[Serializable]
public class Project
{
    public string Name { get; set; }

    [XmlAttribute]
    public string ProjectId { get; set; }
}
