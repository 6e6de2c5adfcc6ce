// Stand-in for the maker's licence service (namespace Eltador.License). THE LICENCE ALWAYS REFUSES: no licence, no keys, no feature is available, nothing passes it.
using System.ComponentModel;
using Eltador.License.Dto;

namespace Eltador.License;

public enum LicenseKeyStorageLocation
{
    LocalUser,
    LocalMachine,
    Server,
}

/// <summary>A licence key with the data the licence service reports for it.</summary>
public sealed class LicenseInfo
{
    public string LicenseKey { get; init; } = string.Empty;
    public string? LicenseId { get; init; }
    public LicenseData LicenseData { get; init; } = new();
    public LicenseStatus LicenseStatus { get; init; } = new();
    public LicenseKeyStorageLocation LicenseKeyStorageLocation { get; init; }
}

/// <summary>Two values handed back together.</summary>
public sealed record Pair<TFirst, TSecond>(TFirst FirstValue, TSecond SecondValue);

public interface IEltadorLicense
{
    event EventHandler<EventArgs>? SelectedLicenseChanged;
    LicenseInfo SelectedLicense { get; }
    IReadOnlyList<string> AllLicenses { get; }
    Task EnsureInitializedAsync();
    Task UpdateAsync();
    Task<LicenseError> ActivateAsync(LicenseInfo license);
    Task DeactivateAsync(LicenseInfo license);
    Task RemoveAsync(LicenseInfo license);
}

public interface ILicenseKeyStorageWrapper
{
    Task<IReadOnlyList<Pair<string, LicenseKeyStorageLocation>>> GetExtendedLicenseListAsync(IEnumerable<string> licenseKeys);
}

public interface ILicenseInformationProvider
{
    Task<LicenseInfo> GetLicenseAsync(string licenseKey);
}

public interface IFingerprintProvider
{
    byte[] GetFingerprint();
}

public interface ILicenseLogic : INotifyPropertyChanged
{
    bool IsFeatureExeExportAvailable { get; }
}

public enum ConnectionTestState
{
    Success,
    Error,
}

public sealed class ConnectionTestResult
{
    public ConnectionTestState ConnectionTestState { get; init; }
    public string? Message { get; init; }
}

public interface ILicenseServerConnectionTester
{
    Task<ConnectionTestResult> PingWithProxyAsync(WebProxySettings proxySettings, CancellationToken cancellationToken = default);
}

/// <summary>No licence is selected and no key is stored; activation always fails.</summary>
public sealed class RefusingEltadorLicense : IEltadorLicense
{
    public event EventHandler<EventArgs>? SelectedLicenseChanged;

    public LicenseInfo SelectedLicense { get; } = new() { LicenseData = new LicenseData { Type = LicenseType.Unknown } };

    public IReadOnlyList<string> AllLicenses { get; } = Array.Empty<string>();

    public Task EnsureInitializedAsync() => Task.CompletedTask;

    public Task UpdateAsync() => Task.CompletedTask;

    public Task<LicenseError> ActivateAsync(LicenseInfo license) => Task.FromResult(LicenseError.NoLicense);

    public Task DeactivateAsync(LicenseInfo license) => Task.FromException(new InvalidOperationException("No licence is available."));

    public Task RemoveAsync(LicenseInfo license) => Task.FromException(new InvalidOperationException("No licence is available."));
}

/// <summary>No keys are stored.</summary>
public sealed class EmptyLicenseKeyStorageWrapper : ILicenseKeyStorageWrapper
{
    public Task<IReadOnlyList<Pair<string, LicenseKeyStorageLocation>>> GetExtendedLicenseListAsync(IEnumerable<string> licenseKeys)
        => Task.FromResult<IReadOnlyList<Pair<string, LicenseKeyStorageLocation>>>(Array.Empty<Pair<string, LicenseKeyStorageLocation>>());
}

/// <summary>Knows no licence key.</summary>
public sealed class RefusingLicenseInformationProvider : ILicenseInformationProvider
{
    public Task<LicenseInfo> GetLicenseAsync(string licenseKey)
        => Task.FromException<LicenseInfo>(new KeyNotFoundException($"Unknown licence key '{licenseKey}'."));
}

/// <summary>A fingerprint of this machine, derived from its name and user.</summary>
public sealed class MachineFingerprintProvider : IFingerprintProvider
{
    public byte[] GetFingerprint()
        => System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName));
}

/// <summary>No licensed feature is available.</summary>
public sealed class RefusingLicenseLogic : ILicenseLogic
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsFeatureExeExportAvailable => false;
}

/// <summary>There is no licence server: every test fails.</summary>
public sealed class RefusingLicenseServerConnectionTester : ILicenseServerConnectionTester
{
    public Task<ConnectionTestResult> PingWithProxyAsync(WebProxySettings proxySettings, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new ConnectionTestResult { ConnectionTestState = ConnectionTestState.Error, Message = "No licence server is available." });
    }
}
