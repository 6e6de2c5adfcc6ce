/*
 * Builds an ExportedMaterial step by step: settings objects are applied, a material type and name
 * are set, and CreateExportMaterial produces the result. Texture-related apply methods accept an
 * optional collection of exceptions for texture warnings.
 */
using System;
using System.Collections.Generic;
using Eltador.Cad.Materials;
using Eltador.Materials;

namespace Eltador.ViewModels.Renderer;

public interface IExportMaterialCreator
{
	/// <summary>
	/// textureWarnings defaults to null, so callers may omit the warnings collection.
	/// </summary>
	void ApplyAlbedoSettings(AlbedoSettings defaultMaterialAlbedo, ICollection<Exception>? textureWarnings = null);
	void ApplyHeightSettings(HeightSettings heightSettings, ICollection<Exception>? textureWarnings = null);
	void ApplyFullReflectionSettings(FullReflectionSettings fullReflectionSettings, ICollection<Exception>? textureWarnings = null);
	void ApplyBasicReflectionSettings(BasicReflectionSettings basicReflectionSettings, ICollection<Exception>? textureWarnings = null);
	void ApplyTransparencySettings(TransparencySettings transparencySettings, ICollection<Exception>? textureWarnings = null);
	void ApplyMaskTextureTransparencySettings(MaskTextureTransparencySettings maskTextureTransparencySettings, ICollection<Exception>? textureWarnings = null);
	/// <summary>
	/// Unlike the texture-based apply methods above, straw, water and illumination settings take no
	/// warnings collection.
	/// </summary>
	void ApplyStrawSettings(StrawSettings strawSettings);
	void ApplyWaterSettings(WaterMaterial waterMaterial);
	void ApplyIlluminationSettings(IlluminationSettings illuminationSettings);
	void SetTypeToGrass();
	void SetTypeToCarpet();
	void SetTypeToWater();
	void SetTypeToFoliage();
	void SetTypeToClearcoat();
	void SetTypeToGlass();
	void SetName(string name);
	ExportedMaterial CreateExportMaterial();
}
