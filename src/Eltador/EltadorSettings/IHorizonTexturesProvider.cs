using System.Collections.Generic;

namespace Eltador.EltadorSettings;

/// <summary>
/// The horizon textures the renderer ships, which the HorizonSource setting can name by id.
/// Supplied by the renderer integration.
/// </summary>
public interface IHorizonTexturesProvider
{
    /// <summary>The folder of the horizon and skybox textures, relative to the renderer's data.</summary>
    string RelativePath { get; }

    IEnumerable<HorizonTexture> GetAvailableTextures();
}

/// <summary>
/// A horizon texture: the id stored in the HorizonSource setting and the texture's file name.
/// </summary>
public record HorizonTexture(string Id, string FileName);
