/*
 * Exposes a library's categories and tags sorted by name, plus a search text whose edits reach the
 * library's filter state only through a debouncer. Property changes on the library arrive through
 * a weak event handler and are relayed: Snapshot refreshes Categories, TagSource refreshes Tags,
 * and a new FilterState reloads the local search text. The local text and the filter state's text
 * are kept apart, so typing updates the UI at once while the filter state gets the value later.
 */
using System.ComponentModel;
using System.Linq;

namespace Eltador.ViewModels.Assets;

public class FilteringAreaLibraryViewModel : ObservableObject
{
    private readonly AssetLibraryViewModel _library;

    /// <summary>
    /// Null while the library has no snapshot; OrderBy is deferred, so each enumeration sorts
    /// again.
    /// </summary>
    public IEnumerable<QueryGroupSnapshot>? Categories => _library.Snapshot?.Categories.OrderBy(category => category.Name);

    public IEnumerable<TagState>? Tags => _library.TagSource?.OrderBy(tagState => tagState.Snapshot.Name);

    private const int SearchTextDelay = 400;

    private readonly Debouncer _filterStateSearchTextDebouncer;
    
    private string? _filterStateSearchText;
    public string? FilterStateSearchText
    {
        get => _filterStateSearchText;
        set
        {
            // Without this check, setting the same text would still restart the debouncer.
            if (FilterStateSearchText == value)
            {
                return;
            }
            SetProperty(ref _filterStateSearchText, value);
            _filterStateSearchTextDebouncer.Debounce();
        }
    }

    public FilteringAreaLibraryViewModel(AssetLibraryViewModel library)
    {
        _library = library;
        PropertyChangedWeakEventManager.AddHandler(_library, OnLibraryPropertyChanged, this);
        if (_library.FilterState is not null)
        {
            _filterStateSearchText = _library.FilterState.SearchText;
        }
        // The action reads FilterStateSearchText when it runs, not when scheduled, so the latest
        // text wins; with no filter state the text stays local.
        _filterStateSearchTextDebouncer = new Debouncer(() =>
        {
            if (_library.FilterState is not null)
            {
                _library.FilterState.SearchText = FilterStateSearchText;
            }
        }, SearchTextDelay);
    }

    private void OnLibraryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AssetLibraryViewModel.Snapshot):
                RaisePropertyChanged(nameof(Categories));
                break;
            case nameof(AssetLibraryViewModel.TagSource):
                RaisePropertyChanged(nameof(Tags));
                break;
            case nameof(AssetLibraryViewModel.FilterState):
                // Writes the field, not the setter, so swapping the filter state does not start
                // the debouncer and write the same text back.
                _filterStateSearchText = _library.FilterState?.SearchText;
                RaisePropertyChanged(nameof(FilterStateSearchText));
                break;
        }
    }
}
