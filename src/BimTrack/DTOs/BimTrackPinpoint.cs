/*
 * Marks a named 3D position, optionally tied to up to two model elements, each identified by IFC
 * GUID, originating system and authoring tool id.
 */
using System;

namespace Eltador.ViewModels.BimTrack.DTOs
{
    [Serializable]
    public class Pinpoint
    {
        public string Name { get; set; }

        public Point3D Position { get; set; }

        public Element Element1 { get; set; }

        public Element Element2 { get; set; }
    }

    [Serializable]
    public class Element
    {
        public string IfcGuid { get; set; }

        public string OriginatingSystem { get; set; }

        public string AuthoringToolId { get; set; }
    }
}
