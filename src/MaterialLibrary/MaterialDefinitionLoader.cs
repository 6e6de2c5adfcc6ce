/*
 * Returns a material's definition, preferring a JSON copy cached in the metadata directory and
 * falling back to the deployment client. GetDefinitionAsync reads the local file and reuses it
 * only if its revision reaches the requested one, its language equals the active language and it
 * has a thumbnail. Otherwise RequestDefinitionFromServerAsync fetches metadata in the active
 * language, maps it into a MaterialDefinition and writes it over the cache file, so a later call
 * for the same material can be served locally.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Eltador.EltadorSettings.Localization;
using Eltador.MaterialDeployment.Adapter.Clients;
using Eltador.MaterialDeployment.Adapter.DTOs;
using Eltador.Materials.Library;
using Eltador.FileSystem;
using Newtonsoft.Json;
using static Eltador.ViewModels.MaterialLibrary.MaterialDefinition;

namespace Eltador.ViewModels.MaterialLibrary;

public class MaterialDefinitionLoader
{
    private readonly IMaterialDeploymentClient _materialDeploymentClient;
    private readonly ILanguagesProvider _languagesProvider;
    private readonly MaterialEnvironment _materialEnvironment;
    private readonly IFileSystemProvider _fileSystemProvider;
    private readonly ILogger _logger;

    public MaterialDefinitionLoader(
        IMaterialDeploymentClient materialDeploymentClient,
        ILanguagesProvider languagesProvider,
        MaterialEnvironment materialEnvironment,
        IFileSystemProvider fileSystemProvider,
        ILogger logger)
    {
        _materialDeploymentClient = materialDeploymentClient;
        _languagesProvider = languagesProvider;
        _materialEnvironment = materialEnvironment;
        _fileSystemProvider = fileSystemProvider;
        _logger = logger;
    }

    public async Task<MaterialDefinition> GetDefinitionAsync(Guid materialId, int targetRevision, CancellationToken cancellationToken = default)
    {
        var materialDefinition = GetLocalDefinition(materialId);
        // When no file exists the null-conditional makes the revision comparison false, so a
        // missing cache always goes to the server; a cached revision 3 serves requests for
        // revision 2 or 3 but not 4.
        if (materialDefinition?.Revision >= targetRevision &&
            materialDefinition.Language.Equals(_languagesProvider.ActiveLanguage) &&
            materialDefinition.Thumbnail != null)
        {
            return materialDefinition;
        }

        return await RequestDefinitionFromServerAsync(materialId, cancellationToken);
    }

    private async Task<MaterialDefinition> RequestDefinitionFromServerAsync(Guid materialId, CancellationToken cancellationToken = default)
    {
        MaterialMetaData metadata = await _materialDeploymentClient.GetMetaAsync(materialId, _languagesProvider.ActiveLanguage, cancellationToken);
        // Checking cancellation after the fetch stops a cancelled request from building or caching
        // a definition.
        cancellationToken.ThrowIfCancellationRequested();

        var materialDefinition = new MaterialDefinition
        {
            Id = metadata.Guid,
            Revision = metadata.Revision,
            Name = metadata.Name,
            Language = metadata.Language,
            Thumbnail = metadata.Thumbnail
        };

        // Write failures are logged inside StoreDefinitionAsync, so the fetched definition is
        // still returned when the cache cannot be written.
        await StoreDefinitionAsync(materialDefinition);
        return materialDefinition;
    }

    private MaterialDefinition GetLocalDefinition(Guid materialId)
    {
        // The cache file name is the material identifier plus .json, the same name
        // StoreDefinitionAsync writes, which lets a stored definition be found on the next call.
        string location = Path.Combine(_materialEnvironment.MetaDataDirectory, $"{materialId}.json");
        if (_fileSystemProvider.Exists(location))
        {
            return JsonConvert.DeserializeObject<MaterialDefinition>(_fileSystemProvider.ReadAllText(location));
        }

        return null;
    }

    private async Task StoreDefinitionAsync(MaterialDefinition definition)
    {
        try
        {
            string directory = _materialEnvironment.MetaDataDirectory;
            // The metadata directory is created before writing so the first store on a machine has
            // a folder to write into.
            _fileSystemProvider.CreateDirectory(directory);
            await _fileSystemProvider.WriteAllTextAsync(Path.Combine(directory, $"{definition.Id}.json"), JsonConvert.SerializeObject(definition));
        }
        catch (Exception exception)
        {
            _logger.LogException(exception, $"Unable to locally store material definition for '{definition.Id}'");
        }
    }
}
