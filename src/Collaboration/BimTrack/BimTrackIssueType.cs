/*
 * Immutable BimTrack issue type holding its numeric id, display name and Skia color.
 */
using SkiaSharp;

namespace Eltador.ViewModels.Collaboration.BimTrack
{
    public class BimTrackIssueType
    {
        public int Id { get; }
        public string Name { get; }
        public SKColor Color { get; }

        public BimTrackIssueType(int id, string name, SKColor color)
        {
            Id = id;
            Name = name;
            Color = color;
        }
    }
}
