// Stand-in for the renderer's host program: the horizon textures its renderer ships (IHorizonTexturesProvider), listed from the renderer data folder given to the stand-in.
using Eltador.EltadorSettings;

namespace Eltador.Host;

/// <summary>
/// Lists the image files in <c>&lt;renderer data&gt;/&lt;RelativePath&gt;</c>; a texture's id is its file
/// name without extension (what the HorizonSource setting stores).
/// </summary>
public sealed class HostHorizonTexturesProvider : IHorizonTexturesProvider
{
    private static readonly string[] Extensions = { ".png", ".jpg", ".jpeg", ".hdr", ".exr", ".dds", ".tga", ".tif", ".tiff" };

    private readonly string _rendererDataFolder;

    public HostHorizonTexturesProvider(string rendererDataFolder, string relativePath = "Horizon")
    {
        _rendererDataFolder = rendererDataFolder;
        RelativePath = relativePath;
    }

    public string RelativePath { get; }

    public string Folder => Path.Combine(_rendererDataFolder, RelativePath);

    public IEnumerable<HorizonTexture> GetAvailableTextures()
    {
        if (!Directory.Exists(Folder))
        {
            return Array.Empty<HorizonTexture>();
        }

        return Directory.EnumerateFiles(Folder)
            .Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .Select(f => new HorizonTexture(Path.GetFileNameWithoutExtension(f), Path.GetFileName(f)))
            .OrderBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
