using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace Eltador.ViewModels.Collaboration.BimTrack;

/// <summary>
/// Base class for BimTrackCustomAttributes loaded from the server.
/// <para>Since they differ in their data type, providing a common interface to store and implement their functionality was necessary.</para>
/// </summary>
public abstract class BimTrackCustomAttribute : ObservableObject, INotifyDataErrorInfo
{
    /// <param name="id"></param>
    /// <param name="name"></param>
    /// <param name="isMandatory"></param>
    protected BimTrackCustomAttribute(int id, string name, bool isMandatory)
    {
        // Id, name and mandatory flag are fixed for the attribute's lifetime; only derived
        // classes' values change.
        Id = id;
        Name = name;
        IsMandatory = isMandatory;
    }

    /// <inheritdoc />
    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    /// <summary>
    ///     Raises the <see cref="ErrorsChanged"/> event.
    /// </summary>
    /// <param name="property">Name of the property that has errors.</param>
    protected void RaiseErrorsChanged(string property)
    {
        // WPF-style bindings re-query GetErrors for the named property when this is raised.
        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(property));
    }

    ///<summary>
    ///     Gets a value indicating whether the entity has validation errors.
    ///</summary>
    public abstract bool HasErrors { get; }

    /// <summary>
    /// The id of this attribute on the BimTrack server.
    /// </summary>
    public int Id { get; }

    /// <summary>
    /// The name of this attribute.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// If this attribute is required by the project settings or not.
    /// </summary>
    public bool IsMandatory { get; }

    /// <inheritdoc />
    public abstract IEnumerable GetErrors(string? propertyName);

    /// <inheritdoc cref="ICollaborationAttribute.GetAllErrors()" />
    public abstract IEnumerable<CollaborationPropertyValidationResult> GetAllErrors();
    
    /// <inheritdoc cref="ICollaborationAttribute.CreateShallowCopy()" />
    public BimTrackCustomAttribute CreateShallowCopy() => (BimTrackCustomAttribute)MemberwiseClone();
}
