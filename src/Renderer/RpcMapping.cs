/*
 * One XML entry tying an RPC Guid string to a category, a display name and an optional model file
 * override.
 */
using System.Xml.Serialization;

namespace Eltador.ViewModels.Renderer;

public class RpcMapping
{
    [XmlAttribute("Guid")]
    public string Guid { get; set; }

    [XmlAttribute("Category")]
    public string Category { get; set; }

    [XmlAttribute("Name")]
    public string Name { get; set; }

    [XmlAttribute("Modelfilename")]
    public string Modelfilename { get; set; }
}
