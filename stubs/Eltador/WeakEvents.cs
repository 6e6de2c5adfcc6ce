// Replacement for the maker's base library (namespace Eltador): weak event subscriptions (lifetimes, WeakEventHandler, property/collection weak event managers).
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Eltador
{
    /// <summary>An object whose end ends the weak subscriptions tied to it.</summary>
    public interface IWeakSubscriptionLifetime
    {
        event EventHandler Terminated;
    }

    /// <summary>A lifetime that ends when it is disposed (or terminated).</summary>
    public sealed class WeakSubscriptionLifetime : IWeakSubscriptionLifetime, IDisposable
    {
        private int _terminated;

        public event EventHandler? Terminated;

        public bool IsTerminated => Volatile.Read(ref _terminated) != 0;

        public void Terminate()
        {
            if (Interlocked.Exchange(ref _terminated, 1) == 0)
                Terminated?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose() => Terminate();
    }

    /// <summary>
    /// Keeps the real handlers alive exactly as long as their owner (the lifetime object) lives, so the
    /// event source only holds a weak link to the subscriber.
    /// </summary>
    internal static class WeakSubscriptionRegistry
    {
        private static readonly ConditionalWeakTable<object, List<object>> Held = new();

        public static void Hold(object owner, object item)
        {
            var list = Held.GetOrCreateValue(owner);
            lock (list) list.Add(item);
        }

        public static void Release(object owner, object item)
        {
            if (!Held.TryGetValue(owner, out var list)) return;
            lock (list) list.Remove(item);
        }
    }

    /// <summary>
    /// One weak subscription: the source holds <see cref="Forward"/>, which reaches the real handler only
    /// while the owner lives and its lifetime has not ended; otherwise it unsubscribes itself.
    /// </summary>
    internal sealed class WeakSubscription<TArgs>
    {
        private readonly WeakReference<Delegate> _handler;
        private readonly WeakReference<object> _owner;
        private readonly Action<WeakSubscription<TArgs>> _unsubscribe;
        private readonly IWeakSubscriptionLifetime? _lifetime;
        private int _ended;

        public WeakSubscription(Delegate handler, object owner, Action<WeakSubscription<TArgs>> unsubscribe)
        {
            _handler = new WeakReference<Delegate>(handler);
            _owner = new WeakReference<object>(owner);
            _unsubscribe = unsubscribe;
            WeakSubscriptionRegistry.Hold(owner, handler);
            _lifetime = owner as IWeakSubscriptionLifetime;
            if (_lifetime != null)
                _lifetime.Terminated += OnTerminated;
        }

        public bool IsEnded => Volatile.Read(ref _ended) != 0;

        private void OnTerminated(object? sender, EventArgs e) => End();

        public void End()
        {
            if (Interlocked.Exchange(ref _ended, 1) != 0) return;
            if (_lifetime != null)
                _lifetime.Terminated -= OnTerminated;
            if (_owner.TryGetTarget(out var owner) && _handler.TryGetTarget(out var handler))
                WeakSubscriptionRegistry.Release(owner, handler);
            _unsubscribe(this);
        }

        public void Forward(object? sender, TArgs e)
        {
            if (IsEnded) return;
            if (!_owner.TryGetTarget(out _) || !_handler.TryGetTarget(out var handler))
            {
                End();
                return;
            }
            handler.DynamicInvoke(sender, e);
        }
    }

    /// <summary>Builds event handlers that do not keep their subscriber alive.</summary>
    public static class WeakEventHandler
    {
        /// <summary>
        /// Wraps <paramref name="handler"/>; the returned handler is what gets subscribed. Once <paramref name="lifetime"/>
        /// is collected or (for an <see cref="IWeakSubscriptionLifetime"/>) terminated, <paramref name="unsubscribe"/> is called
        /// with the returned handler.
        /// </summary>
        public static EventHandler<TArgs> Build<TArgs>(EventHandler<TArgs> handler, object lifetime, Action<EventHandler<TArgs>> unsubscribe)
            => Build<EventHandler<TArgs>, TArgs>(handler, lifetime, unsubscribe);

        /// <summary>
        /// Weak form of a plain (object, EventArgs) handler. The result converts implicitly to both <see cref="EventHandler"/> and
        /// <see cref="EventHandler{EventArgs}"/> (always to the same delegate per type), so it can be added to either kind of event and
        /// removed again in <paramref name="unsubscribe"/>.
        /// </summary>
        public static WeakEventHandlerReference Build(EventHandler handler, object lifetime, Action<WeakEventHandlerReference> unsubscribe)
        {
            if (unsubscribe is null) throw new ArgumentNullException(nameof(unsubscribe));
            WeakEventHandlerReference? reference = null;
            var forward = Build<EventHandler, EventArgs>(handler, lifetime, _ => unsubscribe(reference!));
            reference = new WeakEventHandlerReference(forward);
            return reference;
        }

        public static THandler Build<THandler>(THandler handler, object lifetime, Action<THandler> unsubscribe)
            where THandler : Delegate
        {
            var parameters = typeof(THandler).GetMethod("Invoke")!.GetParameters();
            if (parameters.Length != 2)
                throw new ArgumentException($"{typeof(THandler)} is not an event handler type (sender, args).");
            var method = typeof(WeakEventHandler).GetMethod(nameof(BuildCore), BindingFlags.NonPublic | BindingFlags.Static)!
                .MakeGenericMethod(typeof(THandler), parameters[1].ParameterType);
            return (THandler)method.Invoke(null, new object[] { handler, lifetime, unsubscribe })!;
        }

        public static THandler Build<THandler, TArgs>(THandler handler, object lifetime, Action<THandler> unsubscribe)
            where THandler : Delegate
            => BuildCore<THandler, TArgs>(handler, lifetime, unsubscribe);

        private static THandler BuildCore<THandler, TArgs>(THandler handler, object lifetime, Action<THandler> unsubscribe)
            where THandler : Delegate
        {
            if (handler is null) throw new ArgumentNullException(nameof(handler));
            if (lifetime is null) throw new ArgumentNullException(nameof(lifetime));
            if (unsubscribe is null) throw new ArgumentNullException(nameof(unsubscribe));
            THandler? forward = null;
            var subscription = new WeakSubscription<TArgs>(handler, lifetime, _ => unsubscribe(forward!));
            forward = (THandler)Delegate.CreateDelegate(typeof(THandler), subscription,
                typeof(WeakSubscription<TArgs>).GetMethod(nameof(WeakSubscription<TArgs>.Forward))!);
            return forward;
        }
    }

    /// <summary>A weak plain event handler that can be used as <see cref="EventHandler"/> or <see cref="EventHandler{EventArgs}"/>.</summary>
    public sealed class WeakEventHandlerReference
    {
        private readonly EventHandler _handler;
        private EventHandler<EventArgs>? _genericHandler;

        internal WeakEventHandlerReference(EventHandler handler) => _handler = handler;

        public static implicit operator EventHandler(WeakEventHandlerReference reference) => reference._handler;

        public static implicit operator EventHandler<EventArgs>(WeakEventHandlerReference reference)
            => reference._genericHandler ??= new EventHandler<EventArgs>(reference._handler);
    }

    /// <summary>Weak subscriptions to <see cref="INotifyPropertyChanged.PropertyChanged"/>, optionally filtered by property names.</summary>
    public static class PropertyChangedWeakEventManager
    {
        private static readonly ConditionalWeakTable<INotifyPropertyChanged, List<Entry>> Entries = new();

        private sealed record Entry(Delegate Handler, PropertyChangedEventHandler Forward);

        /// <summary>
        /// Subscribes <paramref name="handler"/> to <paramref name="source"/>'s PropertyChanged while <paramref name="lifetime"/> lives.
        /// When <paramref name="propertyNames"/> are given, only changes of those properties (or of all properties) are passed on.
        /// </summary>
        public static void AddHandler(INotifyPropertyChanged source, PropertyChangedEventHandler handler, object lifetime, params string[] propertyNames)
            => AddCore(source, handler, lifetime, propertyNames);

        public static void AddHandler(INotifyPropertyChanged source, PropertyChangedEventHandler handler, object lifetime, IEnumerable<string> propertyNames)
            => AddCore(source, handler, lifetime, propertyNames?.ToArray());

        private static void AddCore(INotifyPropertyChanged source, PropertyChangedEventHandler handler, object lifetime, string[]? propertyNames)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            if (handler is null) throw new ArgumentNullException(nameof(handler));
            var names = propertyNames is { Length: > 0 } ? new HashSet<string>(propertyNames) : null;
            PropertyChangedEventHandler filtered = names == null
                ? handler
                : (s, e) =>
                {
                    if (string.IsNullOrEmpty(e.PropertyName) || names.Contains(e.PropertyName))
                        handler(s, e);
                };
            // the filtering closure must live as long as the owner, like the handler itself
            WeakSubscriptionRegistry.Hold(lifetime, filtered);
            var weak = WeakEventHandler.Build<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                filtered, lifetime, h => RemoveForward(source, h));
            lock (Entries) Entries.GetOrCreateValue(source).Add(new Entry(handler, weak));
            source.PropertyChanged += weak;
        }

        private static void RemoveForward(INotifyPropertyChanged source, PropertyChangedEventHandler forward)
        {
            source.PropertyChanged -= forward;
            lock (Entries)
                if (Entries.TryGetValue(source, out var list))
                    list.RemoveAll(e => e.Forward == forward);
        }

        /// <summary>Removes the subscriptions of <paramref name="handler"/> from <paramref name="source"/>.</summary>
        public static void RemoveHandler(INotifyPropertyChanged source, PropertyChangedEventHandler handler)
        {
            List<Entry> removed;
            lock (Entries)
            {
                if (!Entries.TryGetValue(source, out var list)) return;
                removed = list.Where(e => Equals(e.Handler, handler)).ToList();
                list.RemoveAll(removed.Contains);
            }
            foreach (var entry in removed)
                source.PropertyChanged -= entry.Forward;
        }
    }

    /// <summary>Weak subscriptions to <see cref="INotifyCollectionChanged.CollectionChanged"/>.</summary>
    public static class CollectionChangedWeakEventManager
    {
        private static readonly ConditionalWeakTable<INotifyCollectionChanged, List<(Delegate Handler, NotifyCollectionChangedEventHandler Forward)>> Entries = new();

        public static void AddHandler(INotifyCollectionChanged source, NotifyCollectionChangedEventHandler handler, object lifetime)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            if (handler is null) throw new ArgumentNullException(nameof(handler));
            var weak = WeakEventHandler.Build<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                handler, lifetime, h => RemoveForward(source, h));
            lock (Entries) Entries.GetOrCreateValue(source).Add((handler, weak));
            source.CollectionChanged += weak;
        }

        private static void RemoveForward(INotifyCollectionChanged source, NotifyCollectionChangedEventHandler forward)
        {
            source.CollectionChanged -= forward;
            lock (Entries)
                if (Entries.TryGetValue(source, out var list))
                    list.RemoveAll(e => e.Forward == forward);
        }

        public static void RemoveHandler(INotifyCollectionChanged source, NotifyCollectionChangedEventHandler handler)
        {
            List<(Delegate Handler, NotifyCollectionChangedEventHandler Forward)> removed;
            lock (Entries)
            {
                if (!Entries.TryGetValue(source, out var list)) return;
                removed = list.Where(e => Equals(e.Handler, handler)).ToList();
                list.RemoveAll(removed.Contains);
            }
            foreach (var entry in removed)
                source.CollectionChanged -= entry.Forward;
        }
    }
}
