/*
 * One XML category holding its own ModelFile names and the Subcategory names that RpcParser
 * expands into it.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Eltador.ViewModels.Renderer;

public class EltadorModelCategory
{
    [XmlAttribute("Category")]
    public string Category { get; set; }

    [XmlElement("ModelFile")]
    public List<string> ModelFiles { get; set; }

    [XmlElement("Subcategory")]
    public List<string> Subcategories { get; set; }
}
