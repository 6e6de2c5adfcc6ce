/*
 * Equality comparer for ProjectLocation that treats two locations as equal when latitude,
 * longitude, north angle and time zone all match, ignoring their other members. Equals also
 * requires both arguments to share a runtime type, and GetHashCode mixes the same four values with
 * a multiply-by-397-and-XOR pattern, so equal locations hash alike.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Eltador.RendererApi;

namespace Eltador.ViewModels.Renderer;

public sealed class LatitudeLongitudeNorthAngleEqualityComparer : IEqualityComparer<ProjectLocation>
{
    public bool Equals(ProjectLocation x, ProjectLocation y)
    {
        if (ReferenceEquals(x, y))
        {
            return true;
        }

        if (ReferenceEquals(x, null))
        {
            return false;
        }

        if (ReferenceEquals(y, null))
        {
            return false;
        }

        if (x.GetType() != y.GetType())
        {
            return false;
        }

        return x.Latitude.Equals(y.Latitude) && x.Longitude.Equals(y.Longitude) && x.NorthAngle.Equals(y.NorthAngle) && x.TimeZone.Equals(y.TimeZone);
    }

    public int GetHashCode(ProjectLocation obj)
    {
        return ((((obj.Latitude.GetHashCode() * 397) ^ obj.Longitude.GetHashCode()) * 397) ^ obj.NorthAngle.GetHashCode()) * 397 ^ obj.TimeZone.GetHashCode();
    }
}
