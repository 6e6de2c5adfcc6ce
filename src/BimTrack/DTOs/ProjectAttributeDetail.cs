using System;

namespace Eltador.ViewModels.BimTrack.DTOs
{
    /// <summary>
    /// A custom attribute defined for a project. Type is "Predefined" (a choice among
    /// ProjectCustomAttributeValues) or "Text".
    /// </summary>
    [Serializable]
    public class ProjectAttributeDetail
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public ProjectAttributeValue[] ProjectCustomAttributeValues { get; set; }
    }
}
