/*
 * Supplies category data for offline asset browsing. It registers category icons with the icon
 * resources and reads the category map from assetCategories.json in a given source directory.
 */
using Eltador.EltadorSettings.Localization;
using Eltador.FileSystem;
using Eltador.ViewModels.Assets.Local;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

#nullable enable

namespace Eltador.ViewModels.Assets
{
    public class CategoryIconProvider : IOfflineCategoryProvider
    {
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly ICategoryIconResources _categoryIconResources;
        /// <summary>
        /// Category IDs in this set are skipped when icons are registered.
        /// </summary>
        private readonly HashSet<Guid> _downloadedCategories = new();

        public CategoryIconProvider(ILanguagesProvider languagesProvider, IFileSystemProvider fileSystemProvider, ICategoryIconResources categoryIconResources)
        {
            _fileSystemProvider = fileSystemProvider;
            _categoryIconResources = categoryIconResources;
        }

        /// <summary>
        /// Registers an icon for each category that has an icon path and is not in the set;
        /// categories without a path are ignored.
        /// </summary>
        public void EnsureOfflineCategoryIconsLoaded(IEnumerable<FileSystemCategoryHitGroup> categories)
        {
            foreach (var category in categories)
            {
                if (_downloadedCategories.Contains(category.Identifier))
                    continue;

                if (category.IconPath is not null)
                {
                    _categoryIconResources.AddIcon(category.Identifier, category.EnglishName, category.IconPath);
                }
            }
        }

        public IReadOnlyDictionary<string, FileBasedCategoryData> GetFileSystemCategories(string sourceDirectory)
        {
            var typesFile = Path.Combine(sourceDirectory, "assetCategories.json");
            // A missing file returns an empty dictionary, and so does any failure while checking,
            // reading or parsing it.
            try
            {
                if (_fileSystemProvider.Exists(typesFile))
                {
                    return JsonConvert.DeserializeObject<Dictionary<string, FileBasedCategoryData>>(_fileSystemProvider.ReadAllText(typesFile))!;
                }
            }
            catch
            {
            }

            return new Dictionary<string, FileBasedCategoryData>();
        }
    }
}
