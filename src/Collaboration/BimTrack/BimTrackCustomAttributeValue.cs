using SkiaSharp;

namespace Eltador.ViewModels.Collaboration.BimTrack;

/// <summary>
/// Holds <see cref="BimTrackCustomAttribute"/> value information from the server.
/// <para>The values are distinct between the overall attribute value and their color.</para>
/// </summary>
public class BimTrackCustomAttributeValue
{
    /// <summary>
    /// The BimTrack server ID of the value.
    /// </summary>
    public int Id { get; }

    /// <summary>
    /// The display name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// The color representing the value.
    /// </summary>
    public SKColor Color { get; }

    /// <param name="id"></param>
    /// <param name="name"></param>
    /// <param name="color"></param>
    public BimTrackCustomAttributeValue(int id, string name, SKColor color)
    {
        // The color is kept apart from the name so the display can show the value and its color
        // separately.
        Id = id;
        Name = name;
        Color = color;
    }
}
