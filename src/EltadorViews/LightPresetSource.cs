/*
 * Serializable reference to a light preset by Id and Name. It is registered under TypeName
 * "LightPreset" and version 1.
 */
using System;
using Eltador.EltadorSettings;

namespace Eltador.ViewModels.EltadorViews;

[Serializable]
public class LightPresetSource : IVersionableData
{
    public Guid Id { get; set; }
    public string? Name { get; set; }

    public string TypeName => "LightPreset";
    public int Version => 1;

    public static LightPresetSource? FromReference(LightPresetReference metadata)
    {
        // A null reference gives null; otherwise the Id and Name are copied.
        return metadata == null ? null : new LightPresetSource { Id = metadata.Id, Name = metadata.Name };
    }
}
