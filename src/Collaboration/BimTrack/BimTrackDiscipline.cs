namespace Eltador.ViewModels.Collaboration.BimTrack;

/// <summary>
/// Holds <see cref="BimTrackDiscipline"/> information from the server.
/// </summary>
public struct BimTrackDiscipline
{
    /// <summary>
    /// The project specific BimTrack server ID.
    /// </summary>
    public int Id { get; }

    /// <summary>
    /// The display name.
    /// </summary>
    public string Name { get; }

    /// <param name="id"></param>
    /// <param name="name"></param>
    public BimTrackDiscipline(int id, string name)
    {
        // The id is only unique within one project, so discipline values from different projects
        // must not be compared by id.
        Id = id;
        Name = name;
    }
}
