// The start: does the host program's part. It builds the library's container (ExampleHost), opens the stand-in CAD
// program's document, starts the stand-in renderer and a rendering session, loads the settings, opens the main panels
// and saves the settings, printing what it did. A second run with the same root folder finds what the first one saved.
using Autofac;
using Eltador.Cad.Documents;
using Eltador.EltadorSettings;
using Eltador.Host;
using Eltador.RendererApi;
using Eltador.ViewModels.Presets;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.RendererAssetLibrary;
using Eltador.ViewModels.SiteContext;
using Eltador.ViewModels.ViewManagement;

string root = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("ELTADOR_EXAMPLE_ROOT") ?? Path.Combine(Path.GetTempPath(), "eltador-example");
try
{
    Console.WriteLine($"Root folder of the stand-ins: {root}");
    using IContainer container = ExampleHost.CreateContainer(root);
    var dispatcher = container.Resolve<HostDispatcher>();

    ICadDocument document = container.Resolve<ICadDocuments>().ActiveDocument ?? throw new InvalidOperationException("The stand-in CAD program opened no document.");
    Console.WriteLine($"Opened the CAD document '{document.Name}'.");

    var settings = container.Resolve<SettingsDataProvider>();
    int saved = settings.RetrieveUserProfileSettings().AllData.Count;
    Console.WriteLine(saved > 0 ? $"Loaded the {saved} general settings saved by an earlier run." : "No saved settings yet: the defaults are in use.");

    container.Resolve<EltadorInstance>().Start();
    var window = container.Resolve<RendererWindowViewModel>();
    await dispatcher.RunAsync(() => window.StartCadRenderingSessionAsync(Task.CompletedTask));
    Console.WriteLine("Started the renderer and a rendering session on the document.");

    dispatcher.Invoke(() =>
    {
        using ILifetimeScope scope = container.BeginLifetimeScope();
        foreach (Type panel in new[] { typeof(ViewManagementPanelViewModel), typeof(PresetsPanelViewModel), typeof(AssetLibraryPanelViewModel), typeof(SiteContextPanelViewModel) })
        {
            scope.Resolve(panel);
            Console.WriteLine($"Opened the panel {panel.Name}.");
        }
    });

    settings.SaveGeneralSettings();
    Console.WriteLine("Saved the general settings.");
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine($"The example failed: {e}");
    return 1;
}
