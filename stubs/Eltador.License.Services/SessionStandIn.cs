// Stand-in for the maker's licence session service (namespace Eltador.License.Services). THE LICENCE ALWAYS REFUSES: no product has a licence session, VerifyLicense throws, a product session ends in a licence error.
namespace Eltador.License.Services;

public enum ProductId
{
    Eltador,
    Impact,
}

public enum LicenseGroup
{
    Unknown,
    Commercial,
    Trial,
    Educational,
}

public enum ChaosLicenseError
{
    NoLicense,
    LicenseExpired,
    ServerUnreachable,
    NoFreeSeats,
}

public enum LicenseSessionState
{
    Unauthorized,
    Authorizing,
    Authorized,
}

public enum ProductSessionState
{
    Pending,
    Active,
    Failed,
    Closed,
}

/// <summary>The licence a session holds.</summary>
public sealed class SessionLicense
{
    public DateTime? ExpirationDate { get; init; }
    public LicenseGroup Group { get; init; }
    public string? LicenseServerUrl { get; init; }
}

public interface ILicenseSession
{
    ProductId ProductId { get; }
    LicenseSessionState State { get; }
    SessionLicense? License { get; }
}

public interface IProductSession : IDisposable
{
    ProductId ProductId { get; }
    ProductSessionState State { get; }
    ChaosLicenseError? Error { get; }
}

public sealed class LicenseSessionChangedEventArgs : EventArgs
{
    public LicenseSessionChangedEventArgs(ILicenseSession session) => Session = session;
    public ILicenseSession Session { get; }
}

public sealed class ProductSessionChangedEventArgs : EventArgs
{
    public ProductSessionChangedEventArgs(IProductSession session) => Session = session;
    public IProductSession Session { get; }
}

/// <summary>Thrown when a product has no valid licence.</summary>
public class ChaosLicenseException : Exception
{
    public ChaosLicenseException(ProductId productId, ChaosLicenseError error)
        : base($"No valid licence for {productId}: {error}.")
    {
        ProductId = productId;
        Error = error;
    }

    public ProductId ProductId { get; }
    public ChaosLicenseError Error { get; }
}

public interface IChaosSessionManager
{
    event EventHandler<LicenseSessionChangedEventArgs>? LicenseSessionChanged;
    event EventHandler<ProductSessionChangedEventArgs>? ProductSessionChanged;
    bool TryGetLicenseSession(ProductId productId, out ILicenseSession? session);
    bool HasLicense(ProductId productId);
    /// <summary>Throws <see cref="ChaosLicenseException"/> when the product is not licensed.</summary>
    void VerifyLicense(ProductId productId);
    Task<IProductSession> BeginSessionAsync(ProductId productId, CancellationToken cancellationToken = default);
}

public interface IProductVersionReader
{
    Version ProductVersion { get; }
}

/// <summary>
/// The session manager stand-in: there is no licence for any product. A product session that is
/// begun ends at once in <see cref="ChaosLicenseError.NoLicense"/> and raises ProductSessionChanged.
/// </summary>
public sealed class RefusingChaosSessionManager : IChaosSessionManager
{
    public event EventHandler<LicenseSessionChangedEventArgs>? LicenseSessionChanged;
    public event EventHandler<ProductSessionChangedEventArgs>? ProductSessionChanged;

    public bool TryGetLicenseSession(ProductId productId, out ILicenseSession? session)
    {
        session = null;
        return false;
    }

    public bool HasLicense(ProductId productId) => false;

    public void VerifyLicense(ProductId productId) => throw new ChaosLicenseException(productId, ChaosLicenseError.NoLicense);

    public Task<IProductSession> BeginSessionAsync(ProductId productId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var session = new RefusedProductSession(productId);
        ProductSessionChanged?.Invoke(this, new ProductSessionChangedEventArgs(session));
        return Task.FromResult<IProductSession>(session);
    }

    private sealed class RefusedProductSession : IProductSession
    {
        public RefusedProductSession(ProductId productId) => ProductId = productId;
        public ProductId ProductId { get; }
        public ProductSessionState State { get; private set; } = ProductSessionState.Failed;
        public ChaosLicenseError? Error { get; } = ChaosLicenseError.NoLicense;
        public void Dispose() => State = ProductSessionState.Closed;
    }
}

/// <summary>Reads the product version from the version of the library's entry assembly.</summary>
public sealed class AssemblyProductVersionReader : IProductVersionReader
{
    public Version ProductVersion { get; } =
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version is { } v ? new Version(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0)) : new Version(1, 0, 0);
}
