// Replacement for the maker's base library (namespace Eltador): EnvironmentVariables, switches read from the process environment.
namespace Eltador
{
    public static class EnvironmentVariables
    {
        /// <summary>Name of the variable that turns QA mode on ("1" or "true").</summary>
        public const string QaModeVariable = "ELTADOR_QA_MODE";

        /// <summary>Whether the product runs for automated QA (set by the QA environment through <see cref="QaModeVariable"/>).</summary>
        public static bool QaMode => IsSet(QaModeVariable);

        private static bool IsSet(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return value != null && (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
        }
    }
}
