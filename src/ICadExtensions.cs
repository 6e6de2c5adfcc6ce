/*
 * Capability checks by host CAD: native site support for Archicad, Vectorworks, Revit and
 * SketchUp, and per-view geometry for every host except Rhino.
 */
using Eltador.Cad;
using static Eltador.Cad.HostCad;

namespace Eltador.ViewModels;

public static class ICadExtensions
{
    public static bool IsNativeSiteSupported(this ICadEnvironment cadEnvironment) => cadEnvironment.HostCad is (Archicad or Vectorworks or HostCad.Revit or SketchUp);

    public static bool IsPerViewGeometrySupported(this ICadEnvironment cadEnvironment) => cadEnvironment.HostCad is not Rhino;
}
