/*
 * Describes one GPU: its vendor, driver, VRAM, primary flag, hardware raytracing, artificial-light
 * and VR support, and default render quality.
 */
using Eltador.BasicTypes;

namespace Eltador.ViewModels
{
    public interface IGpuProfile
    {
        string Description { get; }

        string DriverVersion { get; }

        bool IsHardwareRaytracingSupported { get; }

        bool IsRtArtificialLightsSupported { get; }

        bool IsVrSupported { get; }

        RenderQuality DefaultQualityLevel { get; }

        bool IsPrimaryGpu { get; }

        string Manufacturer { get; }

        ulong Vram { get; }
    }
}
