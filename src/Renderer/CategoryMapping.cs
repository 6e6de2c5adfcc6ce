/*
 * Holds one category's default replacement model file plus its FitAabb and RandomRotation flags,
 * read from XML attributes.
 */
using System.Xml.Serialization;

namespace Eltador.ViewModels.Renderer;

public class CategoryMapping
{
    [XmlAttribute("Category")]
    public string Category { get; set; }

    [XmlAttribute("Modelfilename")]
    public string Modelfilename { get; set; }

    [XmlAttribute("FitAabb")]
    public bool FitAabb { get; set; }

    [XmlAttribute("RandomRotation")]
    public bool RandomRotation { get; set; }
}
