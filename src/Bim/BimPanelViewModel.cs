/*
 * Links CAD geometry selection to BIM element details. A selected geometry item is looked up
 * through the cached data provider, and the matching element is selected in the geometry list.
 * That list's ElementSelected event then builds the detail view model. SelectAsync runs one lookup
 * at a time behind a one-slot semaphore, and a version counter drops detail loads overtaken by
 * newer ones. Errors from lookup or detail loading go to SelectionError instead of propagating.
 */
using Eltador.Cad.Bim;

namespace Eltador.ViewModels.Bim;

public sealed class BimPanelViewModel : ObservableObject, IDisposable
{
    private readonly ICachedBimDataProvider _bimDataProvider;
    private readonly ILogger _logger;
    /// <summary>
    /// Lets only one SelectAsync run at a time; later calls wait instead of interleaving their
    /// provider lookups and list updates.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    private BimElementDetailViewModel? _bimDetail;
    /// <summary>
    /// Incremented by every SetupBimDetailAsync call so a slower, older load can tell it was
    /// superseded.
    /// </summary>
    private int _detailLoadVersion;

    public BimPanelViewModel(
        ICachedBimDataProvider bimDataProvider,
        BimGeometryListViewModel bimGeometryListViewModel,
        ILogger logger)
    {
        _bimDataProvider = bimDataProvider;
        _logger = logger;
        BimGeometryList = bimGeometryListViewModel;

        // This subscription is how a change of list selection reaches the detail-loading logic in
        // this class.
        BimGeometryList.ElementSelected += WeakEventHandler.Build<BimElementInteractionEventArgs>(
            (_, args) => BimGeometryListViewModel_OnElementSelected(args),
            this,
            h => BimGeometryList.ElementSelected -= h);
    }

    public BimGeometryListViewModel BimGeometryList { get; }

    public BimElementDetailViewModel? BimDetail
    {
        get => _bimDetail;
        private set
        {
            // Moves the exit subscription from the old detail to the new one, so only the detail
            // currently shown can close itself.
            if (_bimDetail is not null)
            {
                _bimDetail.ExitElementDetailRequested -= BimDetailRequested_OnExitElementDetailRequested;
            }

            SetProperty(ref _bimDetail, value);

            if (_bimDetail is not null)
            {
                _bimDetail.ExitElementDetailRequested += BimDetailRequested_OnExitElementDetailRequested;
            }
        }
    }

    public event Action<Exception>? SelectionError;

    private void BimDetailRequested_OnExitElementDetailRequested(object? sender, EventArgs e)
    {
        BimDetail = null;
        BimGeometryList.SelectedBimElement = null;
    }

    public async Task SelectAsync(CadGeometryItem geometryItem)
    {
        // Without BIM support the call returns at once, without taking the semaphore or raising
        // SelectionError.
        if (!_bimDataProvider.IsBimSupported)
        {
            return;
        }

        await _semaphore.WaitAsync();

        try
        {
            await HandleSelectionStatusChangeAsync(geometryItem);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    private async Task HandleSelectionStatusChangeAsync(CadGeometryItem geometryItem)
    {
        try
        {
            // A null from the provider is treated like Empty, so both clear the list selection and
            // show Empty's detail.
            var id = await _bimDataProvider.GetByCadGeometryItemAsync(geometryItem) ?? BimElement.Empty;
            if (id == BimElement.Empty)
            {
                BimGeometryList.SelectedBimElement = null;
                await SetBimDetailByIdAsync(BimElement.Empty);
                return;
            }

            // For a found element only the list selection is set here.
            BimGeometryList.SetSelectedItemById(BimElement.GetId(id));
        }
        catch (Exception ex)
        {
            SelectionError?.Invoke(ex);
        }
    }

    private async Task SetBimDetailByIdAsync(IBimElement? id)
    {
        if (id is null)
        {
            BimDetail = null;
            return;
        }

        if (id == BimElement.Empty)
        {
            await SetupBimDetailAsync(id, BimElement.Empty.Name!);
            return;
        }

        var bimElements = await _bimDataProvider.GetBimElementsOfActiveViewAsync();
        // Falls back to Empty's name when the id is not among the active view's elements.
        var selectedBimElement = bimElements
                                     .FirstOrDefault(be => be == id) ??
                                 BimElement.Empty;

        await SetupBimDetailAsync(id, selectedBimElement.Name!);
    }

    private async Task SetupBimDetailAsync(IBimElement id, string elementName)
    {
        // Example: loads numbered 1 and 2 overlap; if 1 finishes last, 1 != 2 and it returns
        // without replacing the newer detail.
        var version = ++_detailLoadVersion;
        var bimInfo = await id.GetAllInfoAsync();
        if (version != _detailLoadVersion)
        {
            return;
        }

        BimDetail = new BimElementDetailViewModel(bimInfo, elementName);
    }

    private async Task BimGeometryListViewModel_OnElementSelected(BimElementInteractionEventArgs args)
    {
        // Exactly one terminal element gets a detail; zero or several clear the panel.
        if (args.TerminalBimElements.Count == 1)
        {
            try
            {
                await SetupBimDetailAsync(args.TerminalBimElements[0].BimElement, args.TerminalBimElements[0].Name!);
            }
            catch (Exception e)
            {
                SelectionError?.Invoke(e);
            }
        }
        else
        {
            BimDetail = null;
        }
    }

    public void Dispose() => BimGeometryList.Dispose();
}
