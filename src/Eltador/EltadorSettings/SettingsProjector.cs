using System.Collections.Generic;
using System.Linq;

namespace Eltador.EltadorSettings;

/// <summary>
/// Builds projections from settings layers. A projection holds its own copies of the values, so
/// editing the live settings never changes the layers (for example a cached preset).
/// </summary>
public static class SettingsProjector
{
    /// <summary>
    /// Layers are applied in order, a later layer overriding an earlier one. Every setting type
    /// of the catalogue gets an entry, the default where no layer sets it. The types set by any
    /// layer are owned.
    /// </summary>
    public static SettingsProjection CreateProjectionFromLayers(IEnumerable<SettingsData> layers)
    {
        var settingsData = new SettingsData();
        var ownedValues = new HashSet<Type>();

        foreach (var type in DefaultEntryTypes())
        {
            settingsData.Set(type, CreateDefault(type));
        }

        foreach (var layer in layers)
        {
            foreach (var kvp in layer.AllData)
            {
                settingsData.Set(kvp.Key, Copy(kvp.Key, kvp.Value));
                ownedValues.Add(kvp.Key);
            }
        }

        return new SettingsProjection { SettingsData = settingsData, OwnedValues = ownedValues };
    }

    /// <summary>
    /// Projects a single layer. With a scope, only the types in the scope get an entry and can be
    /// owned.
    /// </summary>
    public static SettingsProjection CreateProjection(SettingsData settings, ISet<Type> settingsScope = null)
    {
        var projection = CreateProjectionFromLayers([settings]);
        if (settingsScope == null)
        {
            return projection;
        }

        var scopedData = new SettingsData();
        foreach (var kvp in projection.SettingsData.AllData.Where(kvp => settingsScope.Contains(kvp.Key)))
        {
            scopedData.Set(kvp.Key, kvp.Value);
        }

        foreach (var type in settingsScope.Where(t => !scopedData.AllData.ContainsKey(t)))
        {
            scopedData.Set(type, CreateDefault(type));
        }

        var ownedValues = new HashSet<Type>(projection.OwnedValues);
        ownedValues.IntersectWith(settingsScope);

        return new SettingsProjection { SettingsData = scopedData, OwnedValues = ownedValues };
    }

    private static IEnumerable<Type> DefaultEntryTypes()
    {
        return SettingsSerializer.KnownSettingTypes
            .Where(t => !Attribute.IsDefined(t, typeof(UserDataAttribute), inherit: false));
    }

    private static ISingleValueObject CreateDefault(Type type)
    {
        return (ISingleValueObject)Activator.CreateInstance(type, nonPublic: true);
    }

    private static ISingleValueObject Copy(Type type, ISingleValueObject value)
    {
        return value switch
        {
            ICloneableSingleValueObject cloneable => cloneable.Clone(),
            null => CreateDefault(type),
            _ => value
        };
    }
}
