using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Eltador.ViewModels.Collaboration.BimTrack;

/// <summary>
/// BimTrackCustomAttribute holding a predefined value from the <see cref="PredefinedValues"/> collection.
/// </summary>
[DebuggerDisplay("{Name}")]
public class BimTrackCustomPredefinedAttribute : BimTrackCustomAttribute
{
    /// <inheritdoc />
    /// <param name="id"></param>
    /// <param name="name"></param>
    /// <param name="isMandatory"></param>
    /// <param name="predefinedValues"></param>
    public BimTrackCustomPredefinedAttribute(int id, string name, bool isMandatory, IEnumerable<BimTrackCustomAttributeValue>? predefinedValues)
        : base(id, name, isMandatory)
    {
        // The values are copied into an array so later changes to the source sequence have no
        // effect; null stays null.
        PredefinedValues = predefinedValues?.ToArray();
    }

    /// <summary>
    /// The <see cref="BimTrackCustomAttributeValue"/>s that can be selected for this attribute.
    /// </summary>
    public IReadOnlyList<BimTrackCustomAttributeValue>? PredefinedValues { get; }
    
    private BimTrackCustomAttributeValue? _selectedValue;
    /// <summary>
    /// The <see cref="BimTrackCustomAttributeValue"/> that this attribute holds.
    /// </summary>
    public BimTrackCustomAttributeValue? SelectedValue
    {
        get => _selectedValue;
        set
        {
            // Errors are re-raised only on an actual change, as SetProperty returns false for an
            // equal value.
            if (SetProperty(ref _selectedValue, value))
                RaiseErrorsChanged(nameof(SelectedValue));
        }
    }

    /// <inheritdoc />
    public override bool HasErrors => IsMandatory;
    
    /// <inheritdoc />
    public override IEnumerable GetErrors(string? propertyName)
    {
        CollaborationPropertyValidationResult? result = null;
        if (propertyName == nameof(SelectedValue) && IsMandatory)
            result = SelectedValue == null ? CollaborationPropertyValidationResult.RequiredEmpty : CollaborationPropertyValidationResult.RequiredValid;
        
        // The array always has one entry, which is null for other properties or optional
        // attributes; GetAllErrors filters the null out.
        return new[] { result };
    }

    /// <inheritdoc />
    public override IEnumerable<CollaborationPropertyValidationResult> GetAllErrors() =>
        GetErrors(nameof(SelectedValue)).Cast<CollaborationPropertyValidationResult>().Where(r => r is not null)!;
}
