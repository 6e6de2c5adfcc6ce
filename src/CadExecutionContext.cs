/*
 * Holds per-async-flow options for CAD operations in an AsyncLocal. SetContext installs a value
 * and returns a disposable that restores the previous one, so nested scopes must be disposed in
 * reverse order. When nothing is set, Current builds a new instance whose constructor turns
 * WaitForWorldUpdate on, whereas default(CadExecutionContext) leaves it false.
 */
using System.Threading;

namespace Eltador.ViewModels
{
    public readonly struct CadExecutionContext
    {
        public bool WaitForWorldUpdate
        {
            get => _waitForWorldUpdate;
            init => _waitForWorldUpdate = value;
        }

        private readonly bool _waitForWorldUpdate;

        public CadExecutionContext()
        {
            _waitForWorldUpdate = true;
        }

        public static CadExecutionContext Current => CurrentWriteable.Value ?? new CadExecutionContext();

        /// <summary>
        /// AsyncLocal flows into awaited code and started tasks, but a value set inside a called
        /// async method does not flow back to its caller.
        /// </summary>
        private static readonly AsyncLocal<CadExecutionContext?> CurrentWriteable = new();

        public static System.IDisposable SetContext(CadExecutionContext value)
        {
            var reverter = new ValueReverter(CurrentWriteable.Value);
            CurrentWriteable.Value = value;
            return reverter;
        }

        private class ValueReverter : System.IDisposable
        {
            private CadExecutionContext? _valueToRevertTo;

            public ValueReverter(CadExecutionContext? value)
            {
                _valueToRevertTo = value;
            }

            public void Dispose()
            {
                CurrentWriteable.Value = _valueToRevertTo;
            }
        }

    }
}
