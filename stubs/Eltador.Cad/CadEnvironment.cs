// Stand-in for the CAD host program: which CAD program hosts the library, and its capabilities.
namespace Eltador.Cad;

/// <summary>The CAD programs that can host the library. Same-meaning spellings are aliases.</summary>
public enum HostCad
{
    /// <summary>The in-memory stand-in of stubs/ (no real CAD program).</summary>
    StandIn = 0,
    Archicad = 1,
    ArchiCad = Archicad,
    Revit = 2,
    SystemicREVIT = 3,
    SketchUp = 4,
    Rhino = 5,
    Vectorworks = 6,
    AutoCAD = 7,
    Inventor = 8,
    VRED = 9,
}

/// <summary>Version of the hosting CAD program.</summary>
public sealed record CadVersionInformation(int Major, int Minor, int Patch = 0, string? PreRelease = null)
{
    /// <summary>"major.minor.patch" with an optional "-prerelease" suffix.</summary>
    public string ToSemanticString() =>
        string.IsNullOrEmpty(PreRelease) ? $"{Major}.{Minor}.{Patch}" : $"{Major}.{Minor}.{Patch}-{PreRelease}";

    public override string ToString() => ToSemanticString();
}

public interface ICadEnvironment
{
    HostCad HostCad { get; }
    /// <summary>The host's product name as shown to users (e.g. "Revit").</summary>
    string HostBrandName { get; }
    CadVersionInformation CadVersionInformation { get; }
}

/// <summary>Words and capabilities of the host that the library shows or checks.</summary>
public interface ICadConfiguration
{
    /// <summary>What the host calls its saved views (e.g. "Scenes", "Views").</summary>
    string NameForViews { get; }
    bool IsBimSupported { get; }
}

/// <summary>The stand-in's environment; it names itself <see cref="HostCad.StandIn"/> unless told otherwise.</summary>
public class CadEnvironment : ICadEnvironment
{
    public CadEnvironment(HostCad hostCad = HostCad.StandIn, string? hostBrandName = null, CadVersionInformation? version = null)
    {
        HostCad = hostCad;
        HostBrandName = hostBrandName ?? (hostCad == HostCad.StandIn ? "CAD stand-in" : hostCad.ToString());
        CadVersionInformation = version ?? new CadVersionInformation(1, 0);
    }

    public HostCad HostCad { get; }
    public string HostBrandName { get; }
    public CadVersionInformation CadVersionInformation { get; }
}

public class CadConfiguration : ICadConfiguration
{
    public CadConfiguration(string nameForViews = "Views", bool isBimSupported = true)
    {
        NameForViews = nameForViews;
        IsBimSupported = isBimSupported;
    }

    public string NameForViews { get; }
    public bool IsBimSupported { get; }
}
