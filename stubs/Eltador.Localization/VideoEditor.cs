// Replacement for the maker's library Eltador.Localization: the English string resources "VideoEditor".
using System.Resources;

namespace Eltador.Localization;

public static class VideoEditor
{
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(VideoEditor));

    public static string Keyframe_Timestamp_Collision_Body => "Keyframe {0} has the same time as another of the {1} keyframes.";
}
