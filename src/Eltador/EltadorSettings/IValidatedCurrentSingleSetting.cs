/*
 * Adds validation to single settings: an untyped check that accepts null, plus a typed check for
 * the generic variant.
 */
using System.Diagnostics.CodeAnalysis;

namespace Eltador.EltadorSettings;

public interface IValidatedCurrentSingleSetting : ICurrentSingleSetting
{
    ValidationResult Validate([AllowNull] object value);
}

public interface IValidatedCurrentSingleSetting<T> : ICurrentSingleSetting<T>, IValidatedCurrentSingleSetting
{
    ValidationResult Validate(T value);
}
