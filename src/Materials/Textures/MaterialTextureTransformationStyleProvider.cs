/*
 * Maps the CAD material settings' texture transformation unit to the editor's TransformationStyle
 * once, at construction, and exposes the result read-only.
 */
using System;
using Eltador.Cad.Materials;

namespace Eltador.ViewModels.Materials.Textures
{
	public class MaterialTextureTransformationStyleProvider : ITextureTransformationStyleProvider
	{
		public TransformationStyle TransformationStyle { get; }

		public MaterialTextureTransformationStyleProvider(ICadMaterials materials)
		{
			TransformationStyle = Convert(materials.TextureTransformationUnit);
		}

		private static TransformationStyle Convert(TextureTransformationUnit textureTransformationUnit)
		{
			// Any unit other than Metric or Factor throws ArgumentOutOfRangeException, which makes
			// the constructor fail.
			return textureTransformationUnit switch
			{
				TextureTransformationUnit.Metric => TransformationStyle.Metric, 
				TextureTransformationUnit.Factor => TransformationStyle.Factor, 
				_ => throw new ArgumentOutOfRangeException("textureTransformationUnit", textureTransformationUnit, null), 
			};
		}
	}
}
