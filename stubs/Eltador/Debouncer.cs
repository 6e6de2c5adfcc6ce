// Replacement for the maker's base library (namespace Eltador): Debouncer and DebouncerValue, which collapse bursts of calls into one call after a quiet interval.
namespace Eltador
{
    /// <summary>Runs the action once after <c>Debounce</c> has not been called for the given interval.</summary>
    public sealed class Debouncer : IDisposable
    {
        private readonly Action _action;
        private readonly int _intervalMilliseconds;
        private readonly object _lock = new();
        private Timer? _timer;

        public Debouncer(Action action, int intervalMilliseconds)
        {
            _action = action ?? throw new ArgumentNullException(nameof(action));
            if (intervalMilliseconds < 0) throw new ArgumentOutOfRangeException(nameof(intervalMilliseconds));
            _intervalMilliseconds = intervalMilliseconds;
        }

        public Debouncer(Action action, TimeSpan interval) : this(action, (int)interval.TotalMilliseconds)
        {
        }

        /// <summary>True while a call is pending.</summary>
        public bool IsPending
        {
            get { lock (_lock) return _timer != null; }
        }

        /// <summary>(Re)starts the interval; the action runs when it elapses without another call.</summary>
        public void Debounce()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = new Timer(OnElapsed, null, _intervalMilliseconds, Timeout.Infinite);
            }
        }

        /// <summary>Cancels a pending call.</summary>
        public void Stop()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        /// <summary>Runs a pending call now.</summary>
        public void Flush()
        {
            bool pending;
            lock (_lock)
            {
                pending = _timer != null;
                _timer?.Dispose();
                _timer = null;
            }
            if (pending) _action();
        }

        private void OnElapsed(object? state)
        {
            lock (_lock)
            {
                if (_timer == null) return;
                _timer.Dispose();
                _timer = null;
            }
            _action();
        }

        public void Dispose() => Stop();
    }

    /// <summary>Holds a value; setting it passes the latest value to the callback once the interval has passed quietly.</summary>
    public sealed class DebouncerValue<T> : IDisposable
    {
        private readonly Action<T> _onValue;
        private readonly Debouncer _debouncer;
        private T _value = default!;

        public DebouncerValue(Action<T> onValue, int intervalMilliseconds)
        {
            _onValue = onValue ?? throw new ArgumentNullException(nameof(onValue));
            _debouncer = new Debouncer(() => _onValue(Value), intervalMilliseconds);
        }

        /// <summary>Calls <paramref name="onValueChanged"/> (which reads <see cref="Value"/> itself) once the interval has passed quietly.</summary>
        public DebouncerValue(Action onValueChanged, int intervalMilliseconds)
            : this(onValueChanged is null ? throw new ArgumentNullException(nameof(onValueChanged)) : _ => onValueChanged(), intervalMilliseconds)
        {
        }

        public T Value
        {
            get => _value;
            set => SetValue(value, false, false);
        }

        /// <summary>
        /// Sets the value. <paramref name="skipCallback"/> stores it without passing it on (and drops a pending call);
        /// <paramref name="immediate"/> passes it on at once instead of after the interval.
        /// </summary>
        public void SetValue(T value, bool skipCallback, bool immediate)
        {
            _value = value;
            if (skipCallback)
            {
                _debouncer.Stop();
                return;
            }
            if (immediate)
            {
                _debouncer.Stop();
                _onValue(value);
            }
            else
            {
                _debouncer.Debounce();
            }
        }

        public void Dispose() => _debouncer.Dispose();
    }
}
