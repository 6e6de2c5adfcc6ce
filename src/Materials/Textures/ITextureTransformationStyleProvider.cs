/*
 * Exposes the texture transformation style, either metric or factor.
 */
using SkiaSharp;

namespace Eltador.ViewModels.Materials.Textures;

public interface ITextureTransformationStyleProvider
{
    TransformationStyle TransformationStyle { get; }
}
