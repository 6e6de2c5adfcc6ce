using System;

using Eltador.Cad.Assets;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;
using Eltador.FileSystem;

namespace Eltador.ViewModels.Assets.Local;

/// <summary>Represents an index for Asset packages on the local file system.</summary>
public class LocalAssetIndex : LocalAssetIndexBase
{
    private readonly ISettingsDataProvider _settingsDataProvider;

    /// <inheritdoc/>
    public override string SourceDirectory => _settingsDataProvider.CurrentSettingsData.GetValue<LocalAssetsDirectory, string>();

    /// <inheritdoc/>
    protected override AssetSourceType AssetSourceType { get; } = AssetSourceType.Local;

    /// <summary>Initializes a new instance of the <see cref="LocalAssetIndex"/> class.</summary>
    /// <param name="fileSystemProvider">The provider for file related operations.</param>
    /// <param name="parser">The configured asset definition parser.</param>
    /// <param name="settingsDataProvider">The settings data provider that contains user configurations.</param>
    /// <param name="logger">The logger.</param>
    public LocalAssetIndex(
        IFileSystemProvider fileSystemProvider,
        AssetDefinitionParser parser,
        ISettingsDataProvider settingsDataProvider,
        ILogger? logger)
        : base(fileSystemProvider, parser, logger)
    {
        _settingsDataProvider = settingsDataProvider;
        // The handler is never removed, so the settings data holds a reference to this index.
        _settingsDataProvider.CurrentSettingsData.SettingChanged += SettingsDataProvider_OnSettingsDataChanged;

        InitializeIndex();
    }

    private void SettingsDataProvider_OnSettingsDataChanged(object? sender, SettingChangedEventArgs e)
    {
        if (e.SettingType == typeof(LocalAssetsDirectory))
        {
            // Only a change of the asset directory rebuilds the index; other settings are ignored.
            InitializeIndex();
        }
    }

    /// <inheritdoc/>
    protected override bool FilterMetaFile(Guid id, AssetDefinitionHead head) => !head.IsEltadorAsset;
}
