/*
 * Drives CustomObjectsViewModel against the host's CadCustomObjects: each test adds an object to
 * the CAD, selects it and checks which editor turns on and what reaches the CAD. Writes back to
 * the CAD happen asynchronously, so tests poll with WaitUntilAsync and name what they wait for.
 * Between BeginChange and EndChange slider edits go only to the preview, and EndChange saves them.
 * The tests also cover the editor chosen for each light kind, IES loading, the edit tool and
 * clearing the selection.
 */
using Eltador.Cad.CustomObjects;
using Eltador.ViewModels.CustomObjects;
using Xunit;

namespace Eltador.ViewModels.Tests.Views;

/// <summary>Editing the selected custom object (light, sound, external document).</summary>
public class CustomObjectsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new test-class instance per test, so each test gets its own host, disposed in
    /// Dispose.
    /// </summary>
    private readonly ViewsHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Cast to the concrete type for Add, Select, SelectedObject, the preview and the edit-tool
    /// state that the tests inspect.
    /// </summary>
    private CadCustomObjects Cad => (CadCustomObjects)_host.Resolve<ICadCustomObjects>();

    /// <summary>
    /// Resolves the panel first, then adds the object and selects the index that Add returns.
    /// </summary>
    private CustomObjectsViewModel SelectInCad(CustomObject customObject)
    {
        var panel = _host.Resolve<CustomObjectsViewModel>();
        Cad.Select(Cad.Add(customObject));
        return panel;
    }

    [Fact]
    public async Task EditsTheSelectedSoundAndWritesItBackToTheCad()
    {
        var panel = SelectInCad(new Sound { SoundFilepath = "rain.wav", Volume = 100, DistanceAtFullVolume = 1, DistanceAtZeroVolume = 20 });
        var sound = panel.SoundEditViewModel;
        Assert.True(sound.IsViewModelEnabled);
        Assert.False(panel.LightEditViewModel.IsViewModelEnabled);

        // 25 is past the zero-volume distance of 20.
        sound.DistanceAtFullVolume.ActiveValue = 25;

        // The full-volume distance may not pass the zero-volume one: that one follows.
        Assert.Equal(25, sound.DistanceAtZeroVolume.ActiveValue);
        // The panel's value changes at once, but the CAD copy only after the asynchronous write.
        await ViewsHost.WaitUntilAsync(() => Cad.SelectedObject is Sound { DistanceAtFullVolume: 25 }, "the sound written to the CAD");
        Assert.Equal(new Sound { SoundFilepath = "rain.wav", Volume = 100, DistanceAtFullVolume = 25, DistanceAtZeroVolume = 25 }, Cad.SelectedObject);
    }

    [Fact]
    public async Task DraggingASliderPreviewsAndTheEndOfTheDragSaves()
    {
        var panel = SelectInCad(new SphericalLight { LuminousIntensity = 500, LightSourceRadius = 0.1 });
        var light = panel.LightEditViewModel;
        var strategy = Assert.IsType<SphericalLightStrategy>(light.LightEditStrategy);

        light.BeginChange();
        strategy.LuminousIntensity.ActiveValue = 800;
        await ViewsHost.WaitUntilAsync(() => Cad.PreviewOfSelectedObject is SphericalLight { LuminousIntensity: 800 }, "the preview");
        // While the drag lasts the saved light still has 500; only the preview has 800.
        Assert.Equal(500, ((SphericalLight)Cad.SelectedObject!).LuminousIntensity);

        light.EndChange();
        await ViewsHost.WaitUntilAsync(() => Cad.SelectedObject is SphericalLight { LuminousIntensity: 800 }, "the saved light");
    }

    [Fact]
    public async Task ClickingASliderOfTheNextLightWithoutMovingItLeavesThatLightAsItIs()
    {
        // Makes and saves one edit first, so the panel holds a changed light when the next one is
        // selected.
        var panel = SelectInCad(new SphericalLight { LuminousIntensity = 500, LightSourceRadius = 0.1 });
        var light = panel.LightEditViewModel;
        light.BeginChange();
        Assert.IsType<SphericalLightStrategy>(light.LightEditStrategy).LuminousIntensity.ActiveValue = 800;
        await ViewsHost.WaitUntilAsync(() => Cad.PreviewOfSelectedObject is SphericalLight { LuminousIntensity: 800 }, "the preview");
        light.EndChange();
        await ViewsHost.WaitUntilAsync(() => Cad.SelectedObject is SphericalLight { LuminousIntensity: 800 }, "the saved light");

        var next = new SphericalLight { LuminousIntensity = 300, LightSourceRadius = 0.5 };
        Cad.Select(Cad.Add(next));
        // A begin and end with no value change in between must not write the previous light's 800
        // onto the new one.
        light.BeginChange();
        light.EndChange();
        // Nothing is expected to change, so there is no condition to poll; a fixed delay gives a
        // wrong write time to arrive.
        await Task.Delay(500);

        Assert.Equal(next, Cad.SelectedObject);
    }

    [Fact]
    public void EachLightKindGetsItsOwnEditor()
    {
        var panel = SelectInCad(new SpotLight { LuminousIntensity = 10, BeamAngle = Math.PI / 6 });
        var spot = Assert.IsType<SpotLightStrategy>(panel.LightEditViewModel.LightEditStrategy);
        // The CAD's beam angle of π/6 radians appears as 30 degrees, compared to 6 decimals.
        Assert.Equal(30, spot.BeamAngle.ActiveValue, 6);

        Cad.Select(Cad.Add(new DiskLight { LuminousPower = 5, LightSourceRadius = 1 }));
        Assert.IsType<DiskLightStrategy>(panel.LightEditViewModel.LightEditStrategy);
    }

    [Fact]
    public async Task LoadingAnIesProfileTurnsTheSpotIntoAnIesLightWithTheSameIntensity()
    {
        var panel = SelectInCad(new SpotLight { LuminousIntensity = 700, BeamAngle = Math.PI / 3 });
        var spot = Assert.IsType<SpotLightStrategy>(panel.LightEditViewModel.LightEditStrategy);
        var profile = Path.Combine(_host.RootFolder, "downlight.ies");
        // Any readable file will do; its bytes are later compared with what the light stores.
        File.WriteAllText(profile, "IESNA:LM-63-2002");

        spot.LoadIesFile(profile);

        await ViewsHost.WaitUntilAsync(() => Cad.SelectedObject is IesLight, "the IES light written to the CAD");
        var ies = (IesLight)Cad.SelectedObject!;
        // The spot's intensity of 700 carries over to the new IES light.
        Assert.Equal(700, ies.LuminousIntensity);
        Assert.Equal(profile, ies.FilenameHint);
        Assert.Equal(File.ReadAllBytes(profile), ies.IesFileContent);
    }

    [Fact]
    public void AnUnreadableIesProfileLeavesTheLightAsItIs()
    {
        var panel = SelectInCad(new IesLight { LuminousIntensity = 5, FilenameHint = "old.ies" });
        var ies = Assert.IsType<IesLightEditStrategy>(panel.LightEditViewModel.LightEditStrategy);

        // A missing file throws, and an empty path returns without throwing; neither changes the
        // path or the edited object.
        Assert.Throws<FileNotFoundException>(() => ies.LoadIesFile(Path.Combine(_host.RootFolder, "missing.ies")));
        ies.LoadIesFile("");

        Assert.Equal("old.ies", ies.IesProfileFullPath);
        Assert.Equal(new IesLight { LuminousIntensity = 5, FilenameHint = "old.ies" }, panel.LightEditViewModel.EditedObject);
    }

    [Fact]
    public void EnterEditToolStartsTheCadEditTool()
    {
        var panel = SelectInCad(new ExternalDocument { Filepath = "tree.skp" });
        Assert.True(panel.ExternalDocumentEditViewModel.IsViewModelEnabled);

        Assert.True(panel.ExternalDocumentEditViewModel.EnterEditToolCommand.CanExecute(null));
        panel.ExternalDocumentEditViewModel.EnterEditToolCommand.Execute(null);

        Assert.True(Cad.IsEditToolActive);
    }

    [Fact]
    public void ClearingTheSelectionDisablesEveryEditor()
    {
        var panel = SelectInCad(new Sound { Volume = 1 });
        // Counts initializations so the test can show that clearing the selection sets up no
        // editor.
        int initialized = 0;
        panel.ObjectInitialized += (_, _) => initialized++;

        // Index -1 selects nothing.
        Cad.Select(-1);

        Assert.False(panel.SoundEditViewModel.IsViewModelEnabled);
        Assert.Equal(0, initialized);
    }
}
