using System.Collections.Generic;

namespace Eltador.EltadorSettings;

/// <summary>
/// The settings as they apply: an entry for every setting type (the default where no layer sets
/// it) and the set of types whose value was set explicitly (owned).
/// </summary>
public class SettingsProjection
{
    public SettingsData SettingsData { get; set; } = new SettingsData();

    public ISet<Type> OwnedValues { get; set; } = new HashSet<Type>();
}
