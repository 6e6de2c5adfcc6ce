/*
 * Writes materials into package files and reads them back, and both directions run a license check
 * first. Export asks the texture helper for the material's textures, packs the material and its
 * textures into one byte array and writes that array to the target path. Import unpacks a package
 * stream. When the package holds textures, the helper writes them under ImportedTexturesPath and
 * asks the caller through a callback whether to overwrite existing files. The target folder comes
 * from a setting, falls back to an ImportedTextures folder in the user folder, and a change of
 * that setting is raised as a property change.
 */
using System.IO;
using System.Linq;
using Eltador.EltadorSettings;
using Eltador.FileFormats.ExchangeableMaterials;
using Eltador.FileSystem;
using Eltador.License.Services;

namespace Eltador.ViewModels.Materials.ExchangeableExport
{
    public sealed class ExchangeableMaterialExporter : ObservableObject, IExchangeableMaterialExporter
    {
        private readonly ExchangeableMaterialTextureFilesHelper _exchangeableMaterialTextureFileHelper;
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly ISettingsDataProvider _settingsDataProvider;
        private readonly IChaosSessionManager _chaosSessionManager;

        /// <summary>
        /// Set once at construction and used whenever the setting is null or empty.
        /// </summary>
        private readonly string _defaultImporedTexturesPath;

        public string ImportedTexturesPath
        {
            get
            {
                var settingValue = _settingsDataProvider.CurrentSettingsData.GetValue<Setting.ImportedTexturesPath, string>();
                // An empty string counts as unset, so clearing the setting returns the default
                // folder again.
                return string.IsNullOrEmpty(settingValue) ? _defaultImporedTexturesPath : settingValue;
            }
        }

        public ExchangeableMaterialExporter(
            ExchangeableMaterialTextureFilesHelper textureFileHelper,
            IFileSystemProvider fileSystemProvider,
            IApplicationDirectories applicationDirectories,
            ISettingsDataProvider settingsDataProvider,
            IChaosSessionManager chaosSessionManager)
        {
            _exchangeableMaterialTextureFileHelper = textureFileHelper;
            _fileSystemProvider = fileSystemProvider;
            _settingsDataProvider = settingsDataProvider;
            _chaosSessionManager = chaosSessionManager;

            _defaultImporedTexturesPath = Path.Combine(applicationDirectories.UserFolder, "ImportedTextures");
            // The getter reads the setting afresh on every call and keeps no field, so this
            // subscription is what lets bindings on ImportedTexturesPath refresh.
            _settingsDataProvider.CurrentSettingsData.SettingChanged += CurrentSettingsData_SettingsChanged;
        }

        private void CurrentSettingsData_SettingsChanged(object sender, SettingChangedEventArgs e)
        {
            if (e.SettingType == typeof(Setting.ImportedTexturesPath))
            {
                RaisePropertyChanged(nameof(ImportedTexturesPath));
            }
        }

        /// <inheritdoc />
        public void ExportMaterial(ExchangeableMaterial material, string packageFile)
        {
            // Runs before any texture is read and before the file is written.
            _chaosSessionManager.VerifyLicense(ProductId.Eltador);
            var textures = _exchangeableMaterialTextureFileHelper.GetMaterialTextures(material);
            byte[] data = ExchangeableMaterialPacker.PackMaterialPackage(material, textures);
            _fileSystemProvider.WriteAllBytes(packageFile, data);
        }

        /// <inheritdoc />
        public bool TryImportMaterial(string packageFile, System.Func<string, bool> confirmTextureOverwrite, out ExchangeableMaterial material)
        {
            // The stream is disposed when this method returns, after the overload has finished
            // reading it and writing its textures.
            using var packageStream = _fileSystemProvider.OpenRead(packageFile);
            return TryImportMaterial(packageStream, confirmTextureOverwrite, out material);
        }

        /// <inheritdoc />
        public bool TryImportMaterial(Stream packageStream, System.Func<string, bool> confirmTextureOverwrite, out ExchangeableMaterial material)
        {
            _chaosSessionManager.VerifyLicense(ProductId.Eltador);

            // The package is unpacked before textures are handled, so a package without textures
            // returns its material without touching the disk.
            var unpackedMaterial = ExchangeableMaterialPacker.UnpackMaterialPackage(packageStream);

            // No need to write to disk if material has no textures at all
            if (unpackedMaterial.Textures.Any() &&
                !_exchangeableMaterialTextureFileHelper.TryWriteMaterialTexturesToTargetDirectory(
                    ImportedTexturesPath,
                    unpackedMaterial.Material,
                    unpackedMaterial.Textures,
                    confirmTextureOverwrite))
            {
                // When the helper reports that the textures were not written, the import fails
                // with a null material, so callers must check the return value before using the
                // material.
                material = null;
                return false;
            }

            material = unpackedMaterial.Material;
            return true;
        }
    }
}
