/*
 * Exports a scene to a JSON file after rewriting the skybox entry of each visual settings preset.
 * A preset keeps a skybox only if its horizon source is "[Skybox]" and its skybox file exists.
 * That file is copied into a skybox folder next to the output file, and the preset is pointed at
 * the relative path of the copy. Every other preset gets an empty skybox value. The scene is then
 * serialized as indented JSON, with settings passing through the settings converter.
 */
using Eltador.EltadorSettings;
using Eltador.FileSystem;
using System.Text.Json;

namespace Eltador.ViewModels.Standalone;

public sealed class SceneDataExporter
{
    private readonly IFileSystemProvider _fileSystem;
    private readonly ISceneDataProvider _sceneDataProvider;
    private readonly SettingsSerializer _settingsSerializer;

    /// <summary>
    /// Relative folder taken from the horizon textures provider. It sets where copies go beside the
    /// output file and is also the prefix of the path stored in the preset.
    /// </summary>
    private readonly string _relativeSkyboxDir;

    private readonly JsonSerializerOptions _jsonSerializerOptions;

    public SceneDataExporter(
        IFileSystemProvider fileSystemProvider,
        ISceneDataProvider sceneDataProvider,
        IHorizonTexturesProvider horizonTexturesProvider,
        SettingsSerializer settingsSerializer)
    {
        _fileSystem = fileSystemProvider;
        _sceneDataProvider = sceneDataProvider;
        _settingsSerializer = settingsSerializer;

        _jsonSerializerOptions = new JsonSerializerOptions
        {
            Converters =
            {
                new SettingsJsonConverter(_settingsSerializer)
            },
            WriteIndented = true,
        };

        _relativeSkyboxDir = horizonTexturesProvider.RelativePath;
    }
    
    public async Task ExportSceneDataAsync(string outputFilePath)
    {
        SceneData sceneData = await _sceneDataProvider.GetSceneDataAsync().ConfigureAwait(false);

        // Holds each name returned by GetNextValidIndexName, so later calls see the names already
        // given out in this export.
        List<string> validSkyboxFileNames = new();
        foreach (SettingsData visualSettingsPreset in sceneData.VisualSettingsPresets.Values.Select(p => p.SettingsData))
        {
            if (visualSettingsPreset.TryGetValue<Setting.SkyboxFile>(out Setting.SkyboxFile skyboxFile) &&
                visualSettingsPreset.TryGetValue<Setting.HorizonSource>(out Setting.HorizonSource horizonSource) &&
                horizonSource.Value == "[Skybox]" && _fileSystem.Exists(skyboxFile.Value))
            {
                // Add all valid skybox files to the target scene and make use visual preset paths relative to the location of the scene.
                string validSkyboxFileName =
                    Helper.NameHelper.GetNextValidIndexName(validSkyboxFileNames, Path.GetFileNameWithoutExtension(skyboxFile.Value), " ");
                validSkyboxFileNames.Add(validSkyboxFileName);
                // Skybox folder beside the output file: for output C:\out\scene.json and relative
                // folder Sky this is C:\out\Sky. The ! assumes outputFilePath has a directory
                // part.
                string targetFileNeededAtDesktop = Path.Combine(Path.GetDirectoryName(outputFilePath)!, _relativeSkyboxDir);
                string targetFileNeededAtTarget = validSkyboxFileName + Path.GetExtension(skyboxFile.Value);

                string targetFileNeededAtSource =
                    Path.Combine(targetFileNeededAtDesktop, targetFileNeededAtTarget);

                _fileSystem.CreateDirectory(targetFileNeededAtDesktop);
                // The copy overwrites, so exporting again to the same place replaces earlier
                // copies.
                _fileSystem.Copy(skyboxFile.Value, targetFileNeededAtSource, overwrite: true);
                // Stores the relative path, such as Sky\name.png, in place of the original source
                // path.
                visualSettingsPreset.Set(
                    new Setting.SkyboxFile
                    {
                        Value = Path.Combine(_relativeSkyboxDir, targetFileNeededAtTarget),
                    });
            }
            else
            {
                // A missing file or another horizon source gives an empty value, so the original
                // source path is never written out.
                visualSettingsPreset.Set(
                    new Setting.SkyboxFile
                    {
                        Value = string.Empty,
                    });
            }
        }

        string exportContent = JsonSerializer.Serialize(sceneData, _jsonSerializerOptions);

        // Creates the output folder here because the skybox folder is only created when at least
        // one skybox is copied.
        _fileSystem.CreateDirectory(Path.GetDirectoryName(outputFilePath));
        await _fileSystem.WriteAllTextAsync(outputFilePath, exportContent).ConfigureAwait(false);
    }
}
