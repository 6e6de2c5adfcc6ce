namespace Eltador.EltadorSettings;

/// <summary>
/// Marks a setting type that only carries stored data (for example the id of the active preset).
/// It can be serialized once registered with <see cref="SettingsSerializer.RegisterSettingType"/>,
/// but it is not part of the settings catalogue, so projections don't add a default entry for it.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class UserDataAttribute : Attribute
{
}
