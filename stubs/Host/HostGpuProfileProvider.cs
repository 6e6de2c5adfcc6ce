// Stand-in for the renderer's host program: its graphics-card query (IGpuProfileProvider/IGpuProfile); the cards are the ones the host describes in "gpus.json" of its folder.
using Eltador.BasicTypes;
using Eltador.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Eltador.Host;

/// <summary>One graphics card as the host describes it.</summary>
public sealed class HostGpuProfile : IGpuProfile
{
    public string Description { get; init; } = string.Empty;
    public string DriverVersion { get; init; } = string.Empty;
    public bool IsHardwareRaytracingSupported { get; init; }
    public bool IsRtArtificialLightsSupported { get; init; }
    public bool IsVrSupported { get; init; }
    public RenderQuality DefaultQualityLevel { get; init; }
    public bool IsPrimaryGpu { get; init; }
    public string Manufacturer { get; init; } = string.Empty;
    public ulong Vram { get; init; }

    /// <summary>Whether the card's driver offers DLSS (an NVIDIA card with ray-tracing cores).</summary>
    public bool IsDlssSupported { get; init; }

    public override string ToString() => Description;
}

/// <summary>
/// Answers from the cards it is given, or read from <c>&lt;folder&gt;/gpus.json</c> (a JSON array of
/// <see cref="HostGpuProfile"/>). With no card described, the host has no GPU to report and the
/// queries fail like a failed driver query.
/// </summary>
public sealed class HostGpuProfileProvider : IGpuProfileProvider
{
    public const string FileName = "gpus.json";

    private readonly Func<IReadOnlyList<HostGpuProfile>> _read;

    public HostGpuProfileProvider(IEnumerable<HostGpuProfile> profiles)
    {
        var list = profiles.ToArray();
        _read = () => list;
    }

    public HostGpuProfileProvider(string folder)
    {
        var file = Path.Combine(folder, FileName);
        _read = () => File.Exists(file)
            ? JsonConvert.DeserializeObject<List<HostGpuProfile>>(File.ReadAllText(file), new StringEnumConverter()) ?? new List<HostGpuProfile>()
            : new List<HostGpuProfile>();
    }

    public Task<IGpuProfile[]> GetGpuProfilesAsync() => Task.Run(() => _read().Cast<IGpuProfile>().ToArray());

    public Task<IGpuProfile> GetPrimaryGpuProfileAsync() => Task.Run<IGpuProfile>(() =>
    {
        var profiles = _read();
        return profiles.FirstOrDefault(p => p.IsPrimaryGpu)
               ?? profiles.FirstOrDefault()
               ?? throw new InvalidOperationException("The host reports no graphics card.");
    });

    public Task<bool> GetDlssSupportAsync(IGpuProfile gpu)
    {
        ArgumentNullException.ThrowIfNull(gpu);
        return Task.FromResult(gpu is HostGpuProfile host
            ? host.IsDlssSupported
            : gpu.IsHardwareRaytracingSupported && gpu.Manufacturer.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase));
    }

    public async Task<bool> GetPrimaryGpuDlssSupportAsync()
    {
        var primary = await GetPrimaryGpuProfileAsync().ConfigureAwait(false);
        return await GetDlssSupportAsync(primary).ConfigureAwait(false);
    }
}
