namespace Eltador.ViewModels.BuildingPerformance;

/// <summary>
/// View model for a unit system.
/// </summary>
public class UnitSystemViewModel
{
    /// <summary>
    /// Initializes a new instance of the <see cref="UnitSystemViewModel"/> class.
    /// </summary>
    /// <param name="value">The unit system value.</param>
    /// <param name="displayName">The display name for the unit system.</param>
    public UnitSystemViewModel(UnitSystem value, string displayName)
    {
        // Both values are set once here; the type is immutable after construction.
        Value = value;
        DisplayName = displayName;
    }

    /// <summary>
    /// Gets the unit system value.
    /// </summary>
    public UnitSystem Value { get; }

    /// <summary>
    /// Gets the display name for the unit system.
    /// </summary>
    public string DisplayName { get; }
}
