/*
 * Observable filter for one asset source: search text, selected category and a list of tag states
 * whose checked entries make up ActiveTags. It can be seeded from a snapshot or start empty. It
 * subscribes to each TagState it holds, so a tag change raises a change of ActiveTags. ClearTags
 * is the exception: it raises one change at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Eltador.Cad.Assets;

namespace Eltador.ViewModels.Assets;

public class AssetLibraryFilterState : ObservableObject
{
    private bool _isBatchChangeOngoing;
    private string _searchText;
    private Guid? _selectedCategory;
    private IReadOnlyList<TagState> _tags;

    public AssetSourceType Source { get; }
    public string SearchText
    {
        get => _searchText;
        set => SetProperty(ref _searchText, value);
    }
    public Guid? SelectedCategory
    {
        get => _selectedCategory;
        set => SetProperty(ref _selectedCategory, value);
    }
    public IReadOnlyList<TagState> Tags
    {
        get => _tags;
        private set => SetProperty(ref _tags, value);
    }

    public IEnumerable<Guid> ActiveTags => Tags.Where(t => t.IsChecked).Select(t => t.Snapshot.Id);

    public AssetLibraryFilterState(AssetLibrarySnapshot snapshot)
    {
        Source = snapshot.Source;
        SearchText = snapshot.SearchTerm;
        // Takes the Id of the first active category, or null when none is active.
        SelectedCategory = snapshot.Categories.FirstOrDefault(c => c.IsActive)?.Id;
        Tags = snapshot.Tags.Select(group => new TagState(group)).ToArray();
        foreach (TagState tag in Tags)
        {
            tag.PropertyChanged += OnTagStateChanged;
        }
    }

    public AssetLibraryFilterState(AssetSourceType source)
    {
        Source = source;
        Tags = Array.Empty<TagState>();
    }

    public void ClearTags()
    {
        try
        {
            // The flag suppresses per-tag notifications. The finally block raises a single
            // ActiveTags change even if a tag setter throws.
            _isBatchChangeOngoing = true;
            foreach (TagState tag in Tags)
            {
                tag.IsChecked = false;
            }
        }
        finally
        {
            _isBatchChangeOngoing = false;
            OnTagStateChanged(null, new PropertyChangedEventArgs(nameof(TagState.IsChecked)));
        }
    }

    public void AddOrUpdateTag(TagState tag)
    {
        // Tags are matched by snapshot Id. An unknown tag is added as a new TagState built from
        // its snapshot, not the passed instance. The list is replaced with a new array, so Tags
        // raises a change.
        TagState stateOfTag = Tags.FirstOrDefault(t => t.Snapshot.Id == tag.Snapshot.Id);
        if (stateOfTag == null)
        {
            stateOfTag = new TagState(tag.Snapshot);
            stateOfTag.PropertyChanged += OnTagStateChanged;
            Tags = Tags.Concat(new[] { stateOfTag }).ToArray();
        }

        // Only the checked state of the passed tag is copied.
        stateOfTag.IsChecked = tag.IsChecked;
    }

    private void OnTagStateChanged(object sender, PropertyChangedEventArgs e)
    {
        // Any property change of any held tag raises ActiveTags, unless a batch is in progress.
        if (!_isBatchChangeOngoing)
        {
            RaisePropertyChanged(nameof(ActiveTags));
        }
    }
}
