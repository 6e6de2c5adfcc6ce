// Stand-in for the CAD host program: the host's sound capabilities.
namespace Eltador.Cad.Sounds;

public interface ICadSound
{
    /// <summary>Whether the host can export the acoustic data needed for auralization.</summary>
    bool IsAuralizationSupported { get; }
}

public sealed class CadSound : ICadSound
{
    public CadSound(bool isAuralizationSupported = true)
    {
        IsAuralizationSupported = isAuralizationSupported;
    }

    public bool IsAuralizationSupported { get; }
}
