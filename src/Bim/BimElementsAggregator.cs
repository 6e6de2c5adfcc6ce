using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Eltador.Cad.Bim;
using Eltador.Collections;

namespace Eltador.ViewModels.Bim;

public sealed partial class BimElementsAggregator : IDisposable
{
    private readonly ICachedBimDataProvider _bimDataProvider;
    private readonly ILogger _logger;
    private string _searchQuery;
    private CancellationTokenSource? _cancelOnNewInitialization;

    private readonly BatchUpdateObservableCollection<HierarchicalBimItemViewModel>
        _bimElementsByCategory = new BatchUpdateObservableCollection<HierarchicalBimItemViewModel>();

    public IReadOnlyObservableCollection<HierarchicalBimItemViewModel> BimElementsByCategory { get; }

    public bool IsBimSupported => _bimDataProvider.IsBimSupported;

    public async Task ApplySearchQueryAsync(string? query = null)
    {
        _searchQuery = query;
        await _bimDataProvider.ApplySearchQueryAsync(query);
        await InitializeBimElementsAsync();
    }

    private async Task InitializeBimElementsAsync()
    {
        // Cancels any build still running, so only the newest search result reaches the
        // collection.
        _cancelOnNewInitialization?.Cancel();
        var cts = _cancelOnNewInitialization = new CancellationTokenSource();

        try
        {
            var groups = new List<HierarchicalBimItemViewModel>();
            var bimElements = await _bimDataProvider.GetBimElementsOfActiveViewAsync();
            await Task.Run(() =>
            {
                // Group by category, and then by name.
                // (Grouping does not sort, so we sort first.)
                var elementsByCategory = from e in bimElements
                    orderby e.CategoryName, e.Name
                    group e by e.CategoryName;

                foreach (var categoryGroup in elementsByCategory)
                {
                    // Checked per category so a cancelled build stops early instead of finishing
                    // all groups.
                    cts.Token.ThrowIfCancellationRequested();

                    var namedBimElements = new List<HierarchicalBimItemViewModel>();

                    foreach (var nameGroup in categoryGroup.GroupBy(e => e.Name))
                    {
                        // Combine BIM elements that share a name into a single entry if there are at least 2 of them,
                        // matching Revit's user interface.
                        // https://help.autodesk.com/view/RVT/2023/ENU/?guid=GUID-2B5034D6-D1DC-4B6D-9BD2-829EED51098E
                        if (nameGroup.Count() == 1)
                        {
                            // No grouping, use the element directly
                            var bimElement = nameGroup.First();
                            namedBimElements.Add(CreateSingleItemFromBimElement(bimElement));
                        }
                        else
                        {
                            // Group all elements with the same name, and display its count
                            var categoryGroupName = $"{nameGroup.Key} ({nameGroup.Count()})";
                            var nameGroupItems = nameGroup.Select(CreateSingleItemFromBimElement).ToList();
                            var nameGroupItem = new BimElementGroupViewModel(categoryGroupName, nameGroupItems);
                            namedBimElements.Add(nameGroupItem);
                        }
                    }

                    // Create the group item for a group of elements of the same category
                    var group = new BimElementGroupViewModel(categoryGroup.Key, namedBimElements) { IsExpanded = true };
                    groups.Add(group);
                }
            }, cts.Token);

            // Checked again after the background work, because a newer build may have started
            // while this one was finishing.
            cts.Token.ThrowIfCancellationRequested();
            // Clearing and refilling inside one batch update lets listeners see a single change
            // instead of one per item.
            using (_bimElementsByCategory.BatchUpdate())
            {
                _bimElementsByCategory.Clear();

                foreach (var item in groups)
                {
                    _bimElementsByCategory.Add(item);
                }
            }
        }

        finally
        {
            // Resets the field only if it still holds this build's source, so a newer build's
            // source is neither cleared nor lost.
            Interlocked.CompareExchange(ref _cancelOnNewInitialization, null, cts);
            cts.Dispose();
        }
    }

    /// <summary>
    /// Creates a hierarchical Bim item view model for the passed item.
    /// </summary>
    /// <param name="element">The Bim element.</param>
    /// <returns>The created Bim item view model.</returns>
    private static HierarchicalBimItemViewModel CreateSingleItemFromBimElement(IBimElement element)
    {
        return new BimElementItemViewModel(element);
    }

    public void Dispose()
    {
        _bimDataProvider.Cleared -= OnBimDataCleared;
    }
}
