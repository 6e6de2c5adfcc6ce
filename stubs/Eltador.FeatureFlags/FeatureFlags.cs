// Replacement for the maker's library Eltador.FeatureFlags: named feature switches, kept in memory and set by the host.
using System.Collections.Concurrent;
using System.ComponentModel;

namespace Eltador.FeatureFlags;

public interface IFeature : INotifyPropertyChanged
{
    string Name { get; }
    bool IsEnabled { get; }
}

public interface IFeatureFlagProvider
{
    /// <summary>The feature of that name; a feature that was never set is disabled.</summary>
    IFeature GetFeature(string name);

    void SetEnabled(string name, bool isEnabled);
}

public sealed class Feature : IFeature
{
    private bool _isEnabled;

    public Feature(string name, bool isEnabled = false)
    {
        Name = name;
        _isEnabled = isEnabled;
    }

    public string Name { get; }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (_isEnabled == value) return;
            _isEnabled = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public override string ToString() => $"{Name}={(IsEnabled ? "on" : "off")}";
}

public sealed class FeatureFlagProvider : IFeatureFlagProvider
{
    private readonly ConcurrentDictionary<string, Feature> _features = new(StringComparer.OrdinalIgnoreCase);

    public FeatureFlagProvider()
    {
    }

    /// <param name="enabledFeatures">Names of the features that start enabled.</param>
    public FeatureFlagProvider(IEnumerable<string> enabledFeatures)
    {
        foreach (var name in enabledFeatures)
        {
            SetEnabled(name, true);
        }
    }

    public IFeature GetFeature(string name) => _features.GetOrAdd(name, n => new Feature(n));

    public void SetEnabled(string name, bool isEnabled) => _features.GetOrAdd(name, n => new Feature(n)).IsEnabled = isEnabled;
}
