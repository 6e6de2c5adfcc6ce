// Replacement for the maker's library Eltador.License.Utils: address helpers of the licence client.
using System.Net;

namespace Eltador.License.Utils;

public static class EndPointUtils
{
    /// <summary>True for "localhost", a loopback address or the any-address (0.0.0.0, ::).</summary>
    public static bool IsLoopbackOrAny(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return false;
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            return true;
        if (!IPAddress.TryParse(host.Trim('[', ']'), out var address))
            return false;
        return IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any);
    }
}
