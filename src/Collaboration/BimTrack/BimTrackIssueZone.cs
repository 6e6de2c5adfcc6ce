/*
 * Immutable BimTrack issue zone holding its numeric id, display name and Skia color.
 */
using SkiaSharp;

namespace Eltador.ViewModels.Collaboration.BimTrack
{
    public class BimTrackIssueZone
    {
        public int Id { get; }
        public string Name { get; }
        public SKColor Color { get; }

        public BimTrackIssueZone(int id, string name, SKColor color)
        {
            Id = id;
            Name = name;
            Color = color;
        }
    }
}
