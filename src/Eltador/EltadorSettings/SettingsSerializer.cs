using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Eltador.EltadorSettings;

/// <summary>
/// Reads and writes settings as JSON: <c>{"Settings":{"FieldOfView":75.0,"HorizonSource":"[Clear]",...}}</c>.
/// Each key is the name of a setting type, each value the setting's value (enums by name).
/// The types of the settings catalogue (namespace Eltador.EltadorSettings.Setting) are known;
/// other setting types are added with <see cref="RegisterSettingType"/>. Unknown keys are skipped.
/// </summary>
public class SettingsSerializer
{
    public const string SettingsPropertyName = "Settings";

    private const string CatalogueNamespace = "Eltador.EltadorSettings.Setting";

    private static readonly ConcurrentDictionary<string, Type> _settingTypesByName = new();

    private static readonly JsonSerializer _valueSerializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        Converters = { new StringEnumConverter() },
        Culture = System.Globalization.CultureInfo.InvariantCulture
    });

    static SettingsSerializer()
    {
        foreach (var type in CatalogueTypes)
        {
            _settingTypesByName[type.Name] = type;
        }
    }

    /// <summary>
    /// Every setting type of the settings catalogue.
    /// </summary>
    public static IReadOnlyList<Type> CatalogueTypes { get; } = LoadableTypes(typeof(SettingsSerializer).Assembly)
        .Where(t => t.Namespace == CatalogueNamespace && IsSettingType(t))
        .OrderBy(t => t.Name, StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// Every type the serializer can read: the catalogue plus the registered types.
    /// </summary>
    public static IEnumerable<Type> KnownSettingTypes => _settingTypesByName.Values;

    /// <summary>
    /// Makes a setting type outside the catalogue readable. It is stored under its type name.
    /// </summary>
    public static void RegisterSettingType(Type settingType)
    {
        if (!IsSettingType(settingType))
        {
            throw new ArgumentException($"Type {settingType} is not a setting type with a parameterless constructor.", nameof(settingType));
        }

        _settingTypesByName[settingType.Name] = settingType;
    }

    /// <summary>
    /// Parses settings JSON. Invalid JSON throws a <see cref="JsonReaderException"/>.
    /// </summary>
    public SettingsData Deserialize(string json)
    {
        var root = JObject.Parse(json);
        var settingsData = new SettingsData();

        if (root[SettingsPropertyName] is not JObject settings)
        {
            return settingsData;
        }

        foreach (var property in settings.Properties())
        {
            if (_settingTypesByName.TryGetValue(property.Name, out var settingType)
                && TryReadSetting(settingType, property.Value, out var setting))
            {
                settingsData.Set(settingType, setting);
            }
        }

        return settingsData;
    }

    /// <summary>
    /// Writes the given settings as a JSON object of the form <c>{"Settings":{...}}</c>.
    /// </summary>
    public JsonObject SerializeToJsonObject(IDictionary<Type, ISingleValueObject> settings)
    {
        return JsonNode.Parse(ToJObject(settings).ToString(Formatting.None))!.AsObject();
    }

    /// <summary>
    /// Writes the owned (explicitly set) values of a projection, indented. Values the projection
    /// only holds as defaults are left out; reading the file projects them again.
    /// </summary>
    public string Serialize(SettingsProjection projection)
    {
        var owned = projection.SettingsData.AllData
            .Where(kvp => projection.OwnedValues.Contains(kvp.Key))
            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

        return ToJObject(owned).ToString(Formatting.Indented);
    }

    private static JObject ToJObject(IDictionary<Type, ISingleValueObject> settings)
    {
        var jSettings = new JObject();
        foreach (var kvp in settings.OrderBy(kvp => kvp.Key.Name, StringComparer.Ordinal))
        {
            var value = kvp.Value?.Value;
            jSettings[kvp.Key.Name] = value is null ? JValue.CreateNull() : JToken.FromObject(value, _valueSerializer);
        }

        return new JObject(new JProperty(SettingsPropertyName, jSettings));
    }

    private static bool TryReadSetting(Type settingType, JToken token, out ISingleValueObject setting)
    {
        setting = null;
        var valueType = GetValueType(settingType);
        if (valueType is null)
        {
            return false;
        }

        object value;
        try
        {
            value = token.Type == JTokenType.Null ? null : token.ToObject(valueType, _valueSerializer);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or FormatException or InvalidCastException)
        {
            // A value that doesn't fit its setting is skipped, so the setting keeps its default.
            return false;
        }

        if (value is null && valueType.IsValueType && Nullable.GetUnderlyingType(valueType) is null)
        {
            return false;
        }

        setting = (ISingleValueObject)Activator.CreateInstance(settingType, nonPublic: true);
        settingType.GetProperty(nameof(ISingleValueObject<object>.Value), valueType)!.SetValue(setting, value);
        return true;
    }

    /// <summary>
    /// The T of ISingleValueObject&lt;T&gt; that the setting type implements.
    /// </summary>
    internal static Type GetValueType(Type settingType)
    {
        return settingType.GetInterfaces()
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ISingleValueObject<>))
            ?.GetGenericArguments()[0];
    }

    /// <summary>
    /// The types of the assembly that can be loaded; types whose dependencies are missing are
    /// skipped.
    /// </summary>
    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            return ex.Types.Where(t => t is not null);
        }
    }

    private static bool IsSettingType(Type type)
    {
        return type is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false }
            && typeof(ISingleValueObject).IsAssignableFrom(type)
            && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) is not null;
    }
}
