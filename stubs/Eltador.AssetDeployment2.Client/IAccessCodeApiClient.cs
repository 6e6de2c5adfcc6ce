// Replacement for the maker's library Eltador.AssetDeployment2 (client of the asset access-code service, not served): access codes that unlock paid assets.
using System.Threading;
using System.Threading.Tasks;

namespace Eltador.AssetDeployment2.Client;

public sealed class AccessCodeState
{
    public string Code { get; init; } = string.Empty;
    public bool IsValid { get; init; }
}

public interface IAccessCodeApiClient
{
    Task<AccessCodeState> GetStateAsync(string accessCode, CancellationToken cancellationToken = default);
}

/// <summary>Stand-in for the access-code service: purchase checks stay in force, so no code is ever valid.</summary>
public sealed class RefusingAccessCodeApiClient : IAccessCodeApiClient
{
    public Task<AccessCodeState> GetStateAsync(string accessCode, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new AccessCodeState { Code = accessCode, IsValid = false });
    }
}
