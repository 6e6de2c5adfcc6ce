/*
 * Holds a free-text custom attribute and reports validation through INotifyDataErrorInfo: a
 * changed TextValue raises ErrorsChanged, GetErrors recomputes one result on demand, and
 * GetAllErrors drops it when null.
 */
using System.Collections;
using System.Diagnostics;
using System.Linq;
using Eltador.Localization;

namespace Eltador.ViewModels.Collaboration.BimTrack;

/// <summary>
/// BimTrackCustomAttribute holding a free text value.
/// </summary>
[DebuggerDisplay("{Name}")]
public class BimTrackCustomTextAttribute : BimTrackCustomAttribute
{
    private string? _textValue;
    
    /// <summary>
    /// The string value of this attribute.
    /// </summary>
    public string? TextValue
    {
        get => _textValue;
        set
        {
            // ErrorsChanged is raised only when SetProperty reports a change, so reassigning the
            // same string notifies nothing.
            if (SetProperty(ref _textValue, value))
                RaiseErrorsChanged(nameof(TextValue));
        }
    }

    /// <inheritdoc />
    public override bool HasErrors => IsMandatory || TextValue?.Length > 100;
    

    /// <inheritdoc />
    /// <param name="id"></param>
    /// <param name="name"></param>
    /// <param name="isMandatory"></param>
    public BimTrackCustomTextAttribute(int id, string name, bool isMandatory)
        : base(id, name, isMandatory)
    {
    }
    
    /// <inheritdoc />
    public override IEnumerable GetErrors(string? propertyName)
    {
        CollaborationPropertyValidationResult? result = null;
        if (propertyName == nameof(TextValue))
        {
            // Whitespace-only text counts as empty here.
            if (IsMandatory)
                result = string.IsNullOrWhiteSpace(TextValue) ? CollaborationPropertyValidationResult.RequiredEmpty : CollaborationPropertyValidationResult.RequiredValid;
            
            // Checked last so it overrides the mandatory result: 101 characters on a mandatory
            // attribute yields the exceeding-characters error rather than RequiredValid.
            if (TextValue?.Length > 100)
                result = new CollaborationPropertyValidationResult(IsMandatory, false, Localization.Collaboration.Issue_ExceedingCharacters_Error);
        }

        // Always one element, and it is null for other property names or for optional text within
        // 100 characters.
        return new[] { result };
    }

    /// <inheritdoc />
    public override IEnumerable<CollaborationPropertyValidationResult> GetAllErrors() =>
        GetErrors(nameof(TextValue)).Cast<CollaborationPropertyValidationResult>().Where(r => r is not null)!;
}
