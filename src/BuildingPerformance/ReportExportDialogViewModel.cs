/*
 * Holds the report export dialog's choices of unit system and report type, raising a change
 * notification for each so that a bound view can follow them.
 */
using System.Collections.Generic;
using Eltador.Localization;
namespace Eltador.ViewModels.BuildingPerformance;

public class ReportExportDialogViewModel : ObservableObject
{
    public static IEnumerable<UnitSystemViewModel> UnitSystems { get; } =
    [
        new(UnitSystem.Metric, Eltador.Localization.BuildingPerformance.ReportExport_Dialog_Metric_Text),
        new(UnitSystem.Imperial, Eltador.Localization.BuildingPerformance.ReportExport_Dialog_Imperial_Text)
    ];
    /// <summary>
    /// Starts on the first entry of the list, metric.
    /// </summary>
    private UnitSystemViewModel _selectedUnitSystem = UnitSystems.First();

    public UnitSystemViewModel SelectedUnitSystem
    {
        get => _selectedUnitSystem;
        set
        {
            // Notifies only on a real change, so assigning the same value raises no event.
            if (_selectedUnitSystem != value)
            {
                _selectedUnitSystem = value;
                RaisePropertyChanged(nameof(SelectedUnitSystem));
            }
        }
    }
    /// <summary>
    /// Starts at the enum's default value until a caller sets it.
    /// </summary>
    private ReportType _reportType;

    public ReportType ReportType
    {
        get => _reportType;
        set
        {
            if (_reportType != value)
            {
                _reportType = value;
                RaisePropertyChanged(nameof(ReportType));
            }
        }
    }
}
