/*
 * Checks how exported CAD geometry and section settings reach the renderer. House builds an
 * instance tree in which one shared triangle definition is placed several times, which lets the
 * tests count models and instances separately. The updater sends a full model first and then diff
 * updates against it. Section planes are written as renderer settings, and native massings are
 * hidden and restored with their placement.
 */
using System.Globalization;
using Eltador.Cad.ExportedWorld;
using Eltador.RendererApi;
using Eltador.ViewModels.Renderer;
using Eltador.WorldExport;
using GlmSharp;
using Xunit;

namespace Eltador.ViewModels.Tests.Render;

public sealed class WorldTransferTests : IDisposable
{
    private readonly RenderHost _host = new();

    public WorldTransferTests() => _host.Resolve<EltadorInstance>().Start();

    public void Dispose() => _host.Dispose();

    private EltadorRendererState Renderer => _host.Resolve<EltadorInstance>().State;

    private static ExportedModelInstance House(int instances)
    {
        // The triangle definition, id 100, is shared by every sub-instance, so it should become a
        // single renderer model.
        var triangle = new ExportedModelDefinition
        {
            Id = new ExportId(100),
            Content = new ExportedGeometry
            {
                Faces = [new ExportedFace { Points = [vec3.Zero, vec3.UnitX, vec3.UnitY], TriangleIndices = [0, 1, 2] }],
            },
        };
        return new ExportedModelInstance
        {
            Id = new ExportId(1),
            Definition = new ExportedModelDefinition
            {
                Id = new ExportId(2),
                SubInstances = Enumerable.Range(0, instances).Select(i => new ExportedModelInstance
                {
                    Id = new ExportId(10 + i),
                    Definition = triangle,
                    Transformation = dmat4.Translate(i * 5, 0, 0),
                }).ToArray(),
            },
        };
    }

    [Fact]
    public void SendsOneModelPerGeometryAndOneInstancePerPlacement()
    {
        var updater = _host.Resolve<IRendererWorldUpdater>();
        var materials = new Dictionary<ExportId, WorldGraphMaterial>();

        Assert.True(updater.TrySendNewModel(House(2), materials));

        Assert.Single(Renderer.Models);
        Assert.Equal(2, Renderer.ModelInstances.Count);

        // The diff to House(1) drops instance 11 but keeps the shared model.
        Assert.True(updater.TrySendDiffUpdate(House(1), materials, false));

        Assert.Single(Renderer.Models);
        Assert.Single(Renderer.ModelInstances);
    }

    [Fact]
    public void WritesTheSectionPlaneAsAnInvariantRendererSetting()
    {
        var updater = _host.Resolve<IRendererWorldUpdater>();
        var culture = CultureInfo.CurrentCulture;
        // Under German culture the decimal separator is a comma, so this shows the value is still
        // written with a point.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            updater.ApplySectionPlane(new dvec4(1, 0, 0, -2.5));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        Assert.Equal("1 0 0 -2.5", Setting());
        Assert.Equal(new dvec4(1, 0, 0, -2.5), updater.GetAppliedSectionPlane());

        updater.ApplySectionPlane(null);
        // Clearing the plane writes all zeros rather than removing the setting.
        Assert.Equal("0 0 0 0", Setting());

        string Setting()
        {
            using var api = _host.Resolve<EltadorInstance>().BeginApiScope();
            api.TryGetSettingsApi(out var settings);
            settings.GetSettingsValue("r_sectionPlane", out var value);
            return value;
        }
    }

    [Fact]
    public void HidesAndShowsNativeMassingsWithTheirPlacement()
    {
        var massings = _host.Resolve<IRendererNativeMassingsWorldState>();
        using (var api = _host.Resolve<EltadorInstance>().BeginApiScope())
        {
            api.TryGetWorldApi(out var world);
            // The model is created and placed directly through the world API, as a native massing
            // would be, before the massing state learns of it.
            world.CreateModelFromGeometry(7, new Eltador.RendererApi.DataModel.ModelData());
        }

        var id = new Eltador.Renderer.RendererInstanceId(7, 1, SceneEntityType.ScnEntTypeModelInstance);
        var placement = ModelInstanceParams.FromMatrix(mat4.Translate(3, 0, 0));
        using (var api = _host.Resolve<EltadorInstance>().BeginApiScope())
        {
            api.TryGetWorldApi(out var world);
            world.AddModelInstance(7, 1, ref placement);
        }

        massings.AddInstance(id, placement);
        // Group index 4 is the group this test observes for massings.
        Assert.Single(Renderer.EntityGroups[4]);

        massings.AreMassingsHidden = true;
        // Hiding removes the instance from both the group and the renderer's instance list.
        Assert.Empty(Renderer.EntityGroups[4]);
        Assert.Empty(Renderer.ModelInstances);

        massings.AreMassingsHidden = false;
        Assert.Single(Renderer.EntityGroups[4]);
        // Showing again restores the instance at its recorded placement, x = 3.
        Assert.Equal(mat4.Translate(3, 0, 0), Renderer.ModelInstances[(7, 1)].ToMatrix());
    }
}
