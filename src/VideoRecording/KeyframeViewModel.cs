/*
 * Exposes one video path keyframe for editing. Each of four values (timestamp, time of day, focal
 * point, field of view) has an Override flag, which is true when the keyframe stores its own
 * value, and a value property that shows the stored value or else a fallback. The fallback is the
 * keyframe's effective value or a live reading from the renderer. Every setter writes into the
 * shared keyframe object, raises change notification and then pushes the whole keyframe to the
 * editor through SendToRenderer. Renderer readings open a fresh API scope each time and throw
 * EltadorRendererException when the API or call fails.
 */
using System;
using Eltador.RendererApi;
using Eltador.Renderer;
using Eltador.VideoRecording;

namespace Eltador.ViewModels.VideoRecording
{
    public class KeyframeViewModel(VideoPathKeyframe keyframe, int totalPathLength, IVideoEditor editor, IEltadorInstance instance) : ObservableObject
    {
        private readonly VideoPathKeyframe _keyframe = keyframe;
        private readonly int _totalPathLength = totalPathLength;
        private readonly IVideoEditor _editor = editor;
        private readonly IEltadorInstance _instance = instance;

        /// <summary>
        /// One-based for display: the keyframe at index 0 shows as 1.
        /// </summary>
        public int KeyframeNumber => _keyframe.Index + 1;

        /// <summary>
        /// True only for indices strictly between 0 and the path length; with a length of 5,
        /// indices 1 to 4 qualify and index 0 never does.
        /// </summary>
        public bool CanOverrideTimestamp => _keyframe.Index > 0 && _keyframe.Index < _totalPathLength;

        public bool OverrideTimestamp
        {
            get => _keyframe.Timestamp.HasValue;
            set
            {
                // Turning the flag on pins the currently effective timestamp, so the displayed
                // value stays the same; turning it off stores null so the keyframe falls back
                // again.
                SetTimestamp(value ? _keyframe.EffectiveTimestamp : null);
                // SetTimestamp raises only Timestamp, so the flag's own change is raised here.
                RaisePropertyChanged(nameof(OverrideTimestamp));
            }
        }

        public TimeSpan Timestamp
        {
            get
            {
                var value = _keyframe.Timestamp ?? _keyframe.EffectiveTimestamp;
                // Rounded to whole seconds with Math.Round's default to-even rule: 12.6 s shows as
                // 13 s, 12.5 s as 12 s.
                return TimeSpan.FromSeconds(Math.Round(value.TotalSeconds));
            }
            set
            {
                var keyframeCount = _editor.GetVideoPathkeyframeCount();

                // Reports the colliding keyframe one-based together with the total count.
                string ErrorMessage(int index) => string.Format(Eltador.Localization.VideoEditor.Keyframe_Timestamp_Collision_Body, index + 1, keyframeCount);

                // Every earlier keyframe with a stored timestamp must be strictly earlier;
                // comparing against a null timestamp is false, so keyframes without an override
                // never block.
                for (var index = _keyframe.Index - 1; index >= 0; index--)
                {
                    var currentTimestamp = _editor.GetVideoPathkeyframeAt(index).Timestamp;
                    if (currentTimestamp >= value)
                    {
                        throw new ArgumentOutOfRangeException(ErrorMessage(index), innerException: null);
                    }
                }

                // Later keyframes must be strictly later; with neighbours at 10 s and 20 s, 10 s
                // and 20 s are rejected while 15 s passes.
                for (var index = _keyframe.Index + 1; index < keyframeCount; index++)
                {
                    var currentTimestamp = _editor.GetVideoPathkeyframeAt(index).Timestamp;
                    if (currentTimestamp <= value)
                    {
                        throw new ArgumentOutOfRangeException(ErrorMessage(index), innerException: null);
                    }
                }

                // Reached only after both scans pass, and stores the unrounded value.
                SetTimestamp(value);
            }
        }

        /// <summary>
        /// Shared by the flag and value setters; null clears the override.
        /// </summary>
        private void SetTimestamp(TimeSpan? value)
        {
            _keyframe.Timestamp = value;
            RaisePropertyChanged(nameof(Timestamp));
            SendToRenderer();
        }

        public bool OverrideTimeOfDay
        {
            get => _keyframe.TimeOfDay.HasValue;
            set
            {
                SetTimeOfDay(value ? RendererTimeOfDay : null);
                RaisePropertyChanged(nameof(OverrideTimeOfDay));
            }
        }

        public TimeSpan TimeOfDay
        {
            get
            {
                // Stored value, then effective value, then the renderer; the renderer is only
                // queried when both are null.
                var timeOfDay = _keyframe.TimeOfDay ?? _keyframe.EffectiveTimeOfDay ?? RendererTimeOfDay;
                // Round to full minutes
                return TimeSpan.FromMinutes(Math.Round(timeOfDay.TotalMinutes));
            }
            set => SetTimeOfDay(value);
        }

        private void SetTimeOfDay(TimeSpan? value)
        {
            _keyframe.TimeOfDay = value;
            RaisePropertyChanged(nameof(TimeOfDay));
            SendToRenderer();
        }

        public bool OverrideFocalPoint
        {
            get => _keyframe.FocalDistance.HasValue;
            set
            {
                SetFocalPoint(value ? RendererFocalPoint : null);
                RaisePropertyChanged(nameof(OverrideFocalPoint));
            }
        }

        public float FocalPoint
        {
            // A negative effective distance counts as unset and falls back to the renderer's
            // depth-of-field distance.
            get => _keyframe.FocalDistance ?? (_keyframe.EffectiveFocalDistance >= 0f ? _keyframe.EffectiveFocalDistance : RendererFocalPoint);
            set => SetFocalPoint(value);
        }

        private void SetFocalPoint(float? value)
        {
            _keyframe.FocalDistance = value;
            RaisePropertyChanged(nameof(FocalPoint));
            SendToRenderer();
        }

        public bool OverrideFieldOfView
        {
            get => _keyframe.FieldOfView.HasValue;
            set
            {
                SetFieldOfView(value ? RendererFieldOfView : null);
                RaisePropertyChanged(nameof(OverrideFieldOfView));
            }
        }

        public float FieldOfView
        {
            // Keyframe and renderer values are radians; the property shows degrees and the setter
            // converts back before storing.
            get => (float)Calculator.RadianToDegree(_keyframe.FieldOfView ?? (_keyframe.EffectiveFieldOfView >= 0f ? _keyframe.EffectiveFieldOfView : RendererFieldOfView));
            set => SetFieldOfView((float)Calculator.DegreeToRadian(value));
        }

        private void SetFieldOfView(float? value)
        {
            _keyframe.FieldOfView = value;
            RaisePropertyChanged(nameof(FieldOfView));
            SendToRenderer();
        }

        private TimeSpan RendererTimeOfDay => RendererTimeConverter.ConvertFromHour(GetTimeData().hour);

        /// <summary>
        /// The scope is disposed on both return and throw; a missing API throws with NullObject, a
        /// failed read throws with the renderer's own result code.
        /// </summary>
        private EltadorAPI.TimeData GetTimeData()
        {
            Exception e()
            {
                return new EltadorRendererException(EltadorResult.NullObject, "Could not get time of day API.");
            }

            using var scope = _instance.BeginApiScope();

            if (!scope.TryGetSunAndLocationApi(out var api))
            {
                throw e();
            }

            var timeOfDay = new EltadorAPI.TimeData();
            var gotTimeOfDay = api.GetDate(ref timeOfDay);
            if (gotTimeOfDay != EltadorResult.Success)
            {
                throw new EltadorRendererException(gotTimeOfDay, "Could not get current time.");
            }

            return timeOfDay;
        }

        /// <summary>
        /// Each read fetches the full camera parameters anew.
        /// </summary>
        private float RendererFocalPoint => GetCamera().DofDistance;

        private float RendererFieldOfView => GetCamera().Fov;

        private EltadorAPI.CameraParams GetCamera()
        {
            Exception e()
            {
                return new EltadorRendererException(EltadorResult.NullObject, "Could not get camera API.");
            }

            using var scope = _instance.BeginApiScope();
            if (!scope.TryGetCameraApi(out var api))
            {
                throw e();
            }

            var camera = new EltadorAPI.CameraParams();
            var gotCamera = api.GetCamera(ref camera);
            if (gotCamera != EltadorResult.Success)
            {
                throw new EltadorRendererException(gotCamera, "Could not get camera params.");
            }

            return camera;
        }

        public void SendToRenderer()
        {
            _editor.UpdateKeyframe(_keyframe);
        }

        public void UpdateCamera()
        {
            // Replaces the camera with a snapshot of the renderer's current camera, then pushes
            // the keyframe.
            _keyframe.CameraConfiguration = KeyframeCamera.FromCurrentRendererCamera(_instance);
            SendToRenderer();
        }
    }
}
