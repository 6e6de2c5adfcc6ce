using System;
using System.CodeDom.Compiler;
using System.Xml.Serialization;

namespace Eltador.ViewModels.Collaboration.Bcf.Dto;

/// <remarks/>
[Serializable]
[GeneratedCode("xsd", "4.8.3928.0")]
public enum BitmapFormat
{
    PNG,
    JPG
}
