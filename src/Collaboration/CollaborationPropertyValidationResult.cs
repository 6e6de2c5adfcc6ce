namespace Eltador.ViewModels.Collaboration
{
    /// <summary>
    /// The validation result of a <see cref="CollaborationProperty{TValue}" />
    /// </summary>
    public class CollaborationPropertyValidationResult
    {
        /// <summary>
        /// Whether the property that was validated was required.
        /// </summary>
        public bool IsRequired { get; }

        /// <summary>
        /// Whether the property value was valid.
        /// </summary>
        public bool IsValid { get; }

        /// <summary>
        /// A message that can be displayed to the user to explain why the validation was not successfuls.
        /// </summary>
        public string? Message { get; }

        /// <summary>
        /// Construct a new validation result.
        /// </summary>
        public CollaborationPropertyValidationResult(bool isRequired, bool isValid, string? message)
        {
            // Message is null for both shared instances below, so callers must handle a missing
            // message even when IsValid is false.
            IsRequired = isRequired;
            // IsValid is independent of IsRequired: an optional property can still be invalid, and
            // RequiredEmpty is required yet invalid.
            IsValid = isValid;
            // The shared static instances are reused across callers, which is only sound because
            // every property here is get-only.
            Message = message;
        }

        /// <summary>
        /// The validation result for a required property that is present.
        /// </summary>
        public static CollaborationPropertyValidationResult RequiredValid { get; } =
            new CollaborationPropertyValidationResult(true, true, null);

        /// <summary>
        /// The validation result for a required property that is present but was empty.
        /// </summary>
        public static CollaborationPropertyValidationResult RequiredEmpty { get; } =
            new CollaborationPropertyValidationResult(true, false, null);
    }
}
