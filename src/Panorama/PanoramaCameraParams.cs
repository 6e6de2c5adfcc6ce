/*
 * Serializable camera position plus roll, pitch and yaw for panorama capture.
 */
using System;

namespace Eltador.ViewModels.Panorama;

[Serializable]
public struct PanoramaCameraParams
{
    public float x, y, z;
    public float roll, pitch, yaw;
};
