/*
 * Edits one light property for one or several lights at once. The constructor wraps the supplied
 * accessors. It decides support, which requires every light to pass the predicate, and records
 * each light's starting value. If the lights agree, the active value starts from the first light's
 * value. The UI writes ActiveValue, HasChanges compares it with those starting values, and Apply
 * writes it to every edited light through a setter that converts with Convert.ChangeType. ApplyTo
 * copies it to other lights that pass the support check. Only a single, unlocked light can be
 * reset to its CAD default.
 */
using Eltador.EltadorSettings;
using Eltador.SceneModel;
using GlmSharp;
using System.Collections.ObjectModel;

namespace Eltador.ViewModels.LightManagement;

public class LightProperty<T> : ObservableObject, ILightProperty, ICurrentSingleSetting<object>
{
    protected readonly LightViewModel[] Lights;
    protected readonly Func<LightViewModel, bool> GetIsSupported;
    protected readonly Func<LightViewModel, T> GetValue;
    protected readonly Action<LightViewModel, object> SetValue;
    protected readonly Func<LightViewModel, T> GetCadDefaultValue;
    protected readonly ReadOnlyDictionary<CadPersistentId, T> InitialValues;

    private object? _activeValue;
    private bool _isLocked;

    public string Name { get; }
    public bool IsSupported { get; }
    public bool IsMultiEdit { get; }
    /// <summary>
    /// Mixed only while no value has been set and the lights disagree: radii 1 and 2 give IsMixed
    /// true and a null ActiveValue. Once a value is set, _activeValue is non-null and the property
    /// is no longer mixed.
    /// </summary>
    public bool IsMixed => IsMultiEdit && _activeValue == null && Lights.Select(l => GetValue(l)).Distinct().Count() > 1;

    public object? ActiveValue
	{
		get => !IsSupported || IsMixed ? null : _activeValue;
		set
        {
            // Writes are ignored when unsupported; IsMixed and HasChanges both depend on
            // _activeValue, so both are re-notified.
            if (IsSupported && SetProperty(ref _activeValue, value))
            {
                RaisePropertyChanged(nameof(IsMixed));
                RaisePropertyChanged(nameof(HasChanges));
            }
        }
	}

    public object? SerializedValue
    {
        // Gives the CAD default of the only light, or null when several lights are edited or the
        // property is locked.
        get => CanSetToDefault ? GetCadDefaultValue(Lights[0]) : null;
        set => throw new NotSupportedException($"{nameof(SerializedValue)} should not be used by {nameof(LightProperty<T>)}");
    }

    public bool CanSetToDefault => Lights.Length == 1 && !IsLocked;

    public bool IsLocked
	{
		// An unsupported property always reads as locked, which also turns off CanSetToDefault.
		get => _isLocked || !IsSupported;
		set => SetProperty(ref _isLocked, value);
	}

    /// <summary>
    /// Floats and doubles compare within 0.0001, so 1.00005 against 1.0 counts as unchanged.
    /// Each light is compared with its value when the edit began: while the preview shows, the light's current value
    /// already holds the previewed value (the panel reloads it through the override).
    /// </summary>
    public virtual bool HasChanges => IsSupported && _activeValue != null &&
        Lights.Any(l => !AreAboutEqual(_activeValue, InitialValues[l.PersistentId]));

    public LightProperty(string name, LightViewModel[] lights, Func<LightViewModel, object> getValue, Action<LightViewModel, T> setValue, Func<LightViewModel, object> getCadDefaultValue, Func<LightViewModel, bool>? isSupported = null)
    {
        // At least one light is needed because the first light seeds the active value and the CAD
        // default.
        if (lights.Length < 1)
		{
            throw new ArgumentException("At least one light must be specified", nameof(lights));
        }

        Lights = lights;
        Name = name;
        GetIsSupported = isSupported ?? (_ => true);
        // With no predicate every light counts as supported; with one, every light must pass it.
        IsSupported = isSupported == null || lights.All(isSupported);
        IsMultiEdit = lights.Length > 1;
        GetValue = vm => (T)getValue(vm)!;
        // Converts the incoming value to T, so a double 2.5 becomes 2.5f when T is float.
        SetValue = (vm, value) => setValue(vm, (T)Convert.ChangeType(value, typeof(T))!);
        // IsMixed is read while _activeValue is still null, so it checks real disagreement between
        // the lights.
        _activeValue = IsSupported && !IsMixed ? GetValue(Lights[0]) : null;
        // An unsupported property gets an empty map; HasChanges checks IsSupported first and never
        // looks it up. Two lights with the same PersistentId make ToDictionary throw.
        InitialValues = new(IsSupported ? Lights.ToDictionary(l => l.PersistentId, GetValue) : new());

        GetCadDefaultValue = vm => (T)getCadDefaultValue(vm)!;
	}

    public virtual bool SetToDefault()
    {
        if (!CanSetToDefault)
        {
            return false;
        }

        // Goes through the ActiveValue setter, so the default stays a pending change until Apply.
        ActiveValue = SerializedValue;
        return true;
    }

    public virtual void Apply()
    {
        if (HasChanges)
        {
            Lights.ForEach(l => SetValue(l, _activeValue!));

            RaisePropertyChanged(nameof(HasChanges));
        }
    }

    public virtual void ApplyTo(IEnumerable<LightViewModel> lights)
    {
        // Does nothing while no value has been chosen, such as for an untouched mixed property;
        // lights that fail the support check are skipped.
        if (_activeValue != null)
        {
            lights.Where(GetIsSupported).ForEach(l => SetValue(l, _activeValue));
        }
    }

    private static bool AreAboutEqual(object? value1, T value2)
    {
        if (value1 is null && value2 is null)
        {
            return true;
        }

        if (value1 is not null && value2 is not null)
        {
            if (typeof(T) == typeof(float))
            {
                // Convert.ToSingle lets a boxed double or int compare against a float starting
                // value.
                return Math.Abs(Convert.ToSingle(value1) - (float)(object)value2) < 0.0001f;
            }

            if (typeof(T) == typeof(double))
            {
                return Math.Abs((double)value1 - (double)(object)value2) < 0.0001;
            }

            // Any other type uses exact Equals; a null on only one side falls through to false.
            return Equals(value1, value2);
        }

        return false;
    }
}
