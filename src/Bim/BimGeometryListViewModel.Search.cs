using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;

namespace Eltador.ViewModels.Bim;

public sealed partial class BimGeometryListViewModel
{
    /// <summary>
    /// Rebuilds the tree for <see cref="SearchQuery"/>. While it runs, selection changes made by the
    /// rebuild are not shown; failures are logged.
    /// </summary>
    private void ApplySearchQuery()
    {
        _applyingSearchQuery = true;
        _bimElementsAggregator.ApplySearchQueryAsync(SearchQuery)
            .ContinueWith(task =>
            {
                if (task.Exception != null)
                {
                    _logger.LogException(task.Exception);
                }

                return ResetApplyingSearchQuery(task);
            }, TaskScheduler.Default);
    }

    /// <summary>
    /// New items register their geometry for selection in the 3D view. A selection asked for before
    /// its item was loaded is applied now (and reported); a selected item replaced by the rebuild is
    /// selected again without being reported.
    /// </summary>
    private void BimElementsByCategory_OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        var newItems = e.Action == NotifyCollectionChangedAction.Reset
            ? BimElementsByCategory.ToList()
            : e.NewItems?.Cast<HierarchicalBimItemViewModel>().ToList() ?? [];
        RegisterBimElementsForSelection(newItems);
        RaisePropertyChanged(nameof(BimListMessage));

        if (_pendingBimItemSelection is { } pendingSelection)
        {
            SetSelectedItemById(pendingSelection);
        }
        else if (SelectedBimElement?.BimElement is { } selectedElement && !GetAllTerminalBimItems().Contains(SelectedBimElement))
        {
            _reselectionCausedByCollectionChanged = true;
            SetSelectedItemById(BimElement.GetId(selectedElement));
            _reselectionCausedByCollectionChanged = false;
        }
    }
}
