/*
 * Extension methods that pack the separate red, green and blue fields of renderer parameter
 * structures into a GlmSharp dvec3 in R, G, B order, for the water, tint, diffuse and emissive
 * colors.
 */
using Eltador.RendererApi;
using GlmSharp;

namespace Eltador.ViewModels.Materials;

public static class MaterialExtensions
{
    public static dvec3 GetWaterColor(this WaterParams material) => new(
        material.WaterColorR,
        material.WaterColorG,
        material.WaterColorB
    );

    public static dvec3 GetTintColor(this MaterialParameter material) => new(
        material.tintColorR,
        material.tintColorG,
        material.tintColorB
    );

    public static dvec3 GetDiffuseColor(this MaterialParameter material) => new(
        material.diffuseColorR,
        material.diffuseColorG,
        material.diffuseColorB
    );

    public static dvec3 GetEmissiveColor(this MaterialParameter material) => new(
        material.emissiveColorR,
        material.emissiveColorG,
        material.emissiveColorB
    );
}
