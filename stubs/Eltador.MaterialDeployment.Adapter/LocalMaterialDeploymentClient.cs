// Replacement for the maker's material deployment service (a remote server): a client that serves the material library from a local folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltador.MaterialDeployment.Adapter.Clients;
using Eltador.MaterialDeployment.Adapter.DTOs;
using Newtonsoft.Json;

namespace Eltador.MaterialDeployment.Adapter
{
    /// <summary>
    /// Serves the material library from a folder (its location comes from the caller's settings):
    /// <list type="bullet">
    /// <item><c>categories.json</c>: <c>[{"Id": "&lt;guid&gt;", "Name": "Wood", "Names": {"de-DE": "Holz"}}]</c></item>
    /// <item><c>materials/&lt;guid&gt;/material.json</c>: <c>{"Revision": 3, "Name": "Oak", "Names": {"de-DE": "Eiche"},
    /// "CategoryId": "&lt;guid&gt;", "Keywords": ["wood"], "MinClientVersion": "2.0"}</c></item>
    /// <item><c>materials/&lt;guid&gt;/thumbnail.png</c> (optional) and <c>materials/&lt;guid&gt;/package.mpkg</c> (the exchangeable material package)</item>
    /// </list>
    /// </summary>
    public class LocalMaterialDeploymentClient : IMaterialDeploymentClient
    {
        public const string CategoriesFileName = "categories.json";
        public const string MaterialsDirectoryName = "materials";
        public const string MaterialFileName = "material.json";
        public const string ThumbnailFileName = "thumbnail.png";
        public const string PackageFileName = "package.mpkg";

        private readonly string _libraryDirectory;

        public LocalMaterialDeploymentClient(string libraryDirectory)
        {
            if (string.IsNullOrWhiteSpace(libraryDirectory))
            {
                throw new ArgumentException("The material library folder is not set.", nameof(libraryDirectory));
            }

            _libraryDirectory = libraryDirectory;
        }

        public sealed class LibraryCategory
        {
            public Guid Id { get; set; }
            public string Name { get; set; } = string.Empty;
            public Dictionary<string, string>? Names { get; set; }
        }

        public sealed class LibraryMaterial
        {
            public int Revision { get; set; } = 1;
            public string Name { get; set; } = string.Empty;
            public Dictionary<string, string>? Names { get; set; }
            public Guid? CategoryId { get; set; }
            public List<string>? Keywords { get; set; }
            public string? MinClientVersion { get; set; }
        }

        /// <summary>While set and not finished, a query waits for it before it reads the library, as a slow server answers late.</summary>
        public Task? QueryHold { get; set; }

        public Task<MaterialQueryMetaData> QueryAsync(CultureInfo language, string? searchTerms, Guid? categoryId, Version? clientVersion, CancellationToken cancellationToken = default)
        {
            return Task.Run(() =>
            {
                QueryHold?.Wait(cancellationToken);
                var terms = (searchTerms ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                var matches = new List<(Guid Id, LibraryMaterial Material, string Name)>();
                foreach (var (id, material) in ReadMaterials())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (clientVersion is not null && Version.TryParse(material.MinClientVersion, out var minVersion) && minVersion > clientVersion)
                    {
                        continue;
                    }

                    var name = Localize(material.Name, material.Names, language);
                    var searchable = new[] { name, material.Name }.Concat(material.Names?.Values ?? Enumerable.Empty<string>())
                        .Concat(material.Keywords ?? Enumerable.Empty<string>()).ToArray();
                    if (terms.All(term => searchable.Any(text => text.Contains(term, StringComparison.CurrentCultureIgnoreCase))))
                    {
                        matches.Add((id, material, name));
                    }
                }

                var categories = ReadCategories();
                var categoryHits = matches
                    .Where(m => m.Material.CategoryId.HasValue)
                    .GroupBy(m => m.Material.CategoryId!.Value)
                    .Select(g => new CategoryHit(
                        g.Key,
                        categories.TryGetValue(g.Key, out var category) ? Localize(category.Name, category.Names, language) : g.Key.ToString(),
                        g.Count()))
                    .OrderBy(hit => hit.Name, StringComparer.Create(language, true))
                    .ToList();

                var items = matches
                    .Where(m => categoryId is null || m.Material.CategoryId == categoryId)
                    .OrderBy(m => m.Name, StringComparer.Create(language, true))
                    .Select(m => new MaterialRevisionResponse(m.Id, m.Material.Revision))
                    .ToList();

                return new MaterialQueryMetaData
                {
                    MaterialItems = items,
                    CategoryHits = categoryHits,
                    TotalHits = items.Count,
                };
            }, cancellationToken);
        }

        public Task<Stream> GetMaterialPackageAsync(Guid materialId, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var packageFile = Path.Combine(MaterialDirectory(materialId), PackageFileName);
            if (!File.Exists(packageFile))
            {
                throw new MaterialDeploymentException($"The material library has no package of material '{materialId}'.");
            }

            return Task.FromResult<Stream>(new FileStream(packageFile, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true));
        }

        public async Task<MaterialMetaData> GetMetaAsync(Guid materialId, CultureInfo language, CancellationToken cancellationToken = default)
        {
            var material = ReadMaterial(materialId)
                           ?? throw new MaterialDeploymentException($"The material library has no material '{materialId}'.");
            var thumbnailFile = Path.Combine(MaterialDirectory(materialId), ThumbnailFileName);
            byte[]? thumbnail = File.Exists(thumbnailFile) ? await File.ReadAllBytesAsync(thumbnailFile, cancellationToken) : null;
            return new MaterialMetaData
            {
                Guid = materialId,
                Revision = material.Revision,
                Name = Localize(material.Name, material.Names, language),
                Language = language,
                Thumbnail = thumbnail,
            };
        }

        private string MaterialDirectory(Guid materialId) => Path.Combine(_libraryDirectory, MaterialsDirectoryName, materialId.ToString("D"));

        private IEnumerable<(Guid Id, LibraryMaterial Material)> ReadMaterials()
        {
            var materialsDirectory = Path.Combine(_libraryDirectory, MaterialsDirectoryName);
            if (!Directory.Exists(materialsDirectory))
            {
                yield break;
            }

            foreach (var directory in Directory.EnumerateDirectories(materialsDirectory))
            {
                if (Guid.TryParse(Path.GetFileName(directory), out var id) && ReadMaterial(id) is { } material)
                {
                    yield return (id, material);
                }
            }
        }

        private LibraryMaterial? ReadMaterial(Guid materialId)
        {
            var file = Path.Combine(MaterialDirectory(materialId), MaterialFileName);
            if (!File.Exists(file))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<LibraryMaterial>(File.ReadAllText(file));
            }
            catch (JsonException e)
            {
                throw new MaterialDeploymentException($"The data of material '{materialId}' is unreadable.", e);
            }
        }

        private Dictionary<Guid, LibraryCategory> ReadCategories()
        {
            var file = Path.Combine(_libraryDirectory, CategoriesFileName);
            if (!File.Exists(file))
            {
                return new Dictionary<Guid, LibraryCategory>();
            }

            try
            {
                var categories = JsonConvert.DeserializeObject<List<LibraryCategory>>(File.ReadAllText(file)) ?? new List<LibraryCategory>();
                return categories.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First());
            }
            catch (JsonException e)
            {
                throw new MaterialDeploymentException("The material library's categories are unreadable.", e);
            }
        }

        /// <summary>The name in the language, else in its parent language, else the default name.</summary>
        private static string Localize(string defaultName, Dictionary<string, string>? names, CultureInfo language)
        {
            if (names is not null)
            {
                for (var culture = language; !string.IsNullOrEmpty(culture.Name); culture = culture.Parent)
                {
                    var match = names.FirstOrDefault(pair => string.Equals(pair.Key, culture.Name, StringComparison.OrdinalIgnoreCase));
                    if (match.Value is not null)
                    {
                        return match.Value;
                    }
                }
            }

            return defaultName;
        }
    }
}
