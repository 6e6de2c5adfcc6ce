/*
 * Holds the object being edited for one kind of custom object and sends edits to the CAD side
 * through two DebouncerValue instances. Save is the callback of the first and writes the selected
 * object. Preview is the callback of the second and only previews it. BeginChange and EndChange
 * must be called as a pair. Between them, EditedObject writes go to the preview channel. EndChange
 * then moves the last preview value into the committed channel. Initialize stores the selected
 * object and decides whether the edit tool command can run.
 */
using System.Threading.Tasks;
using Eltador.Cad.CustomObjects;
using Eltador.License.Services;
using System.Windows.Input;

namespace Eltador.ViewModels.CustomObjects
{
    public abstract partial class CustomObjectEditViewModelBase<TCustomObject> : ObservableObject
        where TCustomObject : CustomObject
    {
        /// <summary>
        /// Committed value. EditedObject reads from here, and Save writes its Value to the selected
        /// CAD object.
        /// </summary>
        private readonly DebouncerValue<TCustomObject> _editedObjectValue;
        private readonly DebouncerValue<TCustomObject> _previewValue;
        private bool _isViewModelEnabled;
        /// <summary>
        /// True only between BeginChange and EndChange.
        /// </summary>
        private bool _changeInProgress;
        /// <summary>
        /// Set by Initialize and read only by the can-execute predicate of EnterEditToolCommand.
        /// </summary>
        private bool _canEnterEditTool;

        protected CustomObjectEditViewModelBase(ICadCustomObjects cadCustomObjects, IDispatcher dispatcher, ILogger logger)
        {
            CustomObjects = cadCustomObjects;
            UiDispatcher = dispatcher;
            Logger = logger;

            _editedObjectValue = new DebouncerValue<TCustomObject>(Save, 100);
            _previewValue = new DebouncerValue<TCustomObject>(Preview, 100);

            EnterEditToolCommand = new RelayCommand(_ => StartEditTool(), (_) => _canEnterEditTool);
        }

        public ICadCustomObjects CustomObjects { get; }
        public IDispatcher UiDispatcher { get; }
        public ILogger Logger { get; }

        public ICommand EnterEditToolCommand { get; }

        public TCustomObject EditedObject
        {
            // Always returns the committed value, so during a change a read does not see the
            // values that were only previewed.
            get => _editedObjectValue.Value;
            set
            {
                if (_changeInProgress)
                {
                    _previewValue.Value = value;
                    return;
                }

                _editedObjectValue.Value = value;
            }
        }

        public bool IsViewModelEnabled
        {
            get => _isViewModelEnabled;
            set => SetProperty(ref _isViewModelEnabled, value);
        }

        public virtual void Initialize(TCustomObject customObject, bool canEnterEditTool)
        {
            _editedObjectValue.SetValue(customObject, true, true);
            _canEnterEditTool = canEnterEditTool;
        }

        public void BeginChange()
        {
            // Seeds the preview with the committed object. Without this, an EndChange with no
            // edits in between would commit whatever was left over from an earlier change.
            _previewValue.SetValue(_editedObjectValue.Value, true, true);
            _changeInProgress = true;
        }

        public void EndChange()
        {
            _changeInProgress = false;

            // We always trigger the save operation when ending the change to ensure that the latest update is also saved to the CAD model
            _editedObjectValue.Value = _previewValue.Value;
        }

        private void Preview()
        {
            // Fire-and-forget: success is ignored and only a faulted task reaches the logger, with
            // its AggregateException.
            CustomObjects
                .SetPreviewOfSelectedObjectAsync(_previewValue.Value)
                .ContinueWith(t => Logger.LogException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        private void Save()
        {
            // Same pattern as Preview: the write is not awaited, and only faults are logged.
            CustomObjects
                .WriteSelectedObjectAsync(_editedObjectValue.Value)
                .ContinueWith(t => Logger.LogException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
