/*
 * Reads assetCategories.json from a given directory and turns each entry into category data keyed
 * by its English name, with a count of its listed assets.
 */
using Eltador.FileSystem;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Eltador.ViewModels.Assets.Local;

public class LocalCategoryProvider : IFileSystemCategoryProvider
{
    private readonly IFileSystemProvider _fileSystemProvider;
    private readonly ILogger _logger;

    public LocalCategoryProvider(IFileSystemProvider fileSystemProvider, ILogger logger)
    {
        _fileSystemProvider = fileSystemProvider;
        _logger = logger;
    }

    public IReadOnlyDictionary<string, FileBasedCategoryData> GetFileSystemCategories(string sourceDirectory)
    {
        string assetCategoriesFilePath = Path.Combine(sourceDirectory, LocalAssetIndexBase.AssetCategoriesFileName);
        try
        {
            if (_fileSystemProvider.Exists(assetCategoriesFilePath))
            {
                // A category without an asset list counts zero. A missing file, or any failure
                // such as two categories sharing a name, which ToDictionary rejects, yields an
                // empty dictionary; failures are also logged.
                return JsonConvert.DeserializeObject<CustomAssetsCategory[]>(_fileSystemProvider.ReadAllText(assetCategoriesFilePath))
                    .Select(c => new FileBasedCategoryData
                    {
                        Id = c.Id,
                        EnglishName = c.Name,
                        IconPath = c.IconPath,
                        Count = c.Assets?.Count ?? 0
                    }).ToDictionary(t => t.EnglishName);
            }
        }
        catch (Exception e)
        {
            _logger.LogException(e);
        }

        return new Dictionary<string, FileBasedCategoryData>();
    }
}
