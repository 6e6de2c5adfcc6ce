using System.Collections.Generic;
using System.ComponentModel;

namespace Eltador.EltadorSettings;

/// <summary>
/// Base of every setting type. A new instance holds the default value. Two instances are equal
/// when they are of the same setting type and hold equal values, so change detection can
/// compare them with Equals.
/// </summary>
public abstract class SingleValueObject<T> : ISingleValueObject<T>, ICloneableSingleValueObject
{
    private T _value;

    protected SingleValueObject(T defaultValue)
    {
        DefaultValue = defaultValue;
        _value = defaultValue;
    }

    public T DefaultValue { get; }

    public T Value
    {
        get => _value;
        set
        {
            if (EqualityComparer<T>.Default.Equals(_value, value))
            {
                return;
            }

            _value = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
        }
    }

    object ISingleValueObject.Value => Value;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// A copy of the same setting type holding the same value, without the listeners of this
    /// instance.
    /// </summary>
    public ISingleValueObject Clone()
    {
        var clone = (SingleValueObject<T>)MemberwiseClone();
        clone.PropertyChanged = null;
        return clone;
    }

    public override bool Equals(object obj)
    {
        return obj is SingleValueObject<T> other
            && other.GetType() == GetType()
            && EqualityComparer<T>.Default.Equals(_value, other._value);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(GetType(), _value);
    }

    public override string ToString()
    {
        return $"{GetType().Name}: {_value}";
    }
}

/// <summary>
/// Lets the projector copy value objects without knowing their value type.
/// </summary>
internal interface ICloneableSingleValueObject
{
    ISingleValueObject Clone();
}
