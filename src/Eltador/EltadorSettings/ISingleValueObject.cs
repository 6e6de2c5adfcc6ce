using System.ComponentModel;

namespace Eltador.EltadorSettings;

/// <summary>
/// A setting value object: one value of one setting type. Raises PropertyChanged when its value changes.
/// </summary>
public interface ISingleValueObject : INotifyPropertyChanged
{
    /// <summary>The boxed value.</summary>
    object Value { get; }
}

/// <summary>
/// A setting value object with a typed value and the setting's default value.
/// </summary>
public interface ISingleValueObject<T> : ISingleValueObject
{
    new T Value { get; set; }

    T DefaultValue { get; }
}
