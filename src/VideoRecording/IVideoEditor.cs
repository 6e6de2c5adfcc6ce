/*
 * Declares a contract for editing a video camera path through one object: the whole path goes in
 * and out as a byte array, its settings as a VideoPathProperties value, and keyframes are inserted
 * at an index, updated, and deleted, entered or previewed either by keyframe or by index.
 * Listeners learn of changes through the five events.
 */
using Eltador.VideoRecording;

namespace Eltador.ViewModels.VideoRecording;

/// <summary>
/// Edits the renderer's video camera path: keyframes, path properties, preview and visibility.
/// </summary>
public interface IVideoEditor
{
    event EventHandler<VideoPathChangedEventArgs> PathChanged;
    event EventHandler<EventArgs> PathPropertiesChanged;
    event EventHandler<VideoPathKeyframeEnteredEventArgs> KeyframeEntered;
    event EventHandler<EventArgs> PreviewStarted;
    event EventHandler<PreviewStoppedEventArgs> PreviewStopped;

    void SetVideoPath(byte[] pathBytes, bool isDocumentSwitch);
    byte[] GetVideoPath();
    void CreateNewVideoPath();
    void ClearVideoPath();
    VideoPathProperties GetVideoPathProperties();
    void SetVideoPathProperties(VideoPathProperties videoPathProperties);
    int GetVideoPathkeyframeCount();
    VideoPathKeyframe GetVideoPathkeyframeAt(int index);
    List<VideoPathKeyframe> GetVideoPathKeyframes();
    void InsertNewKeyframeAt(VideoPathKeyframe keyframe, int index);
    void UpdateKeyframe(VideoPathKeyframe keyframe);
    void DeleteKeyframe(VideoPathKeyframe keyframe);
    void DeleteKeyframeAt(int index);
    bool CheckHasEntereKeyframe();
    bool TryGetEnteredKeyframe(out VideoPathKeyframe enteredKeyframe);
    bool TryGetEnteredKeyframeIndex(out int index);
    void EnterKeyframe(VideoPathKeyframe keyframe);
    void EnterKeyframeAt(int index);
    void LeaveEnteredKeyframe();
    void StartPreviewAt(VideoPathKeyframe keyframe);
    /// <summary>
    /// A caller that passes no index starts the preview at index 0; when the call goes through this
    /// interface, that default comes from this declaration.
    /// </summary>
    void StartPreviewAt(int index = 0);
    void StopPreview();
    bool GetVideoPathVisibility();
    void SetVideoPathVisibility(bool visible);
    void SetGridlineVisiblity(bool visible);
}
