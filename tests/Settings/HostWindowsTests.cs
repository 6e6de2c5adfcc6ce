/*
 * Covers host window view models. The first-steps window's texts depend on the CAD environment
 * registered through HostOverrides. Document selection must not export while a capture is running.
 * The export test opens three documents, starts live sync into a RecordingViewport, and counts the
 * contexts the viewport receives.
 */
using Autofac;
using Eltador.Cad;
using Eltador.Cad.Documents;
using Eltador.Cad.RenderingSync;
using Eltador.Host;
using Eltador.ViewModels.Renderer;
using Xunit;

namespace Eltador.ViewModels.Tests.Settings;

public class HostWindowsTests : ContainerTestBase
{
    [Fact]
    public void TheFirstStepsWindowCanBeSwitchedOffForGood()
    {
        // The host is overridden before anything is resolved, so the view model sees this CAD
        // environment.
        HostOverrides = b => b.Register(_ => new CadEnvironment(HostCad.Revit)).As<ICadEnvironment>().SingleInstance();
        var viewModel = Resolve<FirstStepsViewModel>();
        var projectSettings = (HostProjectSettings)Resolve<IProjectSettings>();

        // Setting the flag turns the project setting off and writes the settings file to FilePath.
        viewModel.DoNotShowAgain = true;

        Assert.False(projectSettings.ShowFirstStepsWindow);
        Assert.True(File.Exists(projectSettings.FilePath));
        Assert.Contains(Resolve<IVersionReader>().ReadTechnicalVersion(), viewModel.WelcomeMessage);
        Assert.False(string.IsNullOrEmpty(viewModel.AddToWorkspaceTitle));
    }

    [Fact]
    public void TheFirstStepsWindowHasNoTextsForAnUnknownHost()
    {
        HostOverrides = b => b.Register(_ => new CadEnvironment(HostCad.AutoCAD)).As<ICadEnvironment>().SingleInstance();

        // GetBaseException unwraps any exception the container puts around the one thrown by the
        // view model's construction.
        var exception = Record.Exception(() => Resolve<FirstStepsViewModel>());

        Assert.IsType<NotImplementedException>(exception?.GetBaseException());
    }

    [Fact]
    public async Task ExportsOnlyTheLastChosenDocumentOnceCaptureIsAvailable()
    {
        var documents = Resolve<CadDocuments>();
        var a = await documents.OpenAsync(Path.Combine(RootFolder, "a.cad"));
        var b = await documents.OpenAsync(Path.Combine(RootFolder, "b.cad"));
        var c = await documents.OpenAsync(Path.Combine(RootFolder, "c.cad"));
        var viewport = new RecordingViewport();
        await Resolve<CadRenderingSync>().ExportAndStartLiveSyncAsync(viewport);
        var captureState = (HostApiCaptureState)Resolve<IApiCaptureState>();
        var viewModel = Resolve<DocumentSelectViewModel>();
        viewModel.ReloadDocuments();
        Assert.Subset(viewModel.Documents.ToHashSet(), new HashSet<ICadDocument> { a, b, c });
        Assert.Same(documents.ActiveDocument, viewModel.ActiveDocument);
        // Exports made when live sync starts are counted first, so only exports caused by the
        // selections below are checked.
        var exportsBefore = viewport.Contexts.Count;

        // While a screenshot capture runs, the selections of b and c are held back. Once capture
        // ends, only the last one, c, is exported.
        captureState.State = CaptureStates.CaptureScreenshot;
        viewModel.SelectDocument(b);
        viewModel.SelectDocument(c);
        captureState.State = CaptureStates.NotCapturing;

        Assert.Equal([c], viewport.Contexts.Skip(exportsBefore).Select(x => x.Document));
    }
}
