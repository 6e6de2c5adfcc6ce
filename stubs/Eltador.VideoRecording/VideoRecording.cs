// Stand-in for the renderer's video path library (Eltador.VideoRecording): keyframes, path properties and their events,
// converted to and from the renderer API's structs.
using System.Collections.Specialized;
using Eltador.RendererApi;
using GlmSharp;

namespace Eltador.VideoRecording;

/// <summary>The camera of a keyframe.</summary>
public sealed class KeyframeCamera
{
    public vec3 Position { get; init; }
    public quat Orientation { get; init; } = quat.Identity;

    /// <summary>The renderer's current camera; the identity camera when the renderer is not running.</summary>
    public static KeyframeCamera FromCurrentRendererCamera(IEltadorInstance instance)
    {
        using var scope = instance.BeginApiScope();
        if (scope.TryGetCameraApi(out var cameraApi) && cameraApi.GetCamera(out EltadorAPI.CameraParams camera) == EltadorResult.OK)
            return new KeyframeCamera { Position = camera.Position, Orientation = camera.Orientation };
        return new KeyframeCamera();
    }
}

public sealed class VideoPathKeyframe
{
    public VideoPathKeyframe()
    {
        Index = -1;
    }

    public VideoPathKeyframe(Keyframe keyframe, int index)
    {
        Index = index;
        CameraConfiguration = new KeyframeCamera { Position = keyframe.position, Orientation = keyframe.orientation };
        Timestamp = keyframe.hasTimestamp ? TimeSpan.FromSeconds(keyframe.timestampSeconds) : null;
        EffectiveTimestamp = TimeSpan.FromSeconds(Math.Max(0, keyframe.effectiveTimestampSeconds));
        TimeOfDay = keyframe.hasTimeOfDay ? TimeSpan.FromHours(keyframe.timeOfDayHours) : null;
        EffectiveTimeOfDay = keyframe.effectiveTimeOfDayHours >= 0 ? TimeSpan.FromHours(keyframe.effectiveTimeOfDayHours) : null;
        FieldOfView = keyframe.hasFieldOfView ? keyframe.fieldOfView : null;
        EffectiveFieldOfView = keyframe.effectiveFieldOfView;
        FocalDistance = keyframe.hasFocalDistance ? keyframe.focalDistance : null;
        EffectiveFocalDistance = keyframe.effectiveFocalDistance;
    }

    public int Index { get; }
    public KeyframeCamera CameraConfiguration { get; set; } = new();
    public TimeSpan? Timestamp { get; set; }
    public TimeSpan EffectiveTimestamp { get; }
    public TimeSpan? TimeOfDay { get; set; }
    public TimeSpan? EffectiveTimeOfDay { get; }
    /// <summary>Field of view override in radians.</summary>
    public float? FieldOfView { get; set; }
    public float EffectiveFieldOfView { get; } = -1f;
    public float? FocalDistance { get; set; }
    public float EffectiveFocalDistance { get; } = -1f;

    public Keyframe GetRenderingApiKeyFrame() => new()
    {
        position = CameraConfiguration.Position,
        orientation = CameraConfiguration.Orientation,
        hasTimestamp = Timestamp.HasValue,
        timestampSeconds = (float)(Timestamp?.TotalSeconds ?? 0),
        hasTimeOfDay = TimeOfDay.HasValue,
        timeOfDayHours = (float)(TimeOfDay?.TotalHours ?? 0),
        hasFieldOfView = FieldOfView.HasValue,
        fieldOfView = FieldOfView ?? 0,
        hasFocalDistance = FocalDistance.HasValue,
        focalDistance = FocalDistance ?? 0,
    };
}

public sealed class VideoPathProperties
{
    public VideoPathProperties()
    {
    }

    public VideoPathProperties(VideoPathParams videoPathParams)
    {
        TotalDuration = TimeSpan.FromSeconds(videoPathParams.totalDurationSeconds);
        ShakyCam = videoPathParams.shakyCam;
        EasingInOut = videoPathParams.easingInOut;
    }

    public TimeSpan TotalDuration { get; set; }
    public bool ShakyCam { get; set; }
    public bool EasingInOut { get; set; }

    public VideoPathParams GetRenderingApiVidepPathParams() => new()
    {
        totalDurationSeconds = (float)TotalDuration.TotalSeconds,
        shakyCam = ShakyCam,
        easingInOut = EasingInOut,
    };
}

/// <summary>A change of the path; a null action means the path came with a document switch.</summary>
public class VideoPathChangedEventArgs : EventArgs
{
    public VideoPathChangedEventArgs(NotifyCollectionChangedAction? action, int index = -1)
    {
        Action = action;
        Index = index;
    }

    public NotifyCollectionChangedAction? Action { get; }
    public int Index { get; }
}

public class VideoPathKeyframeEnteredEventArgs : EventArgs
{
    public VideoPathKeyframeEnteredEventArgs(int enteredIndex) => EnteredIndex = enteredIndex;
    public int EnteredIndex { get; }
}

public class PreviewStoppedEventArgs : EventArgs
{
    public PreviewStoppedEventArgs(EltadorResult result) => Result = result;
    public EltadorResult Result { get; }
}

/// <summary>Converts the renderer's time of day (hours as a float) to and from TimeSpan.</summary>
public static class RendererTimeConverter
{
    public static TimeSpan ConvertFromHour(float hour) => TimeSpan.FromHours(Math.Clamp(hour, 0f, 24f));
    public static float ConvertToHour(TimeSpan time) => (float)time.TotalHours;
}
