/*
 * Lets callers load, edit and preview a camera path of keyframes through the renderer's video
 * editor and capture APIs, and raises events for each change. Each public operation opens its own
 * API scope from the renderer instance and gets the API it needs, or throws. Most calls that
 * change the path then wait for a rendered frame before the scope closes and before events fire.
 * The renderer's start and stop events register and dispose callbacks for keyframes created or
 * entered interactively, and those callbacks are forwarded through the dispatcher. A flag shared
 * by SetVideoPath, OnPathChanged and the stop handler decides whether an empty path is passed to
 * the renderer at all.
 */
using System;
using System.Collections.Generic;
using Eltador.Renderer;
using Eltador.RendererApi;
using Eltador.VideoRecording;

#pragma warning disable SA1649 // SA1649FileNameMustMatchTypeName

// ReSharper disable once CheckNamespace
namespace Eltador.ViewModels.VideoRecording
{
    /// <summary>
    /// Implementation of <see cref="IVideoEditor"/> for the Eltador Renderer.
    /// </summary>
    public sealed class VideoEditor : IVideoEditor
    {
        /// <summary>
        /// Used only by the interactive keyframe callbacks, to raise their events through the
        /// dispatcher rather than on the thread that invoked the callback.
        /// </summary>
        private readonly IDispatcher _dispatcher;
        /// <summary>
        /// Source of every API scope used here and of the started and stopped events that manage
        /// the callback registrations.
        /// </summary>
        private readonly IEltadorInstance _eltadorInstance;
        /// <summary>
        /// Read only by SetVideoPath to skip empty input. OnPathChanged sets it to true, and the
        /// stop handler sets it to false.
        /// </summary>
        private bool _rendererHasPath;

        /// <summary>
        /// Occurs when video path is changed.
        /// </summary>
        public event EventHandler<VideoPathChangedEventArgs> PathChanged;

        /// <summary>
        /// Occurs when video path properties are updated.
        /// </summary>
        public event EventHandler<EventArgs> PathPropertiesChanged;

        /// <summary>
        /// Occurs when a keyframe is entered.
        /// </summary>
        public event EventHandler<VideoPathKeyframeEnteredEventArgs> KeyframeEntered;

        /// <summary>
        /// Occurs when video preview is started.
        /// </summary>
        public event EventHandler<EventArgs> PreviewStarted;

        /// <summary>
        /// Occurs when video preview is stopped.
        /// </summary>
        public event EventHandler<PreviewStoppedEventArgs> PreviewStopped;

        /// <summary>
        /// Constructor for the <see cref="VideoEditor"/>.
        /// </summary>
        /// <param name="dispatcher">Dispatcher</param>
        /// <param name="eltadorInstance">Eltador instance - cannot be null.</param>
        public VideoEditor(IDispatcher dispatcher, IEltadorInstance eltadorInstance)
        {
            _dispatcher = dispatcher;
            _eltadorInstance = eltadorInstance;
            // The started handler registers the interactive callbacks and the stopped handler
            // disposes them, so the registrations last only as long as one renderer run.
            _eltadorInstance.AddStartedWeakEventHandler(EltadorInstance_OnEltadorStarted, this);
            _eltadorInstance.AddStoppedWeakEventHandler(EltadorInstance_OnEltadorStopped, this);
            // Made while the renderer already runs, the started event has passed: register its callbacks now.
            if (_eltadorInstance.IsRunning)
                EltadorInstance_OnEltadorStarted(_eltadorInstance, EventArgs.Empty);
        }

        /// <inheritdoc/>
        public void SetVideoPath(byte[] pathBytes, bool isDocumentSwitch)
        {
            // Null and zero-length input are treated alike. CreateNewVideoPath passes null and
            // ClearVideoPath passes an empty array, and both take the early return while the flag
            // is false.
            bool pathBytesAreEmpty = pathBytes == null || pathBytes.Length == 0;
            if (pathBytesAreEmpty && !_rendererHasPath)
            {
                return;
            }

            using (IEltadorApiScope eltadorApiScope = _eltadorInstance.BeginApiScope())
            {
                var editorApi = GetVideoEditorApiOrThrow(eltadorApiScope);

                // Any entered keyframe is left and a frame awaited before the new path is sent, so
                // the path is replaced while no keyframe is entered.
                editorApi.LeaveKeyframe();
                WaitTillEvaluation(eltadorApiScope);

                // The result is checked only after the frame wait. On a non-Ok result the
                // exception skips the flag update and the PathChanged event.
                EltadorResult result = editorApi.SetVideopath(pathBytes);
                WaitTillEvaluation(eltadorApiScope);

                if (result != EltadorResult.Ok)
                {
                    throw new EltadorRendererException(result, "Unable to set video path");
                }
            }

            _rendererHasPath = !pathBytesAreEmpty;

            // A document switch raises PathChanged with a null action, and any other call raises
            // it with Reset. The index keeps the default of -1 in both cases.
            OnPathChanged(isDocumentSwitch ? null : System.Collections.Specialized.NotifyCollectionChangedAction.Reset);
        }

        /// <inheritdoc/>
        public byte[] GetVideoPath()
        {
            using (IEltadorApiScope eltadorApiScope = _eltadorInstance.BeginApiScope())
            {
                // Returns whatever the renderer wrote to the out parameter. The call's result code
                // is not inspected.
                GetVideoEditorApiOrThrow(eltadorApiScope).GetVideopath(out byte[] pathBytes);
                return pathBytes;
            }
        }

        /// <inheritdoc/>
        public void CreateNewVideoPath()
        {
            SetVideoPath(null, false);
        }

        /// <inheritdoc/>
        public void ClearVideoPath()
        {
            SetVideoPath(System.Array.Empty<byte>(), false);
        }

        /// <inheritdoc/>
        public VideoPathProperties GetVideoPathProperties()
        {
            // Filled by reference inside the scope, then wrapped after the scope is disposed.
            VideoPathParams videoPathParams = default;
            using (IEltadorApiScope eltadorApiScope = _eltadorInstance.BeginApiScope())
            {
                GetVideoEditorApiOrThrow(eltadorApiScope).GetVideoPathParameters(ref videoPathParams);
            }

            return new VideoPathProperties(videoPathParams);
        }

        /// <inheritdoc/>
        public void SetVideoPathProperties(VideoPathProperties videoPathProperties)
        {
            using (IEltadorApiScope eltadorApiScope = _eltadorInstance.BeginApiScope())
            {
                var editorApi = GetVideoEditorApiOrThrow(eltadorApiScope);
                VideoPathParams videoPathParams = videoPathProperties.GetRenderingApiVidepPathParams();
                editorApi.SetVideoPathParameters(ref videoPathParams);
                WaitTillEvaluation(eltadorApiScope);
            }

            // Raised only after the scope is closed and the frame wait has finished. It is never
            // raised when getting the API throws.
            PathPropertiesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <inheritdoc/>
        public int GetVideoPathkeyframeCount()
        {
            using (IEltadorApiScope eltadorApiScope = _eltadorInstance.BeginApiScope())
            {
                GetVideoEditorApiOrThrow(eltadorApiScope).GetVideoPathKeyframeCount(out uint keyframesCount);
                return (int)keyframesCount;
            }
        }

        /// <inheritdoc/>
        public VideoPathKeyframe GetVideoPathkeyframeAt(int index)
        {
            // The index is passed to the renderer unchecked. The returned keyframe records it, and
            // UpdateKeyframe, DeleteKeyframe, EnterKeyframe and StartPreviewAt later use that
            // recorded index.
            Keyframe keyframe = default;
            using (IEltadorApiScope eltadorApiScope = _eltadorInstance.BeginApiScope())
            {
                GetVideoEditorApiOrThrow(eltadorApiScope).GetKeyframeAt(index, ref keyframe);
            }

            return new VideoPathKeyframe(keyframe, index);
        }

        /// <inheritdoc/>
        public List<VideoPathKeyframe> GetVideoPathKeyframes()
        {
            var keyFrames = new List<VideoPathKeyframe>();
            // One variable is refilled by each read and wrapped before the next read.
            Keyframe keyframe = default;
            using (IEltadorApiScope eltadorApiScope = _eltadorInstance.BeginApiScope())
            {
                var editorApi = GetVideoEditorApiOrThrow(eltadorApiScope);
                editorApi.GetVideoPathKeyframeCount(out uint keyframesCount);
                // All reads share one scope. A count of zero returns an empty list.
                for (int index = 0; index < keyframesCount; index++)
                {
                    editorApi.GetKeyframeAt(index, ref keyframe);
                    keyFrames.Add(new VideoPathKeyframe(keyframe, index));
                }
            }

            return keyFrames;
        }

        /// <inheritdoc/>
        public void InsertNewKeyframeAt(VideoPathKeyframe keyframe, int index)
        {
            // Stays equal to the requested index unless a negative index asks the renderer to
            // append.
            int indexOfNewKeyframe = index;
            using (IEltadorApiScope eltadorApiScope = _eltadorInstance.BeginApiScope())
            {
                var editorApi = GetVideoEditorApiOrThrow(eltadorApiScope);
                Keyframe renderingApiKeyFrame = keyframe.GetRenderingApiKeyFrame();
                editorApi.CreateKeyframe(ref renderingApiKeyFrame, index);
                WaitTillEvaluation(eltadorApiScope);

                // For an append, the position is read back after the frame wait. For example, a
                // path of 4 keyframes gives a count of 5, so the Add event reports index 4.
                if (index < 0)
                {
                    // keyframe was appended to the end of the video path
                    editorApi.GetVideoPathKeyframeCount(out uint keyframesCount);
                    indexOfNewKeyframe = (int)keyframesCount - 1;
                }
            }

            OnPathChanged(System.Collections.Specialized.NotifyCollectionChangedAction.Add, indexOfNewKeyframe);
        }

        /// <inheritdoc/>
        public void UpdateKeyframe(VideoPathKeyframe keyframe)
        {
            using (IEltadorApiScope eltadorApiScope = _eltadorInstance.BeginApiScope())
            {
                var editorApi = GetVideoEditorApiOrThrow(eltadorApiScope);
                Keyframe renderingApiKeyFrame = keyframe.GetRenderingApiKeyFrame();
                // The keyframe's recorded index selects which renderer keyframe is overwritten,
                // and the Replace event reports that same index.
                editorApi.UpdateKeyframe(ref renderingApiKeyFrame, keyframe.Index);
                WaitTillEvaluation(eltadorApiScope);
            }

            OnPathChanged(System.Collections.Specialized.NotifyCollectionChangedAction.Replace, keyframe.Index);
        }

        /// <inheritdoc/>
        public void DeleteKeyframe(VideoPathKeyframe keyframe)
        {
            DeleteKeyframeAt(keyframe.Index);
        }

        /// <inheritdoc/>
        public void DeleteKeyframeAt(int index)
        {
            using (IEltadorApiScope eltadorApiScope = _eltadorInstance.BeginApiScope())
            {
                var editorApi = GetVideoEditorApiOrThrow(eltadorApiScope);
                // -1 means no keyframe is entered. Otherwise LeaveEnteredKeyframe opens a second
                // scope while this one is still open and waits its own frame before the delete.
                editorApi.GetEnteredKeyframe(out int enteredKeyframeIndex);
                if (enteredKeyframeIndex != -1)
                {
                    LeaveEnteredKeyframe();
                }

                editorApi.DeleteKeyframeAt(index);
                WaitTillEvaluation(eltadorApiScope);
            }

            // Remove is raised with the requested index. The delete call's result is not checked.
            OnPathChanged(System.Collections.Specialized.NotifyCollectionChangedAction.Remove, index);
        }

        /// <inheritdoc/>
        public bool CheckHasEntereKeyframe()
        {
            // True only when the editor API is available, the query returns Ok and the index is
            // not -1.
            return TryGetEnteredKeyframeIndex(out int _);
        }

        /// <inheritdoc/>
        public bool TryGetEnteredKeyframe(out VideoPathKeyframe enteredKeyframe)
        {
            if (TryGetEnteredKeyframeIndex(out int enteredKeyframeIndex))
            {
                enteredKeyframe = GetVideoPathkeyframeAt(enteredKeyframeIndex);
                return true;
            }

            enteredKeyframe = null;
            return false;
        }

        /// <inheritdoc/>
        public bool TryGetEnteredKeyframeIndex(out int index)
        {
            using (IEltadorApiScope eltadorApiScope = _eltadorInstance.BeginApiScope())
            {
                IEltadorVideoEditorApi editorApi;
                // When the API is missing or the query does not return Ok, control falls through
                // and reports -1 and false. When the query returns Ok, the out index is the
                // renderer's own value.
                if (eltadorApiScope.TryGetVideoEditorApi(out editorApi)
                    && editorApi.GetEnteredKeyframe(out index) == EltadorResult.Ok)
                {
                    return index != -1;
                }
            }

            index = -1;
            return false;
        }

        /// <inheritdoc/>
        public void EnterKeyframe(VideoPathKeyframe keyframe)
        {
            EnterKeyframeAt(keyframe.Index);
        }

        /// <inheritdoc/>
        public void EnterKeyframeAt(int index)
        {
            using (IEltadorApiScope eltadorApiScope = _eltadorInstance.BeginApiScope())
            {
                GetVideoEditorApiOrThrow(eltadorApiScope).EnterKeyframeAt(index);
                WaitTillEvaluation(eltadorApiScope);
                // Raised inside the open scope after the frame wait. Interactive entries raise the
                // same event through the dispatcher.
                KeyframeEntered?.Invoke(this, new VideoPathKeyframeEnteredEventArgs(index));
            }
        }

        /// <inheritdoc/>
        public void LeaveEnteredKeyframe()
        {
            using (IEltadorApiScope eltadorApiScope = _eltadorInstance.BeginApiScope())
            {
                // Raises no event, unlike EnterKeyframeAt.
                GetVideoEditorApiOrThrow(eltadorApiScope).LeaveKeyframe();
                WaitTillEvaluation(eltadorApiScope);
            }
        }

        /// <inheritdoc/>
        public void StartPreviewAt(VideoPathKeyframe keyframe)
        {
            StartPreviewAt(keyframe.Index);
        }

        /// <inheritdoc/>
        public void StartPreviewAt(int index = 0)
        {
            // Captured on the calling thread before the preview starts. The stop callback uses it
            // to raise PreviewStopped on the caller's synchronization context when one exists, or
            // else on the scheduler current at this call.
            var mainScheduler = System.Threading.SynchronizationContext.Current != null
                ? System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext()
                : System.Threading.Tasks.TaskScheduler.Current;
            using (IEltadorApiScope eltadorApiScope = _eltadorInstance.BeginApiScope())
            {
                // The callback's result is cast to EltadorResult and carried in
                // PreviewStoppedEventArgs. The callback queues a new task instead of raising the
                // event directly.
                GetCaptureApiOrThrow(eltadorApiScope).StartVideoPreview(
                    index,
                    -1,
                    result => new System.Threading.Tasks.Task(() =>
                        PreviewStopped?.Invoke(this, new PreviewStoppedEventArgs((EltadorResult)result)))
                        .Start(mainScheduler));
            }

            // Raised after the scope closes, with no frame wait before it.
            PreviewStarted?.Invoke(this, EventArgs.Empty);
        }

        /// <inheritdoc/>
        public void StopPreview()
        {
            using (IEltadorApiScope eltadorApiScope = _eltadorInstance.BeginApiScope())
            {
                // Raises no event here. PreviewStopped comes only through the callback passed to
                // StartVideoPreview.
                GetCaptureApiOrThrow(eltadorApiScope).StopCapturing();
                WaitTillEvaluation(eltadorApiScope);
            }
        }

        /// <inheritdoc/>
        public bool GetVideoPathVisibility()
        {
            using (IEltadorApiScope eltadorApiScope = _eltadorInstance.BeginApiScope())
            {
                // Reports false when the editor API is unavailable instead of throwing, unlike the
                // setter below.
                eltadorApiScope.TryGetVideoEditorApi(out IEltadorVideoEditorApi editorApi);
                if (editorApi != null)
                {
                    editorApi.GetVideoEditorState(out bool visible);
                    return visible;
                }
            }

            return false;
        }

        /// <inheritdoc/>
        public void SetVideoPathVisibility(bool visible)
        {
            using (IEltadorApiScope eltadorApiScope = _eltadorInstance.BeginApiScope())
            {
                GetVideoEditorApiOrThrow(eltadorApiScope).SetVideoEditorState(visible);
                // Waits for two rendered frames before returning, where the other editing calls
                // wait for one.
                eltadorApiScope.TryGetWorldApi(out IEltadorWorldApi worldApi);
                worldApi.WaitForNumFramesRendered(2);
            }
        }

        /// <inheritdoc/>
        public void SetGridlineVisiblity(bool visible)
        {
            using (IEltadorApiScope eltadorApiScope = _eltadorInstance.BeginApiScope())
            {
                // Returns right after the call, with no frame wait and no event.
                GetVideoEditorApiOrThrow(eltadorApiScope).ShowGridLines(visible);
            }
        }

        /// <summary>
        /// Holds one disposable per callback registered in the started handler. It is accessed
        /// under a lock in both the started and stopped handlers.
        /// </summary>
        private readonly List<IDisposable> _disposableSubscriptions = new List<IDisposable>();

        /// <summary>
        /// Runs from the started event and from the constructor when the renderer is already
        /// running. Each run adds two disposables to the list.
        /// </summary>
        private void EltadorInstance_OnEltadorStarted(object sender, EventArgs e)
        {
            using (IEltadorApiScope eltadorApiScope = _eltadorInstance.BeginApiScope())
            {
                lock (_disposableSubscriptions)
                {
                    eltadorApiScope.TryGetVideoEditorApi(out IEltadorVideoEditorApi videoEditorApi);
                    videoEditorApi.RegisterOnKeyframeCreatedInteractivelyCallback(
                        OnKeyframeCreatedInteractively, out IDisposable disposableOnKeyframeCreatedInteractively);
                    _disposableSubscriptions.Add(disposableOnKeyframeCreatedInteractively);

                    videoEditorApi.RegisterOnKeyframeEnteredInteractivelyCallback(
                        OnKeyframeEnteredInteractively, out IDisposable disposableOnKeyframeEnteredInteractively);
                    _disposableSubscriptions.Add(disposableOnKeyframeEnteredInteractively);
                }
            }
        }

        private void EltadorInstance_OnEltadorStopped(object sender, EventArgs e)
        {
            // Reset so that an empty SetVideoPath after a stop returns without calling the
            // renderer.
            _rendererHasPath = false;

            lock (_disposableSubscriptions)
            {
                // Each registration is disposed, then the list is emptied, so the next start
                // begins with a fresh list.
                _disposableSubscriptions.ForEach(d => d.Dispose());
                _disposableSubscriptions.Clear();
            }
        }

        private void OnKeyframeCreatedInteractively(uint createdKeyframeIndex)
        {
            // The renderer reports a uint index. Add is raised before KeyframeEntered, so
            // listeners learn of the new keyframe before it is reported as entered.
            _dispatcher.InvokeAsync(() =>
            {
                var index = (int)createdKeyframeIndex;
                OnPathChanged(System.Collections.Specialized.NotifyCollectionChangedAction.Add, index);
                KeyframeEntered?.Invoke(this, new VideoPathKeyframeEnteredEventArgs(index));
            });
        }

        private void OnKeyframeEnteredInteractively(uint enteredKeyframeIndex)
        {
            _dispatcher.InvokeAsync(() =>
            {
                KeyframeEntered?.Invoke(this, new VideoPathKeyframeEnteredEventArgs((int)enteredKeyframeIndex));
            });
        }

        /// <summary>
        /// Every change notification sets the flag to true. An index of -1 is the default, and
        /// calls whose action is Reset or null leave it at that.
        /// </summary>
        private void OnPathChanged(System.Collections.Specialized.NotifyCollectionChangedAction? action, int index = -1)
        {
            _rendererHasPath = true;
            PathChanged?.Invoke(this, new VideoPathChangedEventArgs(action, index));
        }

        /// <summary>
        /// Blocks until one frame has rendered, so a change made through the editor API has passed
        /// through a render before the caller reads back or notifies.
        /// </summary>
        private static void WaitTillEvaluation(IEltadorApiScope apiScope)
        {
            apiScope.TryGetWorldApi(out IEltadorWorldApi worldApi);
            worldApi.WaitForNumFramesRendered(1);
        }

        /// <summary>
        /// Used by every operation that needs the editor API except the entered-keyframe query and
        /// the visibility getter. Those two call TryGetVideoEditorApi directly and fall back
        /// instead of throwing.
        /// </summary>
        private static IEltadorVideoEditorApi GetVideoEditorApiOrThrow(IEltadorApiScope apiScope)
        {
            IEltadorVideoEditorApi videoEditorApi;
            if (apiScope.TryGetVideoEditorApi(out videoEditorApi))
            {
                return videoEditorApi;
            }

            throw new EltadorRendererException(EltadorResult.RuntimeError, "Unable to access video editor api");
        }

        /// <summary>
        /// Used only by the preview start and stop calls. It throws with RuntimeError when the
        /// scope gives no capture API.
        /// </summary>
        private static IEltadorCaptureApi GetCaptureApiOrThrow(IEltadorApiScope apiScope)
        {
            IEltadorCaptureApi captureApi;
            if (apiScope.TryGetCaptureApi(out captureApi))
            {
                return captureApi;
            }

            throw new EltadorRendererException(EltadorResult.RuntimeError, "Unable to access capture api");
        }
    }
}
