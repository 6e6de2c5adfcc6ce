// Stand-in for the CAD host program's integration layer: where the licence server is and whether it answers.
namespace Eltador.Integration.Utils;

public enum AvailabilityStatus
{
    Unknown = 0,
    Available = 1,
    Unavailable = 2,
}

/// <summary>Connection settings of the licence server.</summary>
public sealed record CgAuthSettings(Uri Url);

public interface ICgAuthInfoProvider
{
    /// <summary>The configured licence server, or null when none is configured.</summary>
    CgAuthSettings? Settings { get; }

    Task<AvailabilityStatus> GetStatusAsync();
}

/// <summary>
/// The stand-in: the server address comes from configuration (none by default). Licence checks stay
/// in force, so the licence server never counts as available.
/// </summary>
public sealed class CgAuthInfoProvider : ICgAuthInfoProvider
{
    public CgAuthInfoProvider(CgAuthSettings? settings = null)
    {
        Settings = settings;
    }

    public CgAuthSettings? Settings { get; }

    public Task<AvailabilityStatus> GetStatusAsync() => Task.FromResult(AvailabilityStatus.Unavailable);
}
