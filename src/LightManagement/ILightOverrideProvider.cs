using System.Collections.Generic;

namespace Eltador.ViewModels.LightManagement;

/// <summary>
/// Provider for light overrides which can be applied and previewed.
/// </summary>
public interface ILightOverrideProvider
{
    /// <summary>
    /// Lights for which this provider holds an override.
    /// </summary>
    IEnumerable<CadPersistentId> LightIds { get; }

    bool TryGetOverride(CadPersistentId lightId, out LightConfig config);
}
