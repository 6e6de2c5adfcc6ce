/*
 * Base for view models that each stand for one CaptureStates value on a shared IApiCaptureState.
 * Its PropertyChanged events are forwarded as IsRunning and IsAvailable notifications. Start
 * occupies the state and holds a shutdown keep-alive scope; Stop releases the state and disposes
 * that scope.
 */
using System;
using Autofac;
// ReSharper disable LocalizableElement

namespace Eltador.ViewModels.Renderer
{
     public abstract class BaseCaptureState : ObservableObject
    {
        readonly IApiCaptureState _apiCaptureState;
        readonly IShutdownManager _shutdownManager;
        
        readonly CaptureStates _state;
        IDisposable _keepAliveScope;

        public bool IsAvailable => _apiCaptureState.IsAvailable;
        /// <summary>
        /// Running means the shared API state currently equals this instance's state.
        /// </summary>
        public bool IsRunning => _apiCaptureState.State == _state;

        protected BaseCaptureState(IApiCaptureState apiCaptureState, IShutdownManager shutdownManager, CaptureStates state)
        {
            _apiCaptureState = apiCaptureState;
            _shutdownManager = shutdownManager;
            _state = state;

            _apiCaptureState.PropertyChanged += (_, args) =>
            {
                switch (args.PropertyName)
                {
                    case nameof(IApiCaptureState.State): RaisePropertyChanged(nameof(IsRunning)); break;
                    case nameof(IApiCaptureState.IsAvailable): RaisePropertyChanged(nameof(IsAvailable)); break;
                }
            };
        }

        public void Start()
        {
            _apiCaptureState.Occupy(_state);
            // The keep-alive scope is taken after occupying, so shutdown waits while this state is
            // held.
            _keepAliveScope = _shutdownManager.BeginKeepAliveScope(_state);
        }

        public void Stop()
        {
            _apiCaptureState.Release(_state);
            // The null-conditional lets Stop run before any Start, releasing the state without
            // disposing a scope.
            _keepAliveScope?.Dispose();
        }
    }
}
