/*
 * Keeps the set of material identifiers the user has marked as favorites, loaded once from a JSON
 * array in the user settings directory when constructed. Adding and removing change only the
 * in-memory set and raise FavoritesCountChanged when membership actually changes. Nothing reaches
 * disk until StoreFavorites serializes the whole set back over the same file, so changes made
 * without calling it are lost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eltador.FileSystem;
using Eltador.Materials.Library;
using Newtonsoft.Json;

namespace Eltador.ViewModels.MaterialLibrary;

public class MaterialFavoritesManager
{
    private readonly IFileSystemProvider _fileSystemProvider;
    private readonly ILogger _logger;
    private readonly JsonSerializer _serializer;
    private readonly string _favoriteIndexLocation;
    /// <summary>
    /// Not readonly because BuildIndex replaces the empty initial set with the one read from disk.
    /// </summary>
    private ISet<Guid> _favorites;

    public MaterialFavoritesManager(MaterialEnvironment environment, IFileSystemProvider fileSystemProvider, ILogger logger)
    {
        _fileSystemProvider = fileSystemProvider;
        _logger = logger;
        _serializer = new JsonSerializer();

        _favorites = new HashSet<Guid>();
        _favoriteIndexLocation = Path.Combine(environment.UserSettingsDirectory, "materialFavorites.json");

        BuildIndex();
    }

    public event EventHandler FavoritesCountChanged;

    private void BuildIndex()
    {
        if (!_fileSystemProvider.Exists(_favoriteIndexLocation))
        {
            // Nothing to build; there is just no lastly-opened index on this machine.
            return;
        }

        try
        {
            using StringReader reader = new StringReader(_fileSystemProvider.ReadAllText(_favoriteIndexLocation));
            using JsonTextReader jsonReader = new JsonTextReader(reader);
            var identifierArray = _serializer.Deserialize<Guid[]>(jsonReader);
            // If reading or parsing fails, including a null array that the HashSet constructor
            // rejects, the exception is logged and the empty set is kept, so construction still
            // succeeds with no favorites.
            _favorites = new HashSet<Guid>(identifierArray);
        }
        catch (Exception exception)
        {
            _logger.LogException(exception);
        }
    }

    public bool IsFavorite(Guid id)
    {
        return _favorites.Contains(id);
    }

    public void AddFavorite(Guid id)
    {
        // HashSet.Add returns false for a duplicate, so adding an existing favorite raises no
        // event; removing an absent identifier likewise stays silent.
        if (_favorites.Add(id))
        {
            FavoritesCountChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void RemoveFavorite(Guid id)
    {
        if (_favorites.Remove(id))
        {
            FavoritesCountChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public IEnumerable<Guid> GetIdentifiers()
    {
        // Returns a copy, so callers may keep enumerating while favorites are added or removed.
        return _favorites.ToList();
    }

    public void StoreFavorites()
    {
        using StringWriter writer = new StringWriter();
        using JsonTextWriter jsonWriter = new JsonTextWriter(writer);

        try
        {
            // Writes the identifiers as a JSON array of GUIDs, the same shape BuildIndex reads
            // back.
            _serializer.Serialize(jsonWriter, _favorites.ToArray());
            string serialized = writer.ToString();

            _fileSystemProvider.WriteAllText(_favoriteIndexLocation, serialized);
        }
        catch (Exception exception)
        {
            _logger.LogException(exception);
        }
    }
}
