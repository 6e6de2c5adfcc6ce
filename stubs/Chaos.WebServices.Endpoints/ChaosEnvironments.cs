// Replacement for the maker's web-services library Chaos.WebServices.Endpoints: which Chaos web-service environment (production or staging) is in use, and values that depend on it.
namespace Chaos.WebServices.Endpoints;

public enum ChaosEnvironment
{
    Production,
    Staging,
}

/// <summary>A value with one setting per environment.</summary>
public sealed class ChaosEnvironmentDependant<T>
{
    public T Production { get; init; } = default!;
    public T Staging { get; init; } = default!;

    public T Get(ChaosEnvironment environment) => environment switch
    {
        ChaosEnvironment.Production => Production,
        ChaosEnvironment.Staging => Staging,
        _ => throw new ArgumentOutOfRangeException(nameof(environment), environment, null),
    };
}

public interface IChaosEnvironments
{
    ChaosEnvironment Current { get; }
}

/// <summary>The environment named by a setting; production unless the setting says otherwise.</summary>
public sealed class ChaosEnvironments : IChaosEnvironments
{
    public ChaosEnvironments(ChaosEnvironment current = ChaosEnvironment.Production) => Current = current;

    public ChaosEnvironment Current { get; }
}
