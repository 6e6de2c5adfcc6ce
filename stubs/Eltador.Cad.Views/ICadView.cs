// Stand-in for the CAD host program: one saved view of a design document.
namespace Eltador.Cad.Views;

public interface ICadView
{
    string Name { get; }
    Documents.ICadDocument Document { get; }
    Task<Camera> GetCameraAsync();
    Task<SunPosition> GetSunPositionAsync();
    /// <summary>Properties the host does not allow to change for this view.</summary>
    Task<ViewProperty[]> GetLockedPropertiesAsync();
    /// <summary>Writes the given properties; returns one result per property that was given.</summary>
    Task<(ViewProperty property, ViewPropertySetResult result)[]> SetAsync(ViewProperties properties);
}
