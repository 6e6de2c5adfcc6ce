/*
 * Lets the user pick one of several alternative materials for one submesh across many placed
 * assets. The constructor turns the options into Selections and keeps two maps between a
 * selection's position and its material index. Placed assets are tallied by position, and a mix of
 * positions starts SelectedIndex at -1, which shows no Preview. GetData maps the chosen position
 * back to a material index.
 */
using Eltador.FileFormats.AssetFormat;
using Eltador.Materials;
using Eltador.RendererApi;
using Eltador.SceneModel;
using Eltador.ViewModels.Assets;
using Customization = Eltador.ViewModels.Assets.Customization;
using Eltador.ViewModels.Materials;
using SkiaSharp;

namespace Eltador.ViewModels.RendererAssetLibrary;

public sealed class SelectiveAssetCustomizationViewModel : ObservableObject, IAssetMaterialCustomizationViewModel
{
    private readonly Dictionary<short, int> _uniqueIndices = new();
    /// <summary>
    /// Maps each position in Selections to its material index, with the reverse map below. For
    /// example, options (5, m0) and (9, m1) give {0: 5, 1: 9} and {5: 0, 9: 1}.
    /// </summary>
    private readonly Dictionary<int, short> _materialMap = new();
    private readonly Dictionary<short, short> _reverseMaterialMap = new();

    public event EventHandler StateChanged;

    public (short, short) SubmeshKey { get; }
    public int Index { get; init; }
    public IReadOnlyList<Material> Selections { get; }

    public AssetCustomizationSetting<short> SelectedIndex { get; }
    public Material Preview => SelectedIndex.ActiveValue >= 0 ? Selections[SelectedIndex.ActiveValue] : null;

    public bool IsMultiValue => SelectedIndex.IsMultiValue;

    public bool IsCustomized => SelectedIndex.ActiveValue != DefaultIndex;

    public short DefaultIndex { get; }

    public SelectiveAssetCustomizationViewModel(
        (short, short) submeshKey,
        List<(short index, Eltador.Materials.ExportedMaterial)> materialOptions,
        IEnumerable<Customization.AlternativeMaterial?> placedAssetConfigurations)
    {
        SubmeshKey = submeshKey;

        var materialSelections = new List<Material>(materialOptions.Count);

        // Define the customization options
        // Add materials as selections
        foreach ((short index, Eltador.Materials.ExportedMaterial material) in materialOptions)
        {
            _materialMap[materialSelections.Count] = index;
            // If two options share a material index, the reverse map keeps the later position.
            _reverseMaterialMap[index] = (short)materialSelections.Count;
            materialSelections.Add(AssetCustomizationsViewModel.ConvertMaterial(material));
        }

        // Position 0, the first option, is the default.
        DefaultIndex = 0;

        Selections = materialSelections;

        // Collect unique material indices from all placed assets
        foreach (Customization.AlternativeMaterial? config in placedAssetConfigurations)
        {
            // A configured MaterialIndex must be among the options, or this lookup throws;
            // unconfigured assets count as the default position.
            short index = config.HasValue ? _reverseMaterialMap[config.Value.MaterialIndex] : DefaultIndex;
            if (_uniqueIndices.TryGetValue(index, out int count))
                _uniqueIndices[index] = ++count;
            else
                _uniqueIndices[index] = 1;
        }

        bool isMultiValue = _uniqueIndices.Count > 1;
        // With no placed assets the tally is empty, and FirstOrDefault yields 0, the default.
        SelectedIndex = new AssetCustomizationSetting<short>(
            isMultiValue ? (short)-1 : _uniqueIndices.Keys.FirstOrDefault(), DefaultIndex, isMultiValue);

        SelectedIndex.SettingChanged += OnSettingChanged;
    }

    private void OnSettingChanged(object sender, EventArgs e)
    {
        StateChanged?.Invoke(this, EventArgs.Empty);

        if (ReferenceEquals(sender, SelectedIndex)) {
            RaisePropertyChanged(nameof(Preview));
        }

        RaisePropertyChanged(nameof(IsMultiValue));
    }

    public (
        (short, short) SubmeshKey,
        Customization.IMaterialCustomizationData)? GetData()
    {
        if (SelectedIndex.ActiveValue == DefaultIndex)
            return null;
        
        // A multi-valued -1 is clamped to 0 here, so it reports the first option's material index.
        short index = Math.Max((short)0, SelectedIndex.ActiveValue);

        return (SubmeshKey, new Customization.AlternativeMaterial
        {
            MaterialIndex = _materialMap[index]
        });
    }

    public void ResetData()
    {
        SelectedIndex.SetToDefault();
    }
}
