/*
 * XML root whose EltadorCategory elements deserialize into a list of named model categories.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Eltador.ViewModels.Renderer;

[XmlRoot("EltadorCategories")]
public class EltadorCategories
{
    [XmlElement("EltadorCategory")]
    public List<EltadorModelCategory> EltadorModels { get; set; }
}
