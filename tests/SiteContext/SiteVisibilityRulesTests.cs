/*
 * Checks the rules by which SiteContextVisibilityEvaluator hides site elements, using three sample
 * elements: a building with an empty street, a building on "Main" and the default elevation entry.
 * The theory pairs each element with a visibility setting and the expected IsHidden result. The
 * fact checks that hiding everything hands back the input itself.
 */
using Eltador.SiteContext;
using Eltador.SiteContext.DataTypes;
using Eltador.ViewModels.SiteContext;
using Xunit;

namespace Eltador.ViewModels.Tests.SiteContext;

public sealed class SiteVisibilityRulesTests
{
    private static readonly SiteContextBuildingMetaData Unknown = new() { Id = 1, Street = "" };
    private static readonly SiteContextBuildingMetaData OnMain = new() { Id = 2, Street = "Main" };
    private static readonly SiteContextMetaData Ground = SiteContextElevationMetaData.Default;

    /// <summary>
    /// Each row holds the rule's name, the element, the visibility and whether the element must be
    /// hidden; the terrain rows show that only a key in HiddenElements hides the elevation entry,
    /// never the building, street or landmark flags.
    /// </summary>
    public static TheoryData<string, SiteContextMetaData, SiteContextVisibility, bool> Cases => new()
    {
        { "unknown buildings hidden", Unknown, new() { AreUnknownBuildingsHidden = true }, true },
        { "unknown flag spares a building with a street", OnMain, new() { AreUnknownBuildingsHidden = true }, false },
        { "its street group hidden", OnMain, new() { HiddenBuildingGroups = ["Main"] }, true },
        { "terrain ignores the category flags", Ground, new() { AreBuildingsHidden = true, AreStreetsHidden = true, AreLandmarksHidden = true }, false },
        { "terrain hidden by its key", Ground, new() { HiddenElements = [new SiteContextMetaDataKey(0, SiteContextMetaDataType.Elevation)] }, true },
    };

    [Theory]
    [MemberData(nameof(Cases))]
    public void DecidesWhichSiteElementsAreHidden(string rule, SiteContextMetaData element, SiteContextVisibility visibility, bool hidden)
    {
        // The rule name is the assertion message, so a failing row says which rule broke.
        Assert.True(hidden == SiteContextVisibilityEvaluator.IsHidden(element, visibility), rule);
    }

    [Fact]
    public void EverythingHiddenReturnsEveryElement()
    {
        SiteContextMetaData[] all = [Unknown, OnMain, Ground];

        // Assert.Same demands the very same array reference, not only equal contents.
        Assert.Same(all, SiteContextVisibilityEvaluator.GetHiddenItems(all, new SiteContextVisibility { IsEverythingHidden = true }));
    }
}
