/*
 * Edits the albedo colour of one submesh across several placed assets at once. The constructor
 * tallies the colours the placed assets use, seeds AlbedoColor with one of them, and flags it as
 * multi-valued when they differ. Each setting change then refreshes a recoloured copy of the
 * original material as Preview. GetData turns a non-default colour back into customization data.
 */
using Eltador.ExtensionMethods;
using Eltador.FileFormats.AssetFormat;
using Eltador.Materials;
using Eltador.RendererApi;
using Eltador.SceneModel;
using Eltador.ViewModels.Assets;
using Customization = Eltador.ViewModels.Assets.Customization;
using Eltador.ViewModels.Materials;
using GlmSharp;
using SkiaSharp;

namespace Eltador.ViewModels.RendererAssetLibrary;

public sealed class PartialAssetCustomizationViewModel : ObservableObject, IAssetMaterialCustomizationViewModel
{
    private readonly Material _originalMaterial;
    /// <summary>
    /// Counts placed assets per distinct colour; only the number of keys decides whether the
    /// setting is multi-valued.
    /// </summary>
    private readonly Dictionary<SKColor, int> _uniqueColors = new();

    public event EventHandler StateChanged;

    public AssetCustomizationSetting<SKColor> AlbedoColor { get; }
    public (short, short) SubmeshKey { get; }
    public int Index { get; init; }
    public Material Preview { get; private set; }

    public bool IsCustomized => AlbedoColor != null && AlbedoColor.ActiveValue != DefaultColor;

    public bool IsMultiValue => AlbedoColor?.IsMultiValue ?? false;

    public SKColor DefaultColor { get; }

    public PartialAssetCustomizationViewModel(
        (short, short) submeshKey, Eltador.Materials.ExportedMaterial originalMaterial,
        PartialAssetMaterialCustomization customization, IEnumerable<Customization.PlacedAssetPartialMaterial?> placedAssetConfigurations)
    {
        SubmeshKey = submeshKey;
        _originalMaterial = AssetCustomizationsViewModel.ConvertMaterial(originalMaterial);

        // The original material's diffuse colour becomes the default against which customization
        // is judged.
        dvec3 diffuse = originalMaterial.Material.GetDiffuseColor();
        DefaultColor = diffuse.ToColor();

        // Define the customization options
        if (customization.CustomizableProperties.Contains(AssetMaterialProperty.Albedo))
        {
            // Collect unique colors from all placed assets
            foreach (Customization.PlacedAssetPartialMaterial? config in placedAssetConfigurations)
            {
                // A placed asset with no configuration counts as the default colour. For example,
                // two unconfigured assets and one red one give {default: 2, red: 1}, which is two
                // keys, so the setting is multi-valued.
                SKColor color = config.HasValue
                    ? new[] {config.Value.Albedo_R, config.Value.Albedo_G, config.Value.Albedo_B}.ToColor()
                    : DefaultColor;
                if (_uniqueColors.TryGetValue(color, out int count))
                    _uniqueColors[color] = ++count;
                else
                    _uniqueColors[color] = 1;
            }
            // With no placed assets the dictionary is empty, so the default colour is used.
            SKColor mainColor = _uniqueColors.Keys.FirstOrDefault(DefaultColor);
            AlbedoColor = new AssetCustomizationSetting<SKColor>(
                mainColor,
                DefaultColor, _uniqueColors.Count > 1);
            // Runs after AlbedoColor is assigned, so IsMultiValue is set here and mixed colours
            // get no preview.
            UpdatePreview(mainColor);
            AlbedoColor.SettingChanged += OnSettingChanged;
        }
    }

    private void OnSettingChanged(object sender, EventArgs e)
    {
        StateChanged?.Invoke(this, EventArgs.Empty);

        // Only a change coming from AlbedoColor itself rebuilds the preview; StateChanged is
        // raised first for every change.
        if (AlbedoColor?.ActiveValue is { } activeAlbedoColor)
        {
            SKColor availableColor = activeAlbedoColor;

            if (ReferenceEquals(sender, AlbedoColor))
            {
                UpdatePreview(availableColor);
                RaisePropertyChanged(nameof(AlbedoColor));
            }
        }

        RaisePropertyChanged(nameof(IsMultiValue));
        RaisePropertyChanged(nameof(IsCustomized));
    }

    private void UpdatePreview(SKColor color)
    {
        // Channels are scaled from 0–255 bytes to floats, so Green 128 becomes about 0.502. The
        // with expressions leave _originalMaterial unchanged.
        Preview = IsMultiValue ? null : _originalMaterial with
        {
            MaterialData = _originalMaterial.MaterialData with
            {
                diffuseColorR = color.Red / 255.0f,
                diffuseColorG = color.Green / 255.0f,
                diffuseColorB = color.Blue / 255.0f,
            }
        };
        RaisePropertyChanged(nameof(Preview));
    }

    public (
        (short, short) SubmeshKey,
        Customization.IMaterialCustomizationData)? GetData()
    {
        // Null means there is nothing to store: either there is no albedo option, or the colour
        // equals the default.
        if (AlbedoColor == null || AlbedoColor.ActiveValue == DefaultColor)
            return null;

        var c = AlbedoColor.ActiveValue.ToNormalisedValues();
        return (SubmeshKey, new Customization.PlacedAssetPartialMaterial()
        {
            Albedo_R = c.r, Albedo_G = c.g, Albedo_B = c.b
        });
    }

    public void ResetData()
    {
        // Does nothing when albedo is not customizable.
        AlbedoColor?.SetToDefault();
    }
}
