// Stand-in for the renderer's host program: the viewport screenshot it takes for thumbnails (IThumbnailCreator), captured through the renderer's headless capture API and encoded as PNG.
using Eltador.Integration;
using Eltador.RendererApi;
using Eltador.ViewModels.Renderer;
using GlmSharp;
using SkiaSharp;

namespace Eltador.Host;

/// <summary>
/// Captures the renderer's current picture at <see cref="PixelHeight"/> pixels high and the viewport's
/// aspect ratio, and returns it as PNG bytes.
/// </summary>
public sealed class HostThumbnailCreator : IThumbnailCreator
{
    private readonly IEltadorInstance _eltador;
    private readonly IViewportContextProvider _viewportContextProvider;

    public HostThumbnailCreator(IEltadorInstance eltador, IViewportContextProvider viewportContextProvider, int pixelHeight = 360)
    {
        _eltador = eltador;
        _viewportContextProvider = viewportContextProvider;
        PixelHeight = pixelHeight > 0 ? pixelHeight : throw new ArgumentOutOfRangeException(nameof(pixelHeight));
    }

    public int PixelHeight { get; }

    public async Task<byte[]> CreateViewportScreenshotAsync()
    {
        double aspect = _viewportContextProvider.AspectRatio is { } a && a > 0 ? a : 16.0 / 9.0;
        var size = new ivec2(Math.Max(1, (int)Math.Round(PixelHeight * aspect)), PixelHeight);
        using var memory = new LayeredHostMemory(size.x, size.y, withDepth: false);
        var finished = new TaskCompletionSource<EltadorResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (var scope = _eltador.BeginApiScope())
        {
            if (!scope.TryGetHeadlessApi(out var headless))
            {
                throw new InvalidOperationException("The renderer offers no capture (is it running?).");
            }

            var started = headless.StartHostMemoryScreenshotCapturing(memory, r => finished.TrySetResult(r));
            if (started != EltadorResult.OK)
            {
                throw new InvalidOperationException($"The renderer did not start the capture: {started}.");
            }
        }

        var result = await finished.Task.ConfigureAwait(false);
        if (result != EltadorResult.OK)
        {
            throw new InvalidOperationException($"The renderer's capture failed: {result}.");
        }

        var info = new SKImageInfo(size.x, size.y, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var bitmap = new SKBitmap(info);
        var pixels = memory.sceneRGBA.Span;
        pixels.CopyTo(bitmap.GetPixelSpan());
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
