using SkiaSharp;

namespace Eltador.ViewModels.Collaboration.BimTrack
{
    /// <summary>
    /// A priority of an ICollaborationIssue. The available priorities
    /// can be extracted from the IssueService as a BimTrackIssuesData.
    /// </summary>
    public class BimTrackIssuePriority
    {
        public int Id { get; }
        public string Name { get; }
        public SKColor Color { get; }
        public int Order { get; }

        public BimTrackIssuePriority(int id, string name, SKColor color, int order)
        {
            Id = id;
            Name = name;
            Color = color;
            Order = order;
        }
    }
}
