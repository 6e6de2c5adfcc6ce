/*
 * XML root collecting the RpcMapping elements into the list that RpcParser indexes by Guid.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Eltador.ViewModels.Renderer;

[XmlRoot("RpcMappings")]
public class RpcMappingsList
{
    [XmlElement("RpcMapping")]
    public List<RpcMapping> Mappings { get; set; }
}
