using Eltador.Collections;

namespace Eltador.ViewModels.Bim;

public sealed partial class BimElementsAggregator
{
    public BimElementsAggregator(ICachedBimDataProvider bimDataProvider, ILogger logger)
    {
        _bimDataProvider = bimDataProvider;
        _logger = logger;
        BimElementsByCategory = new ReadOnlyObservableCollection<HierarchicalBimItemViewModel>(_bimElementsByCategory);
        _bimDataProvider.Cleared += OnBimDataCleared;
        // The list is filled from the current data at once; later it follows each clear of the cache.
        OnBimDataCleared(this, EventArgs.Empty);
    }

    /// <summary>
    /// The cached BIM data was dropped (the renderer's BIM data changed): the tree is built again
    /// with the current search query. A build replaced by a newer one is not an error.
    /// </summary>
    private async void OnBimDataCleared(object? sender, EventArgs e)
    {
        try
        {
            await ApplySearchQueryAsync(_searchQuery);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            _logger.LogException(exception);
        }
    }
}
