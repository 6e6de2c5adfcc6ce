/*
 * Maps a screenshot resolution choice to a pixel width and height, returning null for
 * VIEWPORT_AS_BASE and throwing for any unhandled value.
 */
using Eltador.BasicTypes;
using System;

namespace Eltador.EltadorSettings.Converter
{
    public static class SettingsResolutionConverter
    {
        public static Tuple<uint, uint> ConvertResolution(ScreenshotResolution resolution, uint x, uint y, double? aspectRatio)
        {
            switch (resolution)
            {
                case ScreenshotResolution.VIEWPORT_AS_BASE:
                    return null;
                case ScreenshotResolution.SVGA:
                    return new Tuple<uint, uint>(1024, 768);
                case ScreenshotResolution.HD:
                    return new Tuple<uint, uint>(1280, 720);
                case ScreenshotResolution.FULL_HD:
                    return new Tuple<uint, uint>(1920, 1080);
                case ScreenshotResolution.QUAD_HD:
                    return new Tuple<uint, uint>(3840, 2160);
                case ScreenshotResolution.CUSTOM:
                    // With an aspect ratio, the given y is ignored: y becomes x divided by the
                    // ratio, clamped to 500..8192, and x is recomputed from the clamp. For
                    // example, x 1920 at 16/9 gives 1080, and x 20000 at ratio 2 gives y 10000,
                    // which clamps to 8192 with x 16384. Without a ratio, x and y pass through
                    // unchanged.
                    if (aspectRatio.HasValue)
                    {
                        y = (uint)Math.Round(x / aspectRatio.Value);
                        if (y > 8192)
                        {
                            y = 8192;
                            x = (uint)Math.Round(y * aspectRatio.Value);
                        } else if (y < 500)
                        {
                            y = 500;
                            x = (uint)Math.Round(y * aspectRatio.Value);
                        }
                    }

                    return new Tuple<uint, uint>(x, y);
                default:
                    throw new Exception();
            }
        }
    }
}
