/*
 * Routes each selection change from the CAD side to one of three edit view models: light, sound or
 * external document. The constructor subscribes to SelectedObjectChanged. Every event is handled
 * inside a single _dispatcher.Invoke call. The handler initializes the matching view model with
 * the selected object and whether the edit tool may be activated. It then enables that one view
 * model and disables the other two. ObjectInitialized is raised only when some view model ended up
 * enabled, so clearing the selection disables everything silently.
 */
using System;
using Eltador.Cad.CustomObjects;
using Eltador.License.Services;

namespace Eltador.ViewModels.CustomObjects
{
    public sealed class CustomObjectsViewModel : ObservableObject
    {
        private readonly IDispatcher _dispatcher;
        private readonly ICadCustomObjects _customObjects;
        private readonly IChaosSessionManager _chaosSessionManager;
        private readonly ILogger _logger;

        public event EventHandler<EventArgs> ObjectInitialized;

        public LightEditViewModel LightEditViewModel { get; }
        public SoundEditViewModel SoundEditViewModel { get; }
        public ExternalDocumentEditViewModel ExternalDocumentEditViewModel { get; }

        public CustomObjectsViewModel(LightEditViewModel lightEditViewModel, 
            SoundEditViewModel soundEditViewModel, 
            ExternalDocumentEditViewModel externalDocumentEditViewModel,
            ICadCustomObjects customObjects, 
            IChaosSessionManager chaosSessionManager,
            IDispatcher dispatcher,
            ILogger logger)
        {
            LightEditViewModel = lightEditViewModel;
            SoundEditViewModel = soundEditViewModel;
            ExternalDocumentEditViewModel = externalDocumentEditViewModel;
            _customObjects = customObjects;
            _chaosSessionManager = chaosSessionManager;
            _dispatcher = dispatcher;
            _logger = logger;

            // The third argument gives the built handler a way to remove itself from
            // customObjects.SelectedObjectChanged.
            customObjects.SelectedObjectChanged += WeakEventHandler.Build<SelectedObjectChangedEventArgs>(
                OnSelectedObjectChanged,
                this,
                c => customObjects.SelectedObjectChanged -= c);
        }

        private void OnSelectedObjectChanged(object sender, SelectedObjectChangedEventArgs e)
        {
            // Initialization, the enable flags and the event all run in this one delegate, in this
            // order.
            _dispatcher.Invoke(() =>
            {
                var customObject = e.CustomObjectData;

                // Example: a Sound initializes SoundEditViewModel, the flags below give Light
                // false, Sound true and ExternalDocument false, and ObjectInitialized fires.
                switch (customObject)
                {
                    case Light light:
                        LightEditViewModel.Initialize(light, e.CanActivateEditTool);
                        break;
                    case Sound sound:
                        SoundEditViewModel.Initialize(sound, e.CanActivateEditTool);
                        break;
                    case ExternalDocument externalDocument:
                        ExternalDocumentEditViewModel.Initialize(externalDocument, e.CanActivateEditTool);
                        break;
                    // Nothing is initialized here. All three flags below become false and no event
                    // is raised.
                    case null:
                        break;
                    default:
                        // Any other CustomObject subtype throws inside the dispatcher delegate,
                        // before any enable flag changes.
                        throw new ArgumentOutOfRangeException(nameof(e), "Invalid property CustomObjectData");
                }
                // The flags are set after Initialize, so a view model becomes enabled only once it
                // already holds the new object.
                LightEditViewModel.IsViewModelEnabled = customObject is Light;
                SoundEditViewModel.IsViewModelEnabled = customObject is Sound;
                ExternalDocumentEditViewModel.IsViewModelEnabled = customObject is ExternalDocument;

                if (LightEditViewModel.IsViewModelEnabled || SoundEditViewModel.IsViewModelEnabled || ExternalDocumentEditViewModel.IsViewModelEnabled)
                {
                    // Raised with a null sender.
                    ObjectInitialized?.Invoke(null, EventArgs.Empty);
                }
            });
        }
    }
}
