// Replacement for the maker's library Eltador.Localization: a ResourceManager that answers from the English string properties of a resource class.
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace Eltador.Localization;

public sealed class StringResourceManager : ResourceManager
{
    private readonly Type _resourceClass;

    public StringResourceManager(Type resourceClass)
    {
        _resourceClass = resourceClass;
    }

    public override string BaseName => _resourceClass.FullName ?? _resourceClass.Name;

    /// <summary>Returns the text of the resource property named <paramref name="name"/> ('.' in the name read as '_'); null if there is none.</summary>
    public override string? GetString(string name) => GetString(name, null);

    public override string? GetString(string name, CultureInfo? culture)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        var property = _resourceClass.GetProperty(name, BindingFlags.Public | BindingFlags.Static)
                       ?? _resourceClass.GetProperty(name.Replace('.', '_'), BindingFlags.Public | BindingFlags.Static);
        return property?.PropertyType == typeof(string) ? (string?)property.GetValue(null) : null;
    }

    public override object? GetObject(string name) => GetString(name);

    public override object? GetObject(string name, CultureInfo? culture) => GetString(name, culture);
}
