/*
 * Immutable BimTrack team record with an id, a name, and whether the team is the user's.
 */
namespace Eltador.ViewModels.Collaboration.BimTrack
{
    public class BimTrackTeam
    {
        public int Id { get; }
        public string Name { get; }
        public bool IsUserTeam { get; }

        public BimTrackTeam(int id, string name, bool isUserTeam)
        {
            Id = id;
            Name = name;
            IsUserTeam = isUserTeam;
        }
    }
}
