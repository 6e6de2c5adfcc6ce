/*
 * Writes categories and materials into the host's library folder in the layout the local material
 * deployment client reads. Each material gets its own folder named by its id. The folder holds a
 * JSON description, a 16x16 thumbnail and a packed exchangeable material with an optional 8x8
 * diffuse texture. Png makes the solid-colour images for these and for other tests.
 */
using Eltador.FileFormats.ExchangeableMaterials;
using Eltador.MaterialDeployment.Adapter;
using Newtonsoft.Json;
using SkiaSharp;

namespace Eltador.ViewModels.Tests.Materials;

/// <summary>Fills the local material library server's folder (Servers/Materials) the way the service publishes materials.</summary>
internal static class MaterialLibraryContent
{
    public static readonly Guid Wood = Guid.Parse("0d0c5b7e-7a3c-4b4e-9b7f-1a2b3c4d5e01");
    public static readonly Guid Stone = Guid.Parse("0d0c5b7e-7a3c-4b4e-9b7f-1a2b3c4d5e02");

    public static void WriteCategories(this MaterialsHost host)
    {
        Directory.CreateDirectory(host.LibraryFolder);
        File.WriteAllText(Path.Combine(host.LibraryFolder, LocalMaterialDeploymentClient.CategoriesFileName),
            JsonConvert.SerializeObject(new[] { new { Id = Wood, Name = "Wood" }, new { Id = Stone, Name = "Stone" } }));
    }

    /// <summary>
    /// Returns the material's folder. Revision defaults to 1, and the keywords hold the lower-cased
    /// name, so Oak gives oak.
    /// </summary>
    public static string WriteMaterial(this MaterialsHost host, Guid id, string name, Guid category, int revision = 1, bool withTexture = true)
    {
        // The D format writes the GUID as hyphenated digits without braces.
        var folder = Path.Combine(host.LibraryFolder, LocalMaterialDeploymentClient.MaterialsDirectoryName, id.ToString("D"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, LocalMaterialDeploymentClient.MaterialFileName),
            JsonConvert.SerializeObject(new { Revision = revision, Name = name, CategoryId = category, Keywords = new[] { name.ToLowerInvariant() } }));
        File.WriteAllBytes(Path.Combine(folder, LocalMaterialDeploymentClient.ThumbnailFileName), Png(16, 16, SKColors.SaddleBrown));

        var material = new ExchangeableMaterial { Name = name, Roughness = 0.6f };
        var textures = new Dictionary<string, byte[]>();
        if (withTexture)
        {
            // The texture file name is the lower-cased material name plus .png, and the same name
            // keys its bytes in the dictionary handed to the packer.
            material.DiffuseTexture = new ExchangeableMaterialTexture { File = name.ToLowerInvariant() + ".png", Slot = ExchangeableTextureSlot.Diffuse };
            textures[material.DiffuseTexture.File] = Png(8, 8, SKColors.Peru);
        }

        File.WriteAllBytes(Path.Combine(folder, LocalMaterialDeploymentClient.PackageFileName), ExchangeableMaterialPacker.PackMaterialPackage(material, textures));
        return folder;
    }

    public static byte[] Png(int width, int height, SKColor color)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(color);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
