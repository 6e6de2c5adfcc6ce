/*
 * XML root whose repeated CategoryMapping elements deserialize into one list of category defaults.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Eltador.ViewModels.Renderer;

[XmlRoot("CategoryMappings")]
public class CategoryMappingsList
{
    [XmlElement("CategoryMapping")]
    public List<CategoryMapping> Mappings { get; set; }
}
