/*
 * Checks that a preview scene renders an immutable picture of the size it was started with, and
 * that ValidateRenderSize enforces the 512 to 8192 bounds. The theory rows probe both edges: 511
 * and 8193 are rejected, while 512 and 8192 are accepted.
 */
using Eltador.RendererApi;
using Eltador.ViewModels.Materials;
using GlmSharp;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Eltador.ViewModels.Tests.Materials;

public sealed class MaterialPreviewSceneTests
{
    /// <summary>
    /// Collects renderer log lines in memory; the test never reads them.
    /// </summary>
    private sealed class RendererLog : IRendererLogger
    {
        public List<string> Lines { get; } = new();
        public void Log(string message) => Lines.Add(message);
    }

    [Fact]
    public async Task RendersAMaterialPreviewOfTheRequestedSize()
    {
        // await using disposes the scene asynchronously when the test ends.
        await using var scene = MaterialPreviewScene.StartNew(new ivec2(640, 512), new RendererLog(), NullLogger.Instance);

        using var picture = await scene.GenerateMaterialPreviewAsync(new Eltador.SceneModel.Material { Name = "Brick" });

        Assert.Equal(640, picture.Width);
        Assert.Equal(512, picture.Height);
        Assert.True(picture.IsImmutable);
    }

    [Theory]
    [InlineData(511, 1024, false)]
    [InlineData(512, 8192, true)]
    [InlineData(8193, 512, false)]
    public void AcceptsRenderSizesFrom512To8192(int width, int height, bool accepted)
    {
        var size = new ivec2(width, height);
        // Record.Exception returns null when nothing is thrown, so a null error means the size was
        // accepted.
        var error = Record.Exception(() => MaterialPreviewScene.ValidateRenderSize(size));
        Assert.Equal(accepted, error is null);
        if (!accepted)
        {
            Assert.IsType<ArgumentOutOfRangeException>(error);
        }
    }
}
