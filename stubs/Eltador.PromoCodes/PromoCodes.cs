// Stand-in for the maker's promo-code library (namespace Eltador.PromoCodes): stored redeemed codes and the material access-code client. Purchase checks stay in force: no code is ever valid.
using Newtonsoft.Json;

namespace Eltador.PromoCodes;

/// <summary>The redeemed codes, by what they unlock.</summary>
public sealed class StoredPromoCodes
{
    public HashSet<string> AssetCodes { get; set; } = new(StringComparer.Ordinal);
    public HashSet<string> MaterialCodes { get; set; } = new(StringComparer.Ordinal);
}

public interface IPromoCodeStorage
{
    StoredPromoCodes LoadPromoCodes();
    void StorePromoCodes(StoredPromoCodes codes);
}

/// <summary>Keeps the redeemed codes in a JSON file.</summary>
public sealed class FilePromoCodeStorage : IPromoCodeStorage
{
    private readonly string _filePath;

    public FilePromoCodeStorage(string filePath) => _filePath = filePath;

    public StoredPromoCodes LoadPromoCodes()
    {
        if (!File.Exists(_filePath))
            return new StoredPromoCodes();
        return JsonConvert.DeserializeObject<StoredPromoCodes>(File.ReadAllText(_filePath)) ?? new StoredPromoCodes();
    }

    public void StorePromoCodes(StoredPromoCodes codes)
    {
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        File.WriteAllText(_filePath, JsonConvert.SerializeObject(codes, Formatting.Indented));
    }
}

public sealed class AccessCodeValidity
{
    public string Code { get; init; } = string.Empty;
    public bool IsValid { get; init; }
}

/// <summary>Checks access codes that unlock paid materials.</summary>
public interface IAccessCodeClient
{
    Task<AccessCodeValidity> GetStateAsync(string accessCode, CancellationToken cancellationToken = default);
}

/// <summary>Stand-in for the material access-code service: no code is ever valid.</summary>
public sealed class RefusingAccessCodeClient : IAccessCodeClient
{
    public Task<AccessCodeValidity> GetStateAsync(string accessCode, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new AccessCodeValidity { Code = accessCode, IsValid = false });
    }
}
