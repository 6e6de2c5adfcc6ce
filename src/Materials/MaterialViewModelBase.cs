/*
 * Base for material view models that exposes each setting as a property on the model and tracks
 * nested loading. NamedSetting forwards a setting's ActiveValue change as a change of the owner
 * property with the same name. LoadingScope instances share one counter, so BeginLoading runs when
 * the outermost scope opens and EndLoading runs when the last one closes. QueueTriggers and
 * EndLoading use that state so lock states are recomputed once after loading instead of after
 * every change.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using Eltador.EltadorSettings;

namespace Eltador.ViewModels.Materials {
    public abstract class MaterialViewModelBase : ObservableObject, ISettingsOwner {
        /// <summary>
        /// Floats and doubles count as equal within 0.0001, so 0.30001 and 0.3 count as the same
        /// value and raise no change; other types use default equality.
        /// </summary>
        private static readonly Dictionary<Type, IEqualityComparer> Comparers = new() {
            { typeof(float), new NearEqualComparer<float>(0.0001f) },
            { typeof(double), new NearEqualComparer<double>(0.0001) },
        };

        private sealed class NamedSetting<T> : StandardSetting<T> {
            public string Name { get; }

            public NamedSetting(string name, MaterialViewModelBase owner)
                : this(name, owner, EqualityComparer<T>.Default) { }
            
            public NamedSetting(string name, MaterialViewModelBase owner, IEqualityComparer<T> comparer)
                : base(owner, comparer) { Name = name; }

            public NamedSetting(string name, MaterialViewModelBase owner, T defaultValue)
                : this(name, owner, defaultValue, EqualityComparer<T>.Default) { Name = name; }
            
            public NamedSetting(string name, MaterialViewModelBase owner, T defaultValue, IEqualityComparer<T> comparer)
                : base(owner, defaultValue, comparer) { Name = name; }

            /// <summary>
            /// Only ActiveValue changes reach the owner, and they are raised under Name; for
            /// example, the IsEnabled setting raises "IsEnabled" on the view model.
            /// </summary>
            protected override void OnPropertyChanged(string propertyName) {
                if (propertyName == nameof(ActiveValue)) {
                    ((MaterialViewModelBase)Owner).RaisePropertyChanged(Name);
                }
            }
        }
        
        protected sealed class LoadingScope : IDisposable {
            private readonly MaterialViewModelBase _owner;
            private readonly IDisposable[] _childScopes;

            /// <summary>
            /// The child scopes passed here are already open, and this scope closes them when it is
            /// disposed.
            /// </summary>
            public LoadingScope(MaterialViewModelBase owner, params IDisposable[] childScopes) {
                _owner = owner;
                _childScopes = childScopes;
                // Only the change from 0 to 1 starts loading; with two nested scopes the count
                // goes 1, 2, back to 1, then 0, so BeginLoading and EndLoading each run once.
                if (Interlocked.Increment(ref _owner._loadingScopeCount) == 1) {
                    _owner.BeginLoading();
                }
            }

            public void Dispose() {
                // Children close before the owner's count drops, so their loading ends before the
                // owner's EndLoading runs UpdateLockStates.
                foreach (var childScope in _childScopes) {
                    childScope.Dispose();
                }
                if (Interlocked.Decrement(ref _owner._loadingScopeCount) == 0) {
                    _owner.EndLoading();
                }
            }
        }
        
        private int _loadingScopeCount;

        public bool Loading { get; private set; }
        public ICurrentSingleSetting<bool> IsEnabled { get; set; }

        protected MaterialViewModelBase() {
            IsEnabled = CreateSetting<bool>(nameof(IsEnabled));
        }

        /// <summary>
        /// The action always runs, but lock states update here only outside loading; during
        /// loading, EndLoading updates them once at the end.
        /// </summary>
        public void QueueTriggers(Action action) {
            action();
            if (!Loading) {
                UpdateLockStates();
            }
        }

        /// <summary>
        /// Virtual so derived models can return a LoadingScope that also opens their child models'
        /// scopes.
        /// </summary>
        public virtual IDisposable CreateLoadingScope() {
            return new LoadingScope(this);
        }

        public void Enable() {
            IsEnabled.ActiveValue = true;
        }

        public void Disable() {
            IsEnabled.ActiveValue = false;
        }

        public virtual void UpdateLockStates() { }

        public virtual void ResetUiState() { }
        
        protected virtual void BeginLoading() {
            Loading = true;
        }
        
        /// <summary>
        /// Lock states update while Loading is still true, so any QueueTriggers call made during
        /// that update does not recompute them again.
        /// </summary>
        protected virtual void EndLoading() {
            UpdateLockStates();
            Loading = false;
        }

        protected ICurrentSingleSetting<T> CreateSetting<T>(string propertyName, T defaultValue) {
            // The initializer makes the default the starting active value.
            return new NamedSetting<T>(propertyName, this, defaultValue, GetComparer<T>()) { ActiveValue = defaultValue };
        }
        
        protected ICurrentSingleSetting<T> CreateSetting<T>(string propertyName) {
            return new NamedSetting<T>(propertyName, this, GetComparer<T>());
        }

        protected ICurrentSingleSetting<T> LinkToSetting<T>(ICurrentSingleSetting<T> source, string name) {
            // The handler is registered through the weak event manager with this model as the
            // listener and filters for ActiveValue, so a shared setting shows up as this model's
            // property under name.
            PropertyChangedWeakEventManager.AddHandler(source, (_, _) => RaisePropertyChanged(name), this,
                [nameof(ICurrentSingleSetting<T>.ActiveValue)]);
            return source;
        }

        private static IEqualityComparer<T> GetComparer<T>() {
            // The cast holds because each dictionary entry is stored under the type its comparer
            // compares.
            return Comparers.TryGetValue(typeof(T), out var comparer)
                ? (IEqualityComparer<T>)comparer
                : EqualityComparer<T>.Default;
        }
    }
}
