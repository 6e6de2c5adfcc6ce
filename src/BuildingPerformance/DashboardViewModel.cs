/*
 * Turns a building performance analysis into bindable dashboard properties. The constructor
 * subscribes to the engine's started, completed, error, canceled and progress events, then shows
 * the engine's last result or last error if one already exists. A start event sets loading and
 * clears every error flag. Completion, error and cancel each clear loading and progress. A result
 * supplies the heating and cooling peaks and carbon emission, an energy use intensity placed among
 * benchmark deciles, and an end-use breakdown shown in kWh or MWh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eltador.BuildingPerformance;
using Eltador.BuildingPerformance.RoomDetection;
using Eltador.Localization;

namespace Eltador.ViewModels.BuildingPerformance;

public class DashboardViewModel : ObservableObject
{
    public DashboardViewModel(
        IBuildingPerformanceEngine buildingPerformanceEngine,
        IApplicationState applicationState,
        BuildingPerformanceState state,
        IBuildingPerformanceRoomVisualizator visualizator)
    {
        // Each subscription is built with the current mode's subscription lifetime and a delegate
        // that detaches it from the matching engine event.
        buildingPerformanceEngine.AnalysisStarted += WeakEventHandler.Build(OnAnalysisStarted, applicationState.CurrentModeSubscriptionLifetime, handler => buildingPerformanceEngine.AnalysisStarted -= handler);
        buildingPerformanceEngine.AnalysisCompleted += WeakEventHandler.Build<BuildingPerformanceAnalysisCompletedEventArgs>(OnAnalysisCompleted, applicationState.CurrentModeSubscriptionLifetime, handler => buildingPerformanceEngine.AnalysisCompleted -= handler);
        buildingPerformanceEngine.AnalysisError += WeakEventHandler.Build<BuildingPerformanceAnalysisErrorEventArgs>(OnAnalysisError, applicationState.CurrentModeSubscriptionLifetime, handler => buildingPerformanceEngine.AnalysisError -= handler);
        buildingPerformanceEngine.AnalysisCanceled += WeakEventHandler.Build(OnAnalysisCanceled, applicationState.CurrentModeSubscriptionLifetime, handler => buildingPerformanceEngine.AnalysisCanceled -= handler);
        buildingPerformanceEngine.AnalysisProgress += WeakEventHandler.Build<BuildingPerformanceAnalysisProgressEventArgs>(OnAnalysisProgress, applicationState.CurrentModeSubscriptionLifetime, handler => buildingPerformanceEngine.AnalysisProgress -= handler);
        Visualizator = visualizator;
        // These branches restore state when an analysis finished before this view model existed; a
        // result wins over an exception, and with neither the dashboard stays inactive with no
        // error flag set.
        if (buildingPerformanceEngine.LastResult != null)
        {
            UpdateDashboard(buildingPerformanceEngine.LastResult.Value);
            IsActive = true;
        }
        else if (buildingPerformanceEngine.LastException != null)
            HandleException(buildingPerformanceEngine.LastException);
    }

    private bool _active;
    public bool IsActive
    {
        get => _active;
        private set => SetProperty(ref _active, value);
    }

    private bool _loading;
    public bool IsLoading
    {
        get => _loading;
        private set => SetProperty(ref _loading, value);
    }

    private bool _hasGenericError;
    public bool HasGenericError
    {
        get => _hasGenericError;
        private set => SetProperty(ref _hasGenericError, value);
    }

    private bool _hasGeometryError;
    public bool HasGeometryError
    {
        get => _hasGeometryError;
        private set => SetProperty(ref _hasGeometryError, value);
    }

    private bool _hasSceneSizeError;
    public bool HasSceneSizeError
    {
        get => _hasSceneSizeError;
        private set => SetProperty(ref _hasSceneSizeError, value);
    }

    private double? _progress;
    public double? Progress
    {
        get => _progress;
        private set => SetProperty(ref _progress, value);
    }

    public IBuildingPerformanceRoomVisualizator Visualizator { get; }

    private double? _heatPeak;

    public double? HeatPeak
    {
        get => _heatPeak;
        private set => SetProperty(ref _heatPeak, value);
    }

    private double? _coolingPeak;

    public double? CoolingPeak
    {
        get => _coolingPeak;
        private set => SetProperty(ref _coolingPeak, value);
    }

    private double? _carbonEmission;

    public double? CarbonEmission
    {
        get => _carbonEmission;
        private set => SetProperty(ref _carbonEmission, value);
    }

    private double _energyUseIntensity;

    public double EnergyUseIntensity
    {
        get => _energyUseIntensity;
        private set => SetProperty(ref _energyUseIntensity, value);
    }

    private double _energyUsePercentage;

    public double EnergyUsePercentage
    {
        get => _energyUsePercentage;
        private set => SetProperty(ref _energyUsePercentage, value);
    }

    private IReadOnlyCollection<EnergyUseItem> _energyEndUse;

    public IReadOnlyCollection<EnergyUseItem> EnergyEndUse
    {
        get => _energyEndUse;
        private set => SetProperty(ref _energyEndUse, value);
    }

    private double _energyEndUseTotal;

    public double EnergyEndUseTotal
    {
        get => _energyEndUseTotal;
        private set => SetProperty(ref _energyEndUseTotal, value);
    }
    
    private int _energyEndUseScaleFactor = 1;

    public int EnergyEndUseScaleFactor
    {
        get => _energyEndUseScaleFactor;
        private set
        {
            // SetProperty returns true only on an actual change, so the two dependent unit
            // properties are re-raised only then.
            if (SetProperty(ref _energyEndUseScaleFactor, value))
            {
                RaisePropertyChanged(nameof(EnergyEndUseMetricUnits));
                RaisePropertyChanged(nameof(EnergyEndUseImperialConversionFactor));
            }
        }
    }

    /// <summary>
    /// Only 1 and 1000 map to a label; the field starts at 1 and UpdateEnergyEndUse is the only
    /// place that assigns it, always with 1000.
    /// </summary>
    public string EnergyEndUseMetricUnits => EnergyEndUseScaleFactor switch
    {
        1 => "kWh",
        1000 => "MWh",
        _ => throw new ArgumentOutOfRangeException(nameof(EnergyEndUseScaleFactor), "Unsupported scale factor for energy end use units.")
    };

    /// <summary>
    /// With a factor of 1000 this is 1000 times the kWh-to-BTU constant, so a displayed MWh value
    /// multiplied by it gives BTUs.
    /// </summary>
    public double EnergyEndUseImperialConversionFactor => EnergyEndUseScaleFactor * UnitConversionConstants.KiloWattHoursToBTUs;
    
    /// <summary>
    /// Error flags are cleared only here, so an error stays visible until the next run starts;
    /// Progress is not touched because every ended run already left it null.
    /// </summary>
    private void OnAnalysisStarted( object sender, EventArgs e )
    {
        IsLoading         = true;
        IsActive          = false;
        HasGenericError   = false;
        HasGeometryError  = false;
        HasSceneSizeError = false;
    }

    /// <summary>
    /// The dashboard values are filled before IsActive turns true, so the view never becomes active
    /// on stale numbers.
    /// </summary>
    private void OnAnalysisCompleted( object sender, BuildingPerformanceAnalysisCompletedEventArgs e )
    {
        UpdateDashboard(e.Result);
        IsLoading = false;
        Progress  = null;
        IsActive  = true;
    }

    /// <summary>
    /// IsActive is still false from the start handler, so the error flag chosen by HandleException
    /// decides what the view shows.
    /// </summary>
    private void OnAnalysisError( object sender, BuildingPerformanceAnalysisErrorEventArgs e )
    {
        IsLoading = false;
        Progress  = null;
        HandleException(e.Exception);
    }

    /// <summary>
    /// Sets exactly one flag, chosen by the exception's runtime type; anything other than the two
    /// known types counts as a generic error.
    /// </summary>
    private void HandleException( Exception e )
    {
        switch (e)
        {
            case RoomGeometryException:
                HasGeometryError = true;
                break;
            case ProjectTooBigException:
                HasSceneSizeError = true;
                break;
            default:
                HasGenericError = true;
                break;
        }
    }

    /// <summary>
    /// Cancel sets no error flag and IsActive stays false, so the dashboard shows neither results
    /// nor an error.
    /// </summary>
    private void OnAnalysisCanceled( object sender, EventArgs e )
    {
        IsLoading = false;
        Progress  = null;
    }

    /// <summary>
    /// Progress comes on the thread that built the engine, the other events on the analysis's own thread, so a
    /// report that arrives after the run ended is dropped.
    /// </summary>
    private void OnAnalysisProgress( object sender, BuildingPerformanceAnalysisProgressEventArgs e )
    {
        if (IsLoading)
            Progress = e.Progress;
    }

    private void UpdateDashboard( AnalysisResult buildingPerformanceResult )
    {
        UpdateBuildingResults(buildingPerformanceResult.World);
    }

    private void UpdateBuildingResults( AnalyzedWorld analyzedWorld )
    {
        HeatPeak        = analyzedWorld.HeatingPeak;
        CoolingPeak     = analyzedWorld.CoolingPeak;
        CarbonEmission  = analyzedWorld.CarbonEmission;

        UpdateEnergyUseIntensity(analyzedWorld.EnergyUseIntensity);
        UpdateEnergyEndUse(analyzedWorld.EnergyEndUse);
    }

    /// <summary>
    /// Maps the value to a 0..1 position across ascending benchmark deciles, with each decile band
    /// taking an equal share. For example, with deciles 10, 20, 30, 40 and a value of 25, the band
    /// (20, 30] is found at i = 2. Progress is (25 - 20) / 10 = 0.5, so the percentage is (2 + 0.5)
    /// / 4 = 0.625. A value of 50 gives 1, and an empty decile array gives 0.
    /// </summary>
    private void UpdateEnergyUseIntensity( ValueWithBenchmarks energyUseResult )
    {
        var value      = energyUseResult.Value;
        var percentage = 0d;
        var previousDecilValue = 0d;
        var deciles = energyUseResult.BenchmarkDeciles;
        var decileCount = deciles.Length;
        for (var i = 0; i < decileCount; ++i)
        {
            var decileValue = deciles[i];
            // Values at or below zero match no band and leave the percentage at 0; values above the
            // last decile are set to 1 after the loop. Equal neighbouring deciles are skipped by the strict lower bound,
            // so the division below never divides by zero.
            if (value > previousDecilValue && value <= decileValue)
            {
                var progress = ( value - previousDecilValue ) / ( decileValue - previousDecilValue );
                percentage = ( i + progress ) / decileCount;
                break;
            }

            previousDecilValue = decileValue;
        }

        // The count check keeps an empty decile array from indexing at -1.
        if (decileCount > 0 && value > deciles[decileCount - 1])
            percentage = 1d;

        EnergyUseIntensity = value;
        EnergyUsePercentage = percentage;
    }

    private void UpdateEnergyEndUse(EnergyEndUse energyEndUse)
    {
        // For any large buildings, we display their end use in MWh to reduce the number of digits for display.
        // This gives usable accuracy down to 1kWh.
        const double minValueForScaleFactorUpdate = 10000d;
        // MWh is chosen only when all five totals reach 10000 kWh; if any one is smaller, the
        // factor keeps whatever value it already had.
        if (energyEndUse.TotalCooling >= minValueForScaleFactorUpdate &&
            energyEndUse.TotalHotWater >= minValueForScaleFactorUpdate &&
            energyEndUse.TotalLighting >= minValueForScaleFactorUpdate &&
            energyEndUse.TotalEquipment >= minValueForScaleFactorUpdate &&
            energyEndUse.TotalHeating >= minValueForScaleFactorUpdate)
        {
            EnergyEndUseScaleFactor = 1000;
        }

        var cooling = energyEndUse.TotalCooling / EnergyEndUseScaleFactor;
        var hotWater = energyEndUse.TotalHotWater / EnergyEndUseScaleFactor;
        var lighting = energyEndUse.TotalLighting / EnergyEndUseScaleFactor;
        var equipment = energyEndUse.TotalEquipment / EnergyEndUseScaleFactor;
        var heating = energyEndUse.TotalHeating / EnergyEndUseScaleFactor;

        // The fractions are taken after scaling, so they do not depend on the factor. When all
        // five totals are zero, each fraction is NaN (0/0), but every item is then filtered out
        // and the list ends up empty.
        var total = cooling + hotWater + lighting + equipment + heating;

        var coolingFraction = cooling / total;
        var hotWaterFraction = hotWater / total;
        var lightingFraction = lighting / total;
        var equipmentFraction = equipment / total;
        var heatingFraction = heating / total;

        EnergyEndUseTotal = total;

        // Items keep a fixed order and colour per category, and Percentage holds a 0..1 fraction
        // of the total. Categories with a value of zero or below are dropped. For example, with
        // cooling 2, hot water 0, lighting 1, equipment 1 and heating 4, the total is 8, cooling
        // gets 0.25, and the hot water item is removed.
        EnergyEndUse = new List<EnergyUseItem>
            {
                new EnergyUseItem(Eltador.Localization.BuildingPerformance.Dashboard_EnergyEndUse_Cooling, cooling, coolingFraction, new SkiaSharp.SKColor(101, 145, 199)),
                new EnergyUseItem(Eltador.Localization.BuildingPerformance.Dashboard_EnergyEndUse_HotWater, hotWater, hotWaterFraction, new SkiaSharp.SKColor(231, 69, 73)),
                new EnergyUseItem(Eltador.Localization.BuildingPerformance.Dashboard_EnergyEndUse_Lighting, lighting, lightingFraction, new SkiaSharp.SKColor(255, 206, 79)),
                new EnergyUseItem(Eltador.Localization.BuildingPerformance.Dashboard_EnergyEndUse_Equipment, equipment, equipmentFraction, new SkiaSharp.SKColor(59, 169, 161)),
                new EnergyUseItem(Eltador.Localization.BuildingPerformance.Dashboard_EnergyEndUse_Heating, heating, heatingFraction, new SkiaSharp.SKColor(243, 113, 43))
            }
            .Where(item => item.Value > 0d)
            .ToList();
    }
}
