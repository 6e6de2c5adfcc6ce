/*
 * Turns a downloaded content package into an ExchangeableMaterial. ConvertMaterialAsync loads the
 * package for its name and revision, picks the first representation whose material file ends in
 * .vrmat, resolves that path through the client and hands it to VrmatConvert, which yields
 * material parameters and a texture list. Each texture file name is then resolved and overwritten
 * in place before the static helpers map types, colors, matrices and textures into the exchange
 * format. A missing material file, an unresolved path or a failed conversion ends in an
 * AIMaterialGeneratorException.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Chaos.Cosmos.Client;
using Content.V1Beta2;
using Eltador.FileFormats.ExchangeableMaterials;
using Eltador.VRay.Material;

namespace Eltador.ViewModels.Materials.AIMaterialGenerator;

public class AIMaterialGeneratorConverter : IAIMaterialGeneratorConverter
{
    /// <summary>
    /// Identifies the material file among representation paths; the comparison ignores case.
    /// </summary>
    private const string VRayMaterialExtension = ".vrmat";
    private readonly ICosmosClient _cosmosClient;

    public AIMaterialGeneratorConverter(ICosmosClient cosmosClient)
    {
        _cosmosClient = cosmosClient;
    }

    public async Task<ExchangeableMaterial> ConvertMaterialAsync(Guid packageId, uint revisionNumber, string languageCode, CancellationToken cancellationToken = default)
    {
        // Load package
        var packageIdToken = packageId.ToString();
        var package = await _cosmosClient.GetPackageAsync(packageIdToken, revisionNumber, languageCode, cancellationToken);
        var packageName = package.Details.Name;
        // Revision zero is replaced by the package's current revision so the representation and
        // file lookups use a concrete number; a request for 0 on a package at revision 5 continues
        // with 5.
        if (revisionNumber == 0)
        {
            revisionNumber = package.Details.CurrentRevision.Number;
        }

        // Find material file path
        var representations = await _cosmosClient.GetRepresentationsAsync(packageIdToken, revisionNumber, cancellationToken);
        var vrmatFilePath = representations
            .Select((Representation representation) => representation.Material.File.Path)
            .FirstOrDefault(filePathToken => !string.IsNullOrEmpty(filePathToken) && filePathToken.EndsWith(VRayMaterialExtension, StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrEmpty(vrmatFilePath))
        {
            throw new AIMaterialGeneratorException($"Unable to find material in package '{packageIdToken}', revision {revisionNumber}.");
        }

        // Load VRmat file
        string? vrmatFile = await _cosmosClient.ResolveFilePathAsync(packageIdToken, revisionNumber, vrmatFilePath, cancellationToken);
        if (string.IsNullOrEmpty(vrmatFile))
        {
            throw new AIMaterialGeneratorException($"Failed to resolve material for package '{packageIdToken}', revision {revisionNumber}.");
        }

        var result = VrmatConvert.ProcessVrmatFile(vrmatFile, out var materialParams, out var texturesParams);
        // Only the three failure results throw; every other result falls through to texture
        // resolution.
        switch (result)
        {
            case ConvertResult.InvalidParameters:
                throw new AIMaterialGeneratorException($"Invalid parameters for material '{vrmatFile}', package '{packageIdToken}', revision {revisionNumber}.");
            case ConvertResult.ParsingFailed:
                throw new AIMaterialGeneratorException($"Failed to parse material '{vrmatFile}', package '{packageIdToken}', revision {revisionNumber}.");
            case ConvertResult.ConversionFailed:
                throw new AIMaterialGeneratorException($"Failed to convert material '{vrmatFile}', package '{packageIdToken}', revision {revisionNumber}.");
        }

        // Resolve all texture file paths
        for (int i = 0; i < texturesParams.Length; i++)
        {
            string texturePath = texturesParams[i].FileName;
            // Texture names are prefixed with a slash before resolving, so "maps/wood.png" becomes
            // "/maps/wood.png" while "/maps/wood.png" is left unchanged.
            if (!texturePath.StartsWith('/')) texturePath = $"/{texturePath}";

            // Resolve and update file path
            string? resolvedTexturePath = await _cosmosClient.ResolveFilePathAsync(packageIdToken, revisionNumber, texturePath, cancellationToken);
            if (string.IsNullOrEmpty(resolvedTexturePath))
            {
                throw new AIMaterialGeneratorException($"Failed to resolve texture '{texturePath}' for material '{vrmatFile}', package '{packageIdToken}', revision {revisionNumber}.");
            }

            // The resolved path replaces the name inside the same array that ConvertMaterial
            // reads, so every texture in the result points at a resolved file.
            texturesParams[i].FileName = resolvedTexturePath;
        }

        return ConvertMaterial(packageName, materialParams, texturesParams);
    }

    private static ExchangeableMaterial ConvertMaterial(string materialName, MaterialParams materialParams, TextureParams[] textureParams)
    {
        // Each texture slot is filled by searching the resolved texture list for its type, so one
        // array supplies the diffuse, mask, bump and roughness textures.
        return new ExchangeableMaterial
        {
            // Standard params
            Name = materialName,
            Type = ConvertMaterialType(materialParams.MaterialType),
            DiffuseColor = ConvertColor(materialParams.AlbedoColor),
            DiffuseTexture = ConvertTexture(textureParams, TextureType.Diffuse),
            ImageFade = materialParams.ImageFade,
            Opacity = materialParams.Opacity,
            MaskTexture = ConvertTexture(textureParams, TextureType.Mask),
            TintColor = ConvertColor(materialParams.TintColor),
            EmissiveColor = ConvertColor(materialParams.EmissiveColor),
            BumpAmount = materialParams.BumpAmount,
            BumpMapType = ConvertBumpMapType(materialParams.BumpMapType),
            BumpTexture = ConvertTexture(textureParams, TextureType.Bump),
            Roughness = materialParams.Roughness,
            RoughnessTexture = ConvertTexture(textureParams, TextureType.Roughness),
            Metallic = materialParams.Metallic,
            Specular = materialParams.Specular,
            Refraction = materialParams.Refraction,
            DoubleSided = materialParams.IsDoubleSided,
            IsSolidGlass = materialParams.IsSolidGlass
        };
    }

    /// <summary>
    /// Material types without a listed case map to Standard instead of failing the conversion.
    /// </summary>
    private static ExchangeableMaterialType ConvertMaterialType(MaterialType materialType) => materialType switch
    {
        MaterialType.Standard => ExchangeableMaterialType.Standard,
        MaterialType.Glass => ExchangeableMaterialType.Glass,
        MaterialType.Metal => ExchangeableMaterialType.Metal,
        MaterialType.Liquid => ExchangeableMaterialType.Liquid,
        MaterialType.Light => ExchangeableMaterialType.Light,
        MaterialType.Fog => ExchangeableMaterialType.Fog,
        _ => ExchangeableMaterialType.Standard
    };

    /// <summary>
    /// Bump map types other than Emboss, Deboss and Normal map to None.
    /// </summary>
    private static ExchangeableBumpMapKind ConvertBumpMapType(BumpMapType bumpMapType) => bumpMapType switch
    {
        BumpMapType.Emboss => ExchangeableBumpMapKind.Emboss,
        BumpMapType.Deboss => ExchangeableBumpMapKind.Deboss,
        BumpMapType.Normal => ExchangeableBumpMapKind.Normal,
        _ => ExchangeableBumpMapKind.None
    };

    private static ExchangeableMaterialTexture? ConvertTexture(TextureParams[] textureParams, TextureType textureType)
    {
        // Takes the first texture of the requested type; further textures of that type are
        // dropped, and when none exists the slot gets the default value.
        return textureParams
            .Where(texture => texture.Type == textureType)
            .Select(ConvertTexture)
            .FirstOrDefault();
    }

    private static ExchangeableMaterialTexture ConvertTexture(TextureParams textureParams)
    {
        return new ExchangeableMaterialTexture
        {
            File = textureParams.FileName,
            Transformation = ConvertMatrix(textureParams.Matrix),
            Brightness = textureParams.Brightness,
            IsInverted = textureParams.IsInverted
        };
    }

    private static float[] ConvertMatrix(Matrix matrix)
    {
        var floatArray = new float[9];
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                // Flattens the 3x3 matrix with the first index major: element [i, j] lands at i*3
                // + j, so [1, 2] goes to index 5 and [2, 0] to index 6.
                int index = (i * 3) + j;
                floatArray[index] = matrix[i, j];
            }
        }

        return floatArray;
    }

    /// <summary>
    /// Returns a three-element array in red, green, blue order.
    /// </summary>
    private static float[] ConvertColor(Color color)
    {
        // Alpha is not being used and discarded
        return new float[] { color.Red, color.Green, color.Blue };
    }
}
