/*
 * Adds a numeric slider model on top of a generic light property. With a single light the slider
 * edits the value directly within that light's limits. With several lights it edits a whole-number
 * step from -10 to 10, and each light moves from its initial value a tabulated share of the way
 * toward its own maximum or minimum. Apply and ApplyTo write the scaled values through SetValue,
 * SetToDefault resets step and value, and ActiveValue changes are re-raised as DoubleValue and
 * ScalingStep so bound controls refresh.
 */
using System;

namespace Eltador.ViewModels.LightManagement;

public sealed class ScaledLightProperty : LightProperty<float>
{
    // Finer scaling at small increments
    private static readonly double[] ScalePercentage = [0, 2, 4, 8, 12, 20, 28, 44, 60, 80, 100];

    /// <summary>
    /// GetScalingFraction maps the absolute step, 0 to 10, onto the eleven table entries.
    /// </summary>
    public const int MaximumScale = 10;
    public const int MinimumScale = -10;

    private readonly Func<LightViewModel, (float Min, float Max)> _getLimits;
    private double _scalingStep;
    public double MinValue { get; }
    public double MaxValue { get; }

    public double? DoubleValue
    {
        // Converts between the float value and double for binding; null stays null.
        get => ActiveValue is float value ? value : null;
        set => ActiveValue = value is { } doubleValue ? (float)doubleValue : null;
    }

    public string? UnitSymbol { get; }

    public double ScalingStep
    {
        // Steps exist only in multi-edit; with a single light this reads 0 and writes are ignored.
        get => IsMultiEdit ? _scalingStep : 0;
        set
        {
            // Values are rounded to whole steps, so 2.6 is stored as 3; HasChanges is raised only
            // when the stored step changes.
            if (IsMultiEdit && SetProperty(ref _scalingStep, Math.Round(value)))
            {
                RaisePropertyChanged(nameof(HasChanges));
            }
        }
    }

    public override bool HasChanges
    {
        get
        {
            if (IsSupported)
            {
                // In multi-edit only a non-zero step counts as a change; an unsupported property
                // never has changes.
                return IsMultiEdit ? ScalingStep != 0 : base.HasChanges;
            }

            return false;
        }
    }

    public ScaledLightProperty(
        string name,
        LightViewModel[] lights,
        Func<LightViewModel, object?> getValue,
        Action<LightViewModel, float> setValue,
        Func<LightViewModel, object?> getCadDefaultValue,
        Func<LightViewModel, (float Min, float Max)> getLimits,
        Func<LightViewModel, string?>? getUnit = null,
        Func<LightViewModel, bool>? isSupported = null)
        : base(name, lights, getValue, setValue, getCadDefaultValue, isSupported)
    {
        _getLimits = getLimits;

        if (IsMultiEdit)
        {
            // The multi-edit slider spans the step range; single edit uses the first light's real
            // limits.
            const float scaleLimit = MaximumScale;

            MinValue = -scaleLimit;
            MaxValue = scaleLimit;
        }
        else
        {
            (MinValue, MaxValue) = getLimits(Lights[0]);
        }

        // Shown only outside multi-edit; SingleOrDefault gives null when no light supplies a unit
        // and needs the lights to share at most one distinct unit.
        UnitSymbol = IsMultiEdit || getUnit is null
            ? null
            : Lights
                .Select(l => getUnit(l))
                .Distinct()
                .SingleOrDefault();
    }

    public override bool SetToDefault()
    {
        if (!CanSetToDefault)
            return false;

        ScalingStep = 0;
        // Single edit returns to the serialized value when it is a float, otherwise to null;
        // multi-edit clears the value.
        DoubleValue = !IsMultiEdit && SerializedValue is float value ? value : null;

        return true;
    }

    public override void Apply()
    {
        if (!IsSupported)
            return;

        if (IsMultiEdit)
        {
            // Each light is scaled from its value when the edit began, as the preview is (ApplyTo): while the preview
            // shows, the light's current value already holds the previewed, scaled value.
            Lights.ForEach(l => SetValue(l, GetScaledValue(l, GetInitialValue(l))));
            RaisePropertyChanged(nameof(HasChanges));
        }
        else
        {
            base.Apply();
        }
    }

    public override void ApplyTo(IEnumerable<LightViewModel> lights)
    {
        if (IsMultiEdit)
        {
            // Lights that do not support the property are skipped one by one here, while Apply
            // checks IsSupported once for the whole property.
            lights
                .Where(GetIsSupported)
                .ForEach(l => SetValue(l, GetScaledValue(l, GetInitialValue(l))));
        }
        else
        {
            base.ApplyTo(lights);
        }
    }

    protected override void OnPropertyChanged(string? propertyName)
    {
        base.OnPropertyChanged(propertyName);
        if (propertyName == nameof(ActiveValue))
        {
            RaisePropertyChanged(nameof(DoubleValue));
            RaisePropertyChanged(nameof(ScalingStep));
        }
    }

    private float GetScaledValue(LightViewModel light, float originalValue)
    {
        var (min, max) = _getLimits(light);

        // With original 100 and limits 1 to 1000, step 3 (8%) gives 100 + 900 × 0.08 = 172, and
        // step -3 gives 100 − 99 × 0.08 = 92.08.
        var value = ScalingStep switch
        {
            > 0 => originalValue + (max - originalValue) * GetScalingFraction((int)ScalingStep),
            < 0 => originalValue - (originalValue - min) * GetScalingFraction((int)ScalingStep),
            _ => originalValue
        };

        // The clamp keeps an initial value already outside the limits from being written back out
        // of range.
        return Math.Clamp((float)value, min, max);
    }

    private static double GetScalingFraction(int scalingStep)
    {
        // Steps beyond ±10 use the last entry, 100%, which lands exactly on the limit.
        var index = Math.Clamp(Math.Abs(scalingStep), 0, ScalePercentage.Length - 1);
        return ScalePercentage[index] / 100d;
    }

    /// <summary>
    /// Uses the value recorded when editing began, falling back to the light's current value when
    /// none was recorded.
    /// </summary>
    private float GetInitialValue(LightViewModel light) => InitialValues.TryGetValue(light.PersistentId, out var value)
        ? value
        : GetValue(light)!;
}
