using System;
using SkiaSharp;

namespace Eltador.ViewModels.MaterialLibrary;

/// <summary>
/// This class represents a material definition (preview) view model, which is used in
/// the material library. This class holds information about the material such as
/// its name and the (main) preview of the material.
/// </summary>
public class MaterialDefinitionViewModel : ObservableObject
{
    private readonly MaterialFavoritesManager _favoritesManager;

    string _name;
    SKBitmap _thumbnail;
    LoadingState _loadingState;
    bool _isFavorite;

    /// <summary>
    /// Name starts as the localized loading text until LoadMetaData supplies the real one.
    /// </summary>
    public MaterialDefinitionViewModel(Guid id, int revision, bool isNew, MaterialFavoritesManager favoritesManager)
    {
        Id = id;
        Revision = revision;
        IsNew = isNew;

        Name = Localization.Miscellaneous.Generic_Loading_Name;

        _favoritesManager = favoritesManager;
    }

    #region Properties
    /// <summary>
    /// Gets the material identifier.
    /// </summary>
    public Guid Id { get; private set; }

    /// <summary>
    /// Gets the material revision number.
    /// </summary>
    public int Revision { get; private set; }

    /// <summary>
    /// Gets a value indicating whether this is a new item.
    /// </summary>
    public bool IsNew { get; }

    /// <summary>
    /// Gets the name to be displayed for this material.
    /// </summary>
    public string Name
    {
        get => _name;

        private set
        {
            SetProperty(ref _name, value);
        }
    }

    /// <summary>
    /// Gets or sets the preview image to be displayed for this material.
    /// </summary>
    public SKBitmap Thumbnail
    {
        get => _thumbnail;

        private set
        {
            SetProperty(ref _thumbnail, value);
        }
    }

    /// <summary>
    /// Gets or sets a value indicating the loading state of this definition.
    /// </summary>
    public LoadingState LoadingState
    {
        get => _loadingState;

        set
        {
            SetProperty(ref _loadingState, value);
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the currently represented material is favorized by the user.
    /// </summary>
    public bool IsFavorite
    {
        get => _isFavorite;

        set
        {
            // The favorites store changes only when the value really changes, so setting the same
            // value twice adds or removes nothing.
            if (SetProperty(ref _isFavorite, value))
            {
                if (value)
                {
                    _favoritesManager.AddFavorite(Id);
                }
                else
                {
                    _favoritesManager.RemoveFavorite(Id);
                }
            }
        }
    }
    #endregion Properties

    /// <summary>
    /// IsFavorite is set last; passing true records the id in the favorites manager as a side
    /// effect.
    /// </summary>
    public void LoadMetaData(MaterialDefinition materialDefinition, bool isFavorite)
    {
        Revision = materialDefinition.Revision;
        Name = materialDefinition.Name;
        // The thumbnail bytes are decoded into a new bitmap on every call.
        Thumbnail = SKBitmap.Decode(materialDefinition.Thumbnail);

        LoadingState = LoadingState.Loaded;
        IsFavorite = isFavorite;
    }

    /// <summary>
    /// Frees the bitmap reference and goes back to Loading, so a later LoadMetaData can fill it
    /// again.
    /// </summary>
    public void UnloadDefinitionData()
    {
        Thumbnail = null;
        LoadingState = LoadingState.Loading;
    }
}
