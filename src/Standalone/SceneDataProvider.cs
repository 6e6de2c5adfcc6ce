/*
 * Builds what the renderer needs to describe the current scene: one entry per CAD view with
 * camera, sun, visual-settings preset and light preset, plus projections of the visual presets and
 * the light data those views refer to. GetSceneDataAsync drives the work. It settles the active
 * visual preset, captures a viewport snapshot as a fallback for camera and sun, builds the view
 * entries (or a single one built from the snapshot when the document has no views), then collects
 * presets by id. Light presets are resolved against the CAD world returned by GetScene, which,
 * like LightManagement, must be supplied when the object is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.EltadorSettings;
using Eltador.Localization;
using Eltador.RendererApi;
using Eltador.Renderer;
using Eltador.ViewModels.LightManagement;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.ViewManagement;
using GlmSharp;
using LightType = Eltador.SceneModel.Light.LightType;

namespace Eltador.ViewModels.Standalone
{
    public sealed partial class SceneDataProvider : ISceneDataProvider
    {
        /// <summary>
        /// Both are required init-only properties with private getters, so they are set once in the
        /// object initializer next to the constructor arguments.
        /// </summary>
        public required ILightManagement LightManagement { private get; init; }
        public required Func<EltadorScene?> GetScene { private get; init; }

        private readonly VisualSettingsManager _visualSettingsManager;
        private readonly IEltadorViewDataManager _eltadorViewDataManager;
        private readonly Cad.Views.ICadViews _cadViews;
        private readonly IViewportSnapshotProvider _viewportSnapshotProvider;
        private readonly IRendererActiveDocumentObserver _rendererActiveDocumentObserver;
        
        private static readonly float DefaultFieldOfView = new Setting.FieldOfView().DefaultValue;

        public SceneDataProvider(VisualSettingsManager visualSettingsManager, IEltadorViewDataManager eltadorViewDataManager, Cad.Views.ICadViews cadViews,
            IViewportSnapshotProvider viewportSnapshotProvider,
            IRendererActiveDocumentObserver rendererActiveDocumentObserver)
        {
            _visualSettingsManager = visualSettingsManager;
            _eltadorViewDataManager = eltadorViewDataManager;
            _cadViews = cadViews;
            _viewportSnapshotProvider = viewportSnapshotProvider;
            _rendererActiveDocumentObserver = rendererActiveDocumentObserver;
        }

        public async Task<SceneData> GetSceneDataAsync()
        {
            var visualSettingsPresets = new Dictionary<Guid, SettingsProjection>();

            var activeVisualPreset = _visualSettingsManager.ActivePreset;
            // When no preset is active, GetActivePresetSettings is called only for its side effect
            // and its result is discarded; the next line reads ActivePreset again and expects it
            // to be set by then.
            if (activeVisualPreset == default)
            {
                _visualSettingsManager.GetActivePresetSettings();
            }

            var defaultSettingsPreset = _visualSettingsManager.ActivePreset.Id;

            // Captured once and shared by every view as the fallback for a missing camera or sun
            // position.
            var snapshot = _viewportSnapshotProvider.CaptureCurrentViewport();
            
            ViewData[] viewArray;
            Cad.Views.ICadView[] allViews = await _cadViews.GetAllViewsAsync(_rendererActiveDocumentObserver.Source).ConfigureAwait(false);
            if (allViews.Length > 0)
            {
                // Views are built concurrently, and Task.WhenAll keeps the order of allViews. A
                // view without its own camera or sun takes the snapshot's, a view without a linked
                // visual preset takes the active one, and a view without a light preset gets
                // Guid.Empty.
                viewArray = await Task.WhenAll(allViews.Select(async cadView => new ViewData
                {
                    Name = cadView.Name,
                    IsFavorite = _eltadorViewDataManager.IsFavoriteView(cadView),
                    Camera = GetCameraData(await cadView.GetCameraAsync() ?? snapshot.Camera),
                    SunPosition = GetSunPosition(await GetEltadorSunPositionAsync(cadView) ?? snapshot.SunPosition),
                    VisualSettingsPreset = _eltadorViewDataManager.GetLinkedPreset(cadView)?.Id ?? defaultSettingsPreset,
                    LightPreset = _eltadorViewDataManager.GetLinkedLightPreset(cadView)?.Id ?? Guid.Empty,
                })).ConfigureAwait(false);
            }
            else
            {
                // Fallback to viewport snapshot if no views defined in model
                viewArray = new ViewData[]
                {
                    new ViewData
                    {
                        // The single synthetic view is named after the active document and marked
                        // as both favorite and default.
                        Name = _rendererActiveDocumentObserver.Source.Name,
                        IsFavorite = true,
                        IsDefault = true,
                        Camera = GetCameraData(snapshot.Camera),
                        SunPosition = GetSunPosition(snapshot.SunPosition),
                        VisualSettingsPreset = defaultSettingsPreset,
                        LightPreset = Guid.Empty,
                    }
                };
            }

            // Each distinct preset id is projected once; ids the manager cannot resolve are left
            // out of the dictionary.
            foreach (Guid presetId in viewArray.Select(v => v.VisualSettingsPreset).Distinct())
            {
                if (_visualSettingsManager.TryGetPresetSettingsById(presetId, out var settings))
                {
                    visualSettingsPresets[presetId] = SettingsProjector.CreateProjection(settings);
                }
            }

            // ActiveLightPreset falls back to Guid.Empty. The light preset ids are those of the
            // views plus the active one, with duplicates and Guid.Empty removed; the entry for
            // Guid.Empty is added separately as the defaults.
            return new SceneData
            {
                Views = viewArray.ToArray(),
                VisualSettingsPresets = visualSettingsPresets,
                ActiveLightPreset = LightManagement.ActivePreset ?? default,
                LightPresets = GetLightPresets(viewArray
                    .Select(v => v.LightPreset)
                    .Append(LightManagement.ActivePreset ?? default)
                    .Distinct()
                    .Where(id => id != default)),
            };
        }

        private async Task<SunPosition> GetEltadorSunPositionAsync(Cad.Views.ICadView view)
        {
            // A sun position stored with the view's data takes precedence over the one the CAD
            // view reports.
            if (_eltadorViewDataManager.TryGetSunPosition(view, out EltadorViews.ViewSunPosition viewSunPosition))
            {
                return viewSunPosition.ToCadSunPosition();
            }
            return await view.GetSunPositionAsync();
        }
        
        
        /// <summary>
        /// Explicit positions pass altitude and azimuth unchanged. Place-and-time positions have
        /// longitude and latitude converted from radians to degrees, while north angle and local
        /// time pass through. Any other type throws NotSupportedException.
        /// </summary>
        private static SunPositionData GetSunPosition(SunPosition sunPosition)
        {
            return sunPosition switch
            {
                Cad.Views.ExplicitSunPosition explicitSunPosition => new ExplicitSunPositionData
                {
                    Altitude = explicitSunPosition.Altitude,
                    Azimuth = explicitSunPosition.Azimuth
                },
                PlaceAndTimeSunPosition placeAndTimeSunPosition => new PlaceAndTimeSunPositionData
                {
                    Longitude = Calculator.RadianToDegree(placeAndTimeSunPosition.GeoLocation.Longitude),
                    Latitude = Calculator.RadianToDegree(placeAndTimeSunPosition.GeoLocation.Latitude),
                    NorthAngle = placeAndTimeSunPosition.GeoLocation.NorthAngle,
                    LocalTime = placeAndTimeSunPosition.LocalTime,
                },
                _ => throw new NotSupportedException($"Invalid sun position type: {sunPosition.GetType()}")
            };
        }

        private Dictionary<Guid, LightPresetData> GetLightPresets(IEnumerable<Guid> presetIds)
        {
            // Without a scene and its CAD world no light can be resolved, so an empty dictionary
            // is returned.
            if (GetScene() is not { CadWorld: { } cadWorld } )
            {
                return new Dictionary<Guid, LightPresetData>();
            }

            var presets = new Dictionary<Guid, LightPresetData>();

            // The preset returned for a null id is stored under Guid.Empty as "Defaults", the key
            // that views without a linked light preset point to.
            if (LightManagement.TryGetFullPreset(null, out var defaultPreset))
            {
                presets[Guid.Empty] = MakePreset("Defaults", defaultPreset);
            }

            // presetIds is a deferred query, so each Contains call runs it again.
            foreach (LightPresetMetadata presetMeta in LightManagement.Presets.Where(p => presetIds.Contains(p.Id)))
            {
                if (LightManagement.TryGetFullPreset(presetMeta.Id, out var lightPreset))
                {
                    presets[presetMeta.Id] = MakePreset(presetMeta.Name, lightPreset);

                }
            }

            return presets;

            LightPresetData MakePreset(string name, LightPreset lightPreset)
            {
                LightPresetData lightPresetData = new LightPresetData()
                {
                    Name = name
                };
                foreach (var (key, lightConfig) in lightPreset.Lights)
                {
                    // Lights missing from the CAD world or lacking a renderer instance id are
                    // skipped, because the result is keyed by that id.
                    if (!cadWorld.TryGetLight(key, out var cadLightItem) ||
                        cadLightItem.RendererInstanceID is not { } lightId)
                    {
                        continue;
                    }

                    LightProperties properties = lightConfig.Properties;
                    var light = cadLightItem.GenerateDefaultLight(cadLightItem.LightsKey!);
                    mat4 transform = cadLightItem.WorldTransform;
                    // The translation is taken from the fourth column of the world transform.
                    dvec3 position = (dvec3)transform.Column3.xyz;
                    // The rotation sent to the renderer is built from the first three columns of
                    // this product, each normalized, giving nine values in column order.
                    mat4 directionsTransform = transform * new mat4(vec3.UnitZ, vec3.UnitY, -vec3.UnitX);
                    // Entries are keyed by renderer instance id, so a later light with the same id
                    // replaces an earlier one.
                    lightPresetData.Lights[lightId] = new LightPropertiesData
                    {
                        Position = position,
                        Shape = light.Shape,
                        Distribution = light.Distribution,
                        Rotation = directionsTransform.Column0.xyz.NormalizedSafe.Concat(
                            directionsTransform.Column1.xyz.NormalizedSafe).Concat(
                            directionsTransform.Column2.xyz.NormalizedSafe).ToArray(),
                        LightProfilePath = (light as Eltador.SceneModel.Light.IProfileLight)?.ProfileFilePath,
                        IsHidden = properties.IsHidden,
                        IsVisibleInReflections = properties.IsVisibleInReflections,
                        Color = properties.Color is { } col ? (dvec4)col : null,
                        Radius = properties.Radius,
                        Intensity = properties.Intensity,
                        Width = properties.Width,
                        Length = properties.Length,
                        Angle = properties.Angle,
                    };
                }

                return lightPresetData;
            }
        }
    }
}
