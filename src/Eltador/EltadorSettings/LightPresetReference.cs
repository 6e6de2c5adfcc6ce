using System;

namespace Eltador.EltadorSettings;

/// <summary>
/// References a saved Eltador preset.
/// </summary>
/// <remarks>
/// This is a class with value-level equality.
/// </remarks>
/// <param name="Id">Preset id.</param>
/// <param name="Name">Preset name.</param>
public record LightPresetReference(
  Guid Id,
  string Name);
