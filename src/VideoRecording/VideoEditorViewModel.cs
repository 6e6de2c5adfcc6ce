/*
 * Connects a video path editor to a UI. It mirrors the editor's keyframe list in an observable
 * collection, tracks the selected keyframe by index, and exposes path settings that read, modify
 * and write back the editor's VideoPathProperties. Editor events drive the state. KeyframeEntered
 * sets the selection, PathChanged patches the mirrored list and shifts the selected index, and the
 * preview events toggle IsPreviewing. Inserting while a keyframe is selected first leaves that
 * keyframe but restores the renderer camera through its API, so the new keyframe captures the
 * current view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Eltador.Collections;
using Eltador.RendererApi;
using Eltador.VideoRecording;
using Eltador.Renderer;

namespace Eltador.ViewModels.VideoRecording
{
    public sealed class VideoEditorViewModel : ObservableObject
    {
        private readonly IVideoEditor _editor;
        private readonly IEltadorInstance _instance;

        /// <summary>
        /// The mutable backing list; Keyframes is a read-only wrapper over it, and the two are
        /// replaced together when the path is reset.
        /// </summary>
        private ObservableCollection<VideoPathKeyframe> _writeableKeyframes;
        private IReadOnlyObservableCollection<VideoPathKeyframe> _keyframes;
        /// <summary>
        /// Selection is stored as a position, not a reference; null means nothing is selected.
        /// PathChanged shifts or clears this value so that it stays within range.
        /// </summary>
        private int? _selectedKeyframeIndex;
        private bool _isPreviewing;

        public VideoEditorGridlineManager GridlineManager { get; }
        public IReadOnlyObservableCollection<VideoPathKeyframe> Keyframes
        {
            get => _keyframes;
            private set => SetProperty(ref _keyframes, value);
        }

        public VideoPathKeyframe SelectedKeyframe
        {
            // Indexes Keyframes directly and relies on the stored index being valid for the
            // current list.
            get => _selectedKeyframeIndex is null ? null : Keyframes?[_selectedKeyframeIndex.Value];
            set
            {
                // A keyframe that is not in Keyframes is ignored without notice; null is always
                // accepted and clears the selection.
                if (value is not null && Keyframes?.Contains(value) is not true)
                    return;

                // Change is judged by value.Index, so the editor is told to enter or leave a
                // keyframe only when the selected position actually changes.
                if (SetProperty(ref _selectedKeyframeIndex, value?.Index))
                {
                    if (value is null)
                        _editor.LeaveEnteredKeyframe();
                    else
                        _editor.EnterKeyframe(value);
                    UpdateKeyframeViewModel();
                }
            }
        }

        public KeyframeViewModel KeyframeViewModel { get; private set; }

        private void UpdateKeyframeViewModel()
        {
            // Builds a fresh KeyframeViewModel on every call, passing the current keyframe count,
            // or sets it to null when nothing is selected.
            KeyframeViewModel = SelectedKeyframe is null ? null : new(SelectedKeyframe, Keyframes.Count, _editor, _instance);
            RaisePropertyChanged(nameof(KeyframeViewModel));
        }

        // Path Generator
        public bool PathHasLength => Keyframes.Count > 1;
        public TimeSpan PathLength
        {
            // Rounds to whole seconds with Math.Round's default to-even rule, so 12.6 s shows as
            // 13 s and 12.5 s shows as 12 s. The setter stores the value unrounded.
            get => TimeSpan.FromSeconds(Math.Round(_editor.GetVideoPathProperties().TotalDuration.TotalSeconds));
            set
            {
                // Reads the full properties, changes one field and writes them back, so ShakyCam
                // and EasingInOut keep their editor values.
                VideoPathProperties currentProperties = _editor.GetVideoPathProperties();
                currentProperties.TotalDuration = value;
                _editor.SetVideoPathProperties(currentProperties);
                RaisePropertyChanged(nameof(PathLength));
            }
        }

        public bool ShakyCam
        {
            get => _editor.GetVideoPathProperties().ShakyCam;
            set
            {
                // Same read-modify-write pattern as PathLength.
                VideoPathProperties currentProperties = _editor.GetVideoPathProperties();
                currentProperties.ShakyCam = value;
                _editor.SetVideoPathProperties(currentProperties);
                RaisePropertyChanged(nameof(ShakyCam));
            }
        }

        public bool EaseInOut
        {
            get => _editor.GetVideoPathProperties().EasingInOut;
            set
            {
                VideoPathProperties currentProperties = _editor.GetVideoPathProperties();
                currentProperties.EasingInOut = value;
                _editor.SetVideoPathProperties(currentProperties);
                RaisePropertyChanged(nameof(EaseInOut));
            }
        }

        /// <summary>
        /// Changed only by the editor's PreviewStarted and PreviewStopped events, not by
        /// StartPreview or StopPreview directly.
        /// </summary>
        public bool IsPreviewing
        {
            get => _isPreviewing;
            private set => SetProperty(ref _isPreviewing, value);
        }

        public VideoEditorViewModel(IVideoEditor editor, IEltadorInstance eltadorInstance, VideoEditorGridlineManager gridlineManager)
        {
            _editor = editor;
            _instance = eltadorInstance;
            GridlineManager = gridlineManager;

            // Each handler is built with this instance as target and a lambda that removes it from
            // the matching editor event.
            _editor.KeyframeEntered += WeakEventHandler.Build<VideoPathKeyframeEnteredEventArgs>(VideoEditor_OnKeyFrameEntered, this, h => _editor.KeyframeEntered -= h);
            _editor.PathChanged += WeakEventHandler.Build<VideoPathChangedEventArgs>(VideoEditor_PathChanged, this, h => _editor.PathChanged -= h);
            _editor.PreviewStarted += WeakEventHandler.Build<EventArgs>(VideoEditor_OnPreviewStarted, this, h => _editor.PreviewStarted -= h);
            _editor.PreviewStopped += WeakEventHandler.Build<PreviewStoppedEventArgs>(VideoEditor_OnPreviewStopped, this, h => _editor.PreviewStopped -= h);


            _writeableKeyframes = new(_editor.GetVideoPathKeyframes());
            Keyframes = new Eltador.Collections.ReadOnlyObservableCollection<VideoPathKeyframe>(_writeableKeyframes);
        }

        public void CreateNewPath()
        {
            _editor.CreateNewVideoPath();
        }

        public void AppendKeyframe()
        {
            // Passes -1 to InsertKeyframe; its meaning is decided by the editor's
            // InsertNewKeyframeAt.
            InsertKeyframe(-1);
        }

        public void InsertKeyframe(int index)
        {
            if (IsPreviewing)
                throw new InvalidOperationException("Don't insert new keyframes during a preview!");

            // Clearing the selection makes the editor leave the keyframe. The camera is saved
            // before that and restored after, so the new keyframe records the view the user was
            // looking at.
            if (SelectedKeyframe is not null)
            {
                EltadorAPI.CameraParams camera = GetCamera();
                SelectedKeyframe = null;
                SetCamera(camera);
            }
            _editor.InsertNewKeyframeAt(GetVideoPathKeyframeFromCurrentRenderderCamera(), index);
        }

        /// <summary>
        /// Only CameraConfiguration is filled in; all other keyframe fields keep their defaults.
        /// </summary>
        private VideoPathKeyframe GetVideoPathKeyframeFromCurrentRenderderCamera()
        {
            KeyframeCamera cameraData = KeyframeCamera.FromCurrentRendererCamera(_instance);

            return new VideoPathKeyframe
            {
                CameraConfiguration = cameraData
            };
        }

        public void UpdateKeyframe(VideoPathKeyframe keyframe)
        {
            _editor.UpdateKeyframe(keyframe);
        }

        public void DeleteKeyframe(VideoPathKeyframe keyframe)
        {
            _editor.DeleteKeyframe(keyframe);
        }

        public int GetVideoPathkeyframeCount()
        {
            return _editor.GetVideoPathkeyframeCount();
        }

        public void StartPreview()
        {
            if (IsPreviewing)
                StopPreview();
            
            // Starts at the selected keyframe unless none is selected or it is the last one, and
            // otherwise starts at 0. With four keyframes, selecting index 1 starts there, while
            // selecting index 3 starts at 0.
            if (SelectedKeyframe is not null && Keyframes[^1].Index != SelectedKeyframe.Index)
                _editor.StartPreviewAt(SelectedKeyframe);
            else
                _editor.StartPreviewAt(0);
        }

        public void StopPreview()
        {
            _editor.StopPreview();
        }

        public void SkipBackward()
        {
            // With no selection, both skip directions enter keyframe 0.
            if (SelectedKeyframe is not null)
            {
                _editor.EnterKeyframeAt(ChoosePreviousValidKeyFrame());
            }
            else
            {
                _editor.EnterKeyframeAt(0);
            }
        }

        private int ChoosePreviousValidKeyFrame()
        {
            // Wraps backwards: with five keyframes, index 3 goes to 2 and index 0 goes to the last
            // keyframe's Index, 4.
            int index = SelectedKeyframe.Index - 1;
            return index < 0 ? Keyframes.Last().Index : index;
        }

        public void SkipForward()
        {
            if (SelectedKeyframe is not null)
            {
                _editor.EnterKeyframeAt(ChooseNextValidKeyFrame());
            }
            else
            {
                _editor.EnterKeyframeAt(0);
            }
        }

        private int ChooseNextValidKeyFrame()
        {
            // Wraps forwards: with five keyframes, index 4 gives 5, which is at least Count, so
            // the first keyframe's Index, 0, is used.
            var index = SelectedKeyframe.Index + 1;
            return index >= Keyframes.Count ? Keyframes.First().Index : index;
        }

        private EltadorAPI.CameraParams GetCamera()
        {
            EltadorAPI.CameraParams currentCameraParams = new();

            // The API scope stays open until the method returns, and an unavailable camera API or
            // a failed call throws EltadorRendererException.
            using var api = _instance.BeginApiScope();
            
            if (!api.TryGetCameraApi(out IEltadorCameraApi camera))
                throw new EltadorRendererException(EltadorResult.Failure, "Could not acquire camera API");

            EltadorResult result = camera.GetCamera(ref currentCameraParams);

            if (result != EltadorResult.Success)
                throw new EltadorRendererException(result, "Could not get camera transform");
            
            return currentCameraParams;
        }

        private void SetCamera(EltadorAPI.CameraParams cameraParams)
        {
            using var api = _instance.BeginApiScope();
            if (!api.TryGetCameraApi(out IEltadorCameraApi camera))
                throw new EltadorRendererException(EltadorResult.Failure, "Could not acquire camera API");

            // Sets the camera with no transition, then waits with WaitForNumFramesRendered(2)
            // before returning, so InsertKeyframe reads the renderer camera only after that wait.
            EltadorResult result = camera.SetCamera(ref cameraParams, CameraTransitionFlags.None);

            if (result != EltadorResult.Success)
                throw new EltadorRendererException(result, "Could not set camera transform");

            if (!api.TryGetWorldApi(out IEltadorWorldApi world))
                throw new EltadorRendererException(EltadorResult.Failure, "Could not acquire world API");

            world.WaitForNumFramesRendered(2);
        }

        private void VideoEditor_OnPreviewStopped(object sender, PreviewStoppedEventArgs e)
        {
            IsPreviewing = false;
        }

        private void VideoEditor_OnPreviewStarted(object sender, EventArgs e)
        {
            IsPreviewing = true;
        }

        private void VideoEditor_OnKeyFrameEntered(object sender, VideoPathKeyframeEnteredEventArgs e)
        {
            // Writes the field instead of using the SelectedKeyframe setter, which would call
            // EnterKeyframe again for a keyframe the editor has just entered.
            _selectedKeyframeIndex = e.EnteredIndex;
            RaisePropertyChanged(nameof(SelectedKeyframe));

            UpdateKeyframeViewModel();
        }

        private void VideoEditor_PathChanged(object sender, VideoPathChangedEventArgs e)
        {
            // Always refetches the whole list; the first keyframe's Timestamp is then cleared
            // before it is mirrored.
            List<VideoPathKeyframe> newKeyframes = _editor.GetVideoPathKeyframes();

            if (newKeyframes.Count > 0)
                newKeyframes[0].Timestamp = null;

            // A null action or Reset rebuilds both collections, and setting Keyframes raises its
            // own change notification.
            if (e.Action is null or NotifyCollectionChangedAction.Reset)
            {
                _writeableKeyframes = new(newKeyframes);
                Keyframes = new Eltador.Collections.ReadOnlyObservableCollection<VideoPathKeyframe>(_writeableKeyframes);
            }
            else
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        // Inserts the new keyframe, then overwrites every other slot with its
                        // fresh object. With three keyframes and an add at 1, slot 1 is inserted
                        // and slots 0, 2 and 3 are replaced.
                        _writeableKeyframes.Insert(e.Index, newKeyframes[e.Index]);
                        UpdateOtherKeyframes(e.Index);
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        // After removal, every remaining slot is overwritten so that the shifted
                        // keyframes carry the editor's current data.
                        _writeableKeyframes.RemoveAt(e.Index);
                        UpdateOtherKeyframes();
                        break;
                    case NotifyCollectionChangedAction.Replace:
                        UpdateOtherKeyframes();
                        break;
                    case NotifyCollectionChangedAction.Move:
                    default:
                        throw new NotSupportedException();
                }
            }

            // Adjusts the selection to the list change. With index 2 selected, an add at 1 moves
            // it to 3. With index 3 selected, a remove at 1 moves it to 2, and removing the
            // selected index itself clears it.
            if (_selectedKeyframeIndex is not null)
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        if (e.Index <= _selectedKeyframeIndex)
                            _selectedKeyframeIndex = _selectedKeyframeIndex + 1;
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        if (e.Index == _selectedKeyframeIndex)
                            _selectedKeyframeIndex = null;
                        else if (e.Index < _selectedKeyframeIndex)
                            _selectedKeyframeIndex = _selectedKeyframeIndex - 1;
                        break;
                    case NotifyCollectionChangedAction.Replace:
                        break;
                    case null:
                    case NotifyCollectionChangedAction.Reset:
                        _selectedKeyframeIndex = null;
                        break;
                    case NotifyCollectionChangedAction.Move:
                    default:
                        throw new NotSupportedException();
                }
            }

            // Any path change may alter the path settings, the keyframe count or the selection, so
            // all of them are re-announced.
            RaisePropertyChanged(nameof(ShakyCam));
            RaisePropertyChanged(nameof(EaseInOut));
            RaisePropertyChanged(nameof(PathLength));
            RaisePropertyChanged(nameof(PathHasLength));
            RaisePropertyChanged(nameof(SelectedKeyframe));
            UpdateKeyframeViewModel();

            // Assigns by position, so _writeableKeyframes must already hold at least
            // newKeyframes.Count items. Each assignment raises a Replace notification on the
            // collection.
            void UpdateOtherKeyframes(int except = -1)
            {
                for (int i = 0; i < newKeyframes.Count; i++)
                {
                    if (i == except)
                        continue;

                    _writeableKeyframes[i] = newKeyframes[i];
                }
            }
        }
    }
}
