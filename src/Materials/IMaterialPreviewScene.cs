using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Eltador.EltadorSettings;
using Eltador.SceneModel;
using SkiaSharp;

namespace Eltador.ViewModels.Materials;

/// <summary>
/// Renders material previews at RenderSize with the given renderer settings.
/// </summary>
public interface IMaterialPreviewScene
{
    GlmSharp.ivec2 RenderSize { get; set; }
    IReadOnlyCollection<IRendererSetting> Settings { get; set; }


    /// <summary>
    /// Generates the material preview in two stages: First render with low samples and as soon as that's complete, start rendering
    /// in high quality. This method must be called multiple times, because each call switches to the next higher quality.
    /// </summary>
    Task<SKBitmap> GenerateMaterialPreviewAsync(Material material, CancellationToken cancellationToken = default);
}
