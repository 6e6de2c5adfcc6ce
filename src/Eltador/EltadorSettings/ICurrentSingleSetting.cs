using System.ComponentModel;

namespace Eltador.EltadorSettings;

/// <summary>
/// Interface used to provide access to a settings object where only the serialized value (primitive type) is exported.
/// </summary>
public interface ICurrentSingleSetting : INotifyPropertyChanged
{
    /// <summary>
    /// Gets a value indicating whether this instance can set to default.
    /// </summary>
    /// <value><c>true</c> if this instance can set to default; otherwise, <c>false</c>.</value>
    bool CanSetToDefault { get; }

    /// <summary>
    /// This is the only settable member on this interface. What being locked prevents is left to
    /// implementations.
    /// </summary>
    bool IsLocked { get; set; }

    /// <summary>
    /// Sets to default.
    /// </summary>
    bool SetToDefault();
}

/// <summary>
/// Interface used to provide access to a settings object where only the serialized value (primitive type) is exported.
/// </summary>
/// <typeparam name="T">Type
/// T denotes the primitive type of the serialized value.
/// </typeparam>
public interface ICurrentSingleSetting<T> : ICurrentSingleSetting
{
    /// <summary>
    /// Gets the serialized value.
    /// </summary>
    /// <value>The value.</value>
    T SerializedValue { get; set; }
    
    /// <summary>
    /// Gets the active value.
    /// </summary>
    /// <value>The setting's displayable value.</value>
    T ActiveValue { get; set; }
}
