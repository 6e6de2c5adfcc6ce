using System;

namespace Eltador.ViewModels.BimTrack.DTOs
{
    /// <summary>
    /// The answer to creating an issue: its server id, its number in the project and its
    /// modification date.
    /// </summary>
    [Serializable]
    public class IssueCreatedResponse
    {
        public int Id { get; set; }

        public int Number { get; set; }

        public DateTime ModificationDate { get; set; }
    }
}
