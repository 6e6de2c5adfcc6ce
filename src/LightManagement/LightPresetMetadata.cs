using System;

namespace Eltador.ViewModels.LightManagement;

/// <summary>
/// Context for a light preset. There can be a record of this class for each light preset
/// including for temporary objects, meaning they are not actually visible for the user.
/// This is currently only required for local state light presets.
/// </summary>
public sealed record LightPresetMetadata(Guid Id, string Name, bool IsTemporary = false);
