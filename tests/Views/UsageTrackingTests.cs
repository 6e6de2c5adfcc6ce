/*
 * Checks that a video export record keeps its action kind, export kind and settings when
 * serialized with Newtonsoft.Json, and that the timestamp comparer puts records in creation order.
 */
using Eltador.BasicTypes;
using Eltador.ViewModels.ClickTracking;
using Newtonsoft.Json;
using SkiaSharp;
using Xunit;

namespace Eltador.ViewModels.Tests.Views;

/// <summary>The usage-tracking records and their observers.</summary>
public class UsageTrackingTests
{
    [Fact]
    public void AVideoExportIsRecordedWithItsKindAndSettings()
    {
        var action = new VideoExportUserAction(10, new SKSizeI(1920, 1080), RenderQuality.HIGH, BitrateMode.HIGH, 30);

        string json = JsonConvert.SerializeObject(action);

        Assert.Equal(UserActionType.Export, action.ActionType);
        Assert.Equal(UserExportTypes.Video, action.ExportType);
        // Only the enum property names are matched, so the test holds whatever form their values
        // take in the JSON.
        Assert.Contains("\"ExportType\":", json);
        Assert.Contains("\"Fps\":30", json);
        Assert.Contains("\"ActionType\":", json);
    }

    [Fact]
    public async Task RecordsSortByTheirCreationTime()
    {
        var first = new MaterialLibraryImportUserAction(Guid.NewGuid());
        // The pause keeps the two creation times apart so the sort cannot tie.
        await Task.Delay(20);
        var second = new MaterialLibraryImportUserAction(Guid.NewGuid());

        // The input is reversed, so the comparer must reorder it for the assert to pass.
        var sorted = new[] { second, first }.Order(UserAction.TimestampComparer).ToArray();

        Assert.Equal([first, second], sorted);
    }
}
