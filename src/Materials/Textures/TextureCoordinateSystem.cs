namespace Eltador.ViewModels.Materials.Textures;

/// <summary>
/// The way texture coordinates are derived from object space coodinates
/// </summary>
public enum TextureCoordinateSystem
{
    /// <summary>
    /// Texture coordinates are relative to object it is applied to. The addressing 'wrapping' behavior or others. Objects
    /// with equal size will yield the same exact texture applied to them. This is the default mode
    /// </summary>
    Object,
    /// <summary>
    /// World plane generates texture coordinates in a stretched mode - each point in space belongs to exactly one 1x1 uvw
    /// coordinate and there is no wrapping. Stretching occurs on the side faces of the objects, artifacts appear sometimes.
    /// The mode is specific. Good when bokeh pattern and wrapping is not important, but image should expand regardless
    /// of objects size
    /// </summary>
    WorldPlane,
    /// <summary>
    /// Coordinates come from the world, projected box-wise.
    /// </summary>
    WorldBox,
}
