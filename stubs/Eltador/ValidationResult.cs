// Replacement for the maker's base library (namespace Eltador): ValidationResult of a value validation (valid, or invalid with error content).
namespace Eltador
{
    public class ValidationResult
    {
        public ValidationResult(bool isValid, object? errorContent)
        {
            IsValid = isValid;
            ErrorContent = errorContent;
        }

        public bool IsValid { get; }

        public object? ErrorContent { get; }

        public static ValidationResult ValidResult { get; } = new(true, null);

        public override string ToString() => IsValid ? "Valid" : ErrorContent?.ToString() ?? "Invalid";
    }
}
