// Replacement for the maker's base library (namespace Eltador, taken by base-io): IApplicationDirectories laid out under one root folder chosen by the caller.
namespace Eltador;

public class ApplicationDirectories : IApplicationDirectories
{
    /// <param name="root">The folder under which every application folder is laid out (from a setting or the host).</param>
    public ApplicationDirectories(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new ArgumentException("A root folder is required.", nameof(root));
        }

        Root = Path.GetFullPath(root);
        // Temporary files of the helpers that ask Eltador.FileSystem.TempPath go under this root too.
        Eltador.FileSystem.TempPath.SetTempPath(Temporary);
    }

    public string Root { get; }
    public string UserDocuments => Path.Combine(Root, "Documents");
    public string UserFolder => Path.Combine(Root, "User");
    public string LocalUserData => Path.Combine(Root, "LocalUserData");
    public string ChaosUserData => Path.Combine(Root, "ChaosUserData");
    public string Cache => Path.Combine(Root, "Cache");
    public string Temporary => Path.Combine(Root, "Temp");
    public string Logs => Path.Combine(Root, "Logs");
    public string RendererRoot => Path.Combine(Root, "Renderer");
    public string RendererBinaries => Path.Combine(RendererRoot, "Binaries");
    public string RendererTextures => Path.Combine(RendererRoot, "Textures");

    /// <summary>Creates every folder that does not exist yet, and the renderer's placeholder texture.</summary>
    public void EnsureCreated()
    {
        foreach (var directory in new[] { UserDocuments, UserFolder, LocalUserData, ChaosUserData, Cache, Temporary, Logs, RendererBinaries, RendererTextures })
        {
            Directory.CreateDirectory(directory);
        }

        // The placeholder for pictures that cannot be read, which an installed renderer ships among its textures: a blank one.
        var invalidTexture = Path.Combine(RendererTextures, "Eltador", "Common", "invalidTexture.png");
        if (!File.Exists(invalidTexture))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(invalidTexture)!);
            using var bitmap = new SkiaSharp.SKBitmap(64, 64);
            bitmap.Erase(SkiaSharp.SKColors.White);
            using var png = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(invalidTexture, png.ToArray());
        }
    }
}
