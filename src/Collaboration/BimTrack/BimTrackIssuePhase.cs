/*
 * Read-only phase option of a BimTrack issue: an id, a name and a SkiaSharp color, all set once in
 * the constructor.
 */
using SkiaSharp;

namespace Eltador.ViewModels.Collaboration.BimTrack
{
    public class BimTrackIssuePhase
    {
        public int Id { get; }
        public string Name { get; }
        public SKColor Color { get; }

        public BimTrackIssuePhase(int id, string name, SKColor color)
        {
            Id = id;
            Name = name;
            Color = color;
        }
    }
}
