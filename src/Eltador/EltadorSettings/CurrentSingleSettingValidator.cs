/*
 * Turns a setting object's own Validate check into a DataAnnotations ValidationResult, so a failed
 * check or a thrown exception both come back as an error message instead of escaping to the
 * caller.
 */
using System.ComponentModel.DataAnnotations;

namespace Eltador.EltadorSettings;

using ValidationResult = System.ComponentModel.DataAnnotations.ValidationResult;

public static class CurrentSingleSettingValidator
{
    public static ValidationResult Validate(object value, ValidationContext context)
    {
        // Objects that don't implement the interface are accepted without any check.
        if (context.ObjectInstance is not IValidatedCurrentSingleSetting converterSetting)
        {
            return ValidationResult.Success;
        }

        try
        {
            var result = converterSetting.Validate(value);
            if (result.IsValid)
            {
                return ValidationResult.Success;
            }

            // The message text is ErrorContent.ToString(), so whatever that object prints is what
            // gets reported.
            return new ValidationResult(result.ErrorContent.ToString());
        }
        catch (Exception exception)
        {
            return new ValidationResult(exception.Message);
        }
    }
}
