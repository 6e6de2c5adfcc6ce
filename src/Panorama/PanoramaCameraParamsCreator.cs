/*
 * Converts renderer camera parameters into a panorama camera record. The position is copied
 * component by component, and the orientation quaternion is split into yaw, pitch and roll, each
 * narrowed to float.
 */
using Eltador.RendererApi;

namespace Eltador.ViewModels.Panorama;

public static class PanoramaCameraParamsCreator
{
    public static PanoramaCameraParams Create(EltadorAPI.CameraParams camera)
    {
        var position = camera.Position;
        Calculator.ExtractEulerAngles((GlmSharp.dquat)camera.Orientation, out var yaw, out var pitch, out var roll);

        return new PanoramaCameraParams
        {
            x = position.x,
            y = position.y,
            z = position.z,
            yaw = (float)yaw,
            pitch = (float)pitch,
            roll = (float)roll
        };
    }
}
