/*
 * Checks that the rendering settings view model locks or opens its options according to a stubbed
 * GPU profile, and that a connected headset locks the automatic resolution. Each test first
 * installs a single primary test GPU through HostOverrides and only then resolves services. The
 * GPU capability answers arrive asynchronously, so both tests poll with WaitUntilAsync before
 * asserting.
 */
using Autofac;
using Eltador.EltadorSettings;
using Eltador.Host;
using Eltador.Hmd;
using Eltador.RendererApi;
using Xunit;
using Setting = Eltador.EltadorSettings.Setting;
using GeneralRenderingSettingsViewModel = Eltador.ViewModels.GeneralSettings.RenderingSettingsViewModel;

namespace Eltador.ViewModels.Tests.Settings;

public class GeneralRenderingSettingsTests : ContainerTestBase
{
    /// <summary>
    /// Replaces the GPU profile source with one primary GPU whose raytracing and DLSS support the
    /// caller picks. Both tests call it before their first Resolve.
    /// </summary>
    private void UseGpu(bool hardwareRaytracing, bool dlss) =>
        HostOverrides = b => b.RegisterInstance(new HostGpuProfileProvider(new[]
        {
            new HostGpuProfile { Description = "Test GPU", IsPrimaryGpu = true, IsHardwareRaytracingSupported = hardwareRaytracing, IsDlssSupported = dlss },
        })).As<IGpuProfileProvider>();


    [Fact]
    public async Task LocksWhatTheGraphicsCardCannotDoAndReportsARestart()
    {
        // No hardware raytracing but DLSS support, so raytracing is expected to be locked off
        // while DLSS stays editable.
        UseGpu(hardwareRaytracing: false, dlss: true);
        ((EltadorInstance)Resolve<IEltadorInstance>()).StartHeadless(new StartupParameters { StartWithDlssEnabled = false });
        var rendering = Resolve<GeneralRenderingSettingsViewModel>();

        // The two GPU queries answer separately; the locks are set after each answer is stored.
        await WaitUntilAsync(() => rendering.IsDlssAvailable == true && rendering.RtxRaytracing.IsLocked && !rendering.UseDlss.IsLocked);

        Assert.True(rendering.RtxRaytracing.IsLocked);
        Assert.False(rendering.RtxRaytracing.ActiveValue);
        Assert.False(rendering.UseDlss.IsLocked);
        Assert.False(rendering.UseDlssRequiresRestart);

        // Turning DLSS on here differs from StartWithDlssEnabled = false, so the view model must
        // flag a restart and the value must still be stored in the settings data.
        rendering.UseDlss.ActiveValue = true;

        Assert.True(rendering.UseDlssRequiresRestart);
        Assert.True(Resolve<ISettingsDataProvider>().CurrentSettingsData.GetValue<Setting.UseDlss, bool>());
    }

    [Fact]
    public async Task AHeadsetLocksTheAutomaticResolution()
    {
        // The opposite profile: raytracing is supported and DLSS is not, so DLSS ends up locked.
        UseGpu(hardwareRaytracing: true, dlss: false);
        var rendering = Resolve<GeneralRenderingSettingsViewModel>();
        // Waits for the DLSS answer to settle before enabling the headset, so the lock check below
        // does not race the GPU queries.
        await WaitUntilAsync(() => rendering.IsDlssAvailable == false && rendering.UseDlss.IsLocked);

        ((HmdState)Resolve<IHmdState>()).IsEnabled = true;

        // With the headset on, the automatic resolution is both locked and switched off.
        Assert.True(rendering.AutoResolution.IsLocked);
        Assert.False(rendering.AutoResolution.ActiveValue);
    }
}
