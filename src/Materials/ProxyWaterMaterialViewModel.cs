/*
 * Loads a water material into the water view model's values and writes them back. LoadMaterial
 * first applies the renderer's default water parameters, converting the default wind direction
 * vector into an intensity and an angle. Only then does it copy values from a WaterMaterial, so
 * any other material type keeps the defaults. UpdateMaterial writes the active values back to a
 * WaterMaterial and ignores other types.
 */
using System.Diagnostics.CodeAnalysis;
using Eltador.Cad.Materials;
using Eltador.ExtensionMethods;
using Eltador.Materials;
using Eltador.ViewModels.Materials;

namespace Eltador.ViewModels.Materials
{
	/// <summary>
	/// 	This is a proxy class used to wrap the <see cref="WaterMaterialViewModel" />.
	/// 	When the bundle features are disabled, this class is used instead to provide data loading and extraction
	/// 	for the material models.
	/// </summary>
	[ExcludeFromCodeCoverage]
	public sealed class ProxyWaterMaterialViewModel : WaterMaterialViewModel, IMaterialViewModel
	{
		public void LoadMaterial(Material material)
		{
			WaterColor.SerializedValue = MaterialDefaults.WaterColor;

			var defaultWaterParams = Eltador.RendererApi.WaterParams.Default;
			WaveHeight.SerializedValue = defaultWaterParams.WaveHeight;
			WaveScale.SerializedValue = defaultWaterParams.WaveScale;
			CausticsIntensity.SerializedValue = defaultWaterParams.CausticsIntensity;
			OverrideWindSettings.SerializedValue = defaultWaterParams.OverrideWindDirection;
			(double intensity, double angle) = WaterParamsHelper.ConvertWindDirectionToIntensityAndNormalizedAngle(
				defaultWaterParams.WindDirectionX,
				defaultWaterParams.WindDirectionY);
			WindIntensity.SerializedValue = (float)intensity;
			WindDirectionAngle.SerializedValue = (float)angle;

			if (material is not WaterMaterial waterMaterial)
			{
				return;
			}

			// CausticsIntensity is nullable on the material and is read here as present.
			CausticsIntensity.SerializedValue = (float)waterMaterial.CausticsIntensity!;
			WaveHeight.SerializedValue = (float)waterMaterial.WaveHeight;
			WaveScale.SerializedValue = (float)waterMaterial.WaveScale;

			// Only an ExplicitColor keeps its color; any other color kind loads as Transparent.
			// UpdateMaterial turns Transparent back into PerObjectColor.
			WaterColor.SerializedValue = (waterMaterial.WaterColor as ExplicitColor)?.Color.ToColor() ??
			                             SkiaSharp.SKColors.Transparent;

			// Without overrides, the override flag and wind values stay at the defaults set above.
			if (waterMaterial.WindSettingsOverrides == null)
			{
				return;
			}

			OverrideWindSettings.SerializedValue = true;

			WindIntensity.SerializedValue = (float)waterMaterial.WindSettingsOverrides.Intensity;
			WindDirectionAngle.SerializedValue = (float)waterMaterial.WindSettingsOverrides.DirectionAngle;
		}

		public void UpdateMaterial(Material material)
		{
			if (material is not WaterMaterial waterModel)
			{
				return;
			}

			waterModel.CausticsIntensity = CausticsIntensity.ActiveValue;
			waterModel.WaveHeight = WaveHeight.ActiveValue;
			waterModel.WaveScale = WaveScale.ActiveValue;

			waterModel.WaterColor = WaterColor.ActiveValue == SkiaSharp.SKColors.Transparent
				? new PerObjectColor()
				: new ExplicitColor
				{
					Color = WaterColor.ActiveValue.ToDvec3(),
				};

			// Wind overrides are written only while OverrideWindSettings is on; otherwise they are
			// cleared to null.
			waterModel.WindSettingsOverrides = OverrideWindSettings.ActiveValue
				? new WindSettings()
				{
					Intensity = WindIntensity.ActiveValue,
					DirectionAngle = WindDirectionAngle.ActiveValue,
				}
				: null;
		}
	}
}
