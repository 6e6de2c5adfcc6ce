/*
 * Tracks when mesh and material content items were first seen, so recent items can be flagged as
 * new. For each content type, the constructor loads a JSON map from item id to date and keeps it
 * in memory with its file path. A file that cannot be read is logged, and its map starts empty.
 * IsNew treats an item as new for seven days after its recorded date, and GetNewItems filters the
 * known ids through it. RegisterNewItems records unseen ids and persists the map through
 * WriteNewItemsData when something changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eltador.Content;
using Eltador.FileSystem;
using Eltador.Materials.Library;
using Newtonsoft.Json;
using Directory = System.IO.Directory;
using File = System.IO.File;

namespace Eltador.ViewModels;

public partial class NewContentItemManager : INewContentItemManager
{
    /// <summary>
    /// The constructor fills the Mesh and Material entries; the indexer throws KeyNotFoundException
    /// for a type without an entry.
    /// </summary>
    private readonly Dictionary<ContentType, (string Path, Dictionary<Guid, DateTime> Data)> _itemDates = new();
    private readonly IFileSystemProvider _fileSystemProvider;
    private readonly ILogger _logger;
    private readonly JsonSerializer _serializer;
    private readonly string _legacyAssetDatesFile;

    public NewContentItemManager(IApplicationDirectories applicationDirectories, MaterialEnvironment materialEnvironment, IFileSystemProvider fileSystemProvider, ILogger logger)
    {
        _fileSystemProvider = fileSystemProvider;
        _logger = logger;
        _serializer = new JsonSerializer();
        _legacyAssetDatesFile = Path.Combine(applicationDirectories.LocalUserData, "assetDates.json");

        BuildIndex(ContentType.Mesh, Path.Combine(applicationDirectories.LocalUserData, "assetVariantDates.json"));
        BuildIndex(ContentType.Material, Path.Combine(materialEnvironment.UserSettingsDirectory, "materialDates.json"));
    }

    private void BuildIndex(ContentType contentType, string path)
    {
        var data = new Dictionary<Guid, DateTime>();

        if (_fileSystemProvider.Exists(path))
        {
            try
            {
                using var reader = new JsonTextReader(new StreamReader(_fileSystemProvider.OpenRead(path)));
                // A file that deserializes to null (a JSON null literal) falls back to an empty
                // map.
                data = _serializer.Deserialize<Dictionary<Guid, DateTime>>(reader) ?? new Dictionary<Guid, DateTime>();
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }
        }

        // Stored even when the file is missing or unreadable, so later lookups for this type
        // always find an entry.
        _itemDates[contentType] = (path, data);
    }

    /// <summary>
    /// ToArray takes a snapshot, so later registrations do not change an already returned result.
    /// </summary>
    public IEnumerable<Guid> GetNewItems(ContentType contentType) => _itemDates[contentType].Data.Keys.Where(id => IsNew(contentType, id)).ToArray();

    public bool IsNew(ContentType contentType, Guid id)
    {
        if (_itemDates[contentType].Data.TryGetValue(id, out var ticks))
        {
            // Dates are stored as DateTime.Today (midnight), so Days counts whole days: an item
            // recorded 3 days ago is new, one recorded 7 days ago is not, and MinValue entries
            // never are.
            return (DateTime.Today - ticks).Days < 7;
        }

        return false;
    }

    public void RegisterNewItems(ContentType contentType, IEnumerable<Guid> ids)
    {
        var data = _itemDates[contentType].Data;
        var anyChanges = false;

        // On the first run every id gets DateTime.MinValue, so none is flagged as new. The map is
        // written even if ids is empty.
        if (data.Count == 0)
        {
            // If there's no items registered, all of those items are probably new and we shouldn't mark them all as new.
            // Usually this is the case on installation.

            foreach (var id in ids)
            {
                data[id] = DateTime.MinValue;
            }

            anyChanges = true;
        }
        else
        {
            var today = DateTime.Today;

            foreach (var id in ids)
            {
                // Known ids keep their original date; an id repeated in the input is stored on its
                // first occurrence and skipped afterwards.
                if (!data.ContainsKey(id))
                {
                    data[id] = today;
                    anyChanges = true;
                }
            }
        }

        if (anyChanges)
        {
            WriteNewItemsData(contentType);
        }
    }
}
