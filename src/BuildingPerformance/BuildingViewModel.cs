/*
 * Wraps one detected building for display: its floors sit in an internal list shown through a view
 * sorted by elevation. Its display name is built from a localized pattern and its zero-based Index
 * shown as a one-based number.
 */
using System.ComponentModel;
using System.Reactive.Linq;
using Eltador.BuildingPerformance;
using Eltador.Collections;
using Eltador.Localization;

namespace Eltador.ViewModels.BuildingPerformance;

public sealed class BuildingViewModel : ObservableObject
{
    /// <summary>
    /// DisplayName is computed only in this property's setter, so it stays unset until Index is
    /// assigned.
    /// </summary>
    private int _index = -1;
    private bool _isNameAuto = true;
    private string _displayName = null!;
    
    /// <summary>
    /// The Floors view reads this list, so floors are added and removed here.
    /// </summary>
    internal List<FloorViewModel> FloorsInternal { get; } = [];

    public AnalyzedBuilding? AnalyzedBuilding { get; set; }
    
    public DetectedBuilding Building { get; set; }
    
    public SortedObservableCollectionView<FloorViewModel> Floors { get; }

    public int Index
    {
        get => _index;
        set
        {
            if (SetProperty(ref _index, value))
            {
                AdjustName();
            }
        }
    }

    public bool IsNameAuto
    {
        get => _isNameAuto;
        set
        {
            if (SetProperty(ref _isNameAuto, value))
            {
                // Only re-notifies DisplayName, and the name itself is not recomputed.
                RaisePropertyChanged(nameof(DisplayName));
            }
        }
    }
    
    public string DisplayName
    {
        get => _displayName;
        private set => SetProperty(ref _displayName, value);
    }

    public BuildingViewModel(DetectedBuilding building)
    {
        Building = building;
        Floors = new SortedObservableCollectionView<FloorViewModel>(FloorsInternal, CompareFloorsByElevation);
    }

    /// <summary>
    /// Ascending elevation: a floor at 0.0 sorts before one at 3.2.
    /// </summary>
    private static int CompareFloorsByElevation(FloorViewModel left, FloorViewModel right)
    {
        return left.Floor.Elevation.CompareTo(right.Floor.Elevation);
    }

    private void AdjustName()
    {
        // Example: Index 0 places 1 into the localized building name pattern.
        DisplayName = string.Format(Localization.SiteContext.SiteContextData_GenericBuilding_Name, Index + 1);
    }
}
