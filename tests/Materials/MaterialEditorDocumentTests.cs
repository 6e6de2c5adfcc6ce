/*
 * Checks that the material editor follows the document of the current viewport and falls back to
 * the active document once that document closes. The viewport context is set by hand to the newly
 * opened document, and closing it is the only step between the last two assertions.
 */
using Eltador.Cad.RenderingSync;
using Eltador.Integration;
using Eltador.ViewModels.Materials;
using Xunit;

namespace Eltador.ViewModels.Tests.Materials;

public sealed class MaterialEditorDocumentTests : IDisposable
{
    private readonly MaterialsHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task ChoosesTheViewportsDocumentAndFallsBackToTheActiveOneWhenItCloses()
    {
        var provider = _host.Resolve<MaterialEditorDocumentProvider>();
        var active = _host.Documents.ActiveDocument;
        Assert.NotNull(active);
        Assert.Same(active, provider.Document);

        var office = await _host.Documents.OpenAsync(Path.Combine(_host.RootFolder, "Documents", "Office.rvt"));
        _host.Resolve<IViewportContextProvider>().Context = new ViewportContext(office, null);
        Assert.Same(office, provider.Document);

        await _host.Documents.CloseAsync(office);

        Assert.Same(active, provider.Document);
    }
}
