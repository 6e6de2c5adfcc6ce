/*
 * Keeps the scene's CAD content in step with flat-world snapshots by turning each instance into a
 * geometry, light or sound scene item. A snapshot applied as a whole clears the layer and rebuilds
 * it. An update diff removes items, tells material items when materials changed, then adds new
 * instances through AddItems. Two lookups are kept in step with Items: one by instance id, used
 * for removal and sound reuse, and one by light persistent id, kept current by the
 * collection-changed handler. Materials and smoothed faces are built on first use and cached.
 * Changes to settings and light management are pushed to the items inside batch updates.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.FlatWorld;
using Eltador.Materials;
using Eltador.RendererApi;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.Renderer;
using Eltador.Renderer.RendererUtils;

namespace Eltador.ViewModels;

using System.Collections.Concurrent;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;
using Eltador.SceneModel;
using System.Collections.Generic;
using Cad.FlatWorld;
using Eltador.Cad.Materials;
using Eltador.BasicTypes;
using System;
using System.Linq;
using PaperModel;

public sealed class CadWorldLayer : SceneItem
{
   public override string Name => "Cad World";

   public EltadorScene Scene { get; }
   public IReadOnlySceneItemCollection Items => this.GetOrCreateChildCollection();
   /// <summary>
   /// The writeable view returns the same child collection as Items; only this layer's update
   /// methods add or remove through it.
   /// </summary>
   internal SceneItemCollection ItemsWriteable => this.GetOrCreateChildCollection();
   /// <summary>
   /// Backed by _cadLightLookup, which OnItemsChanged fills, so this holds only lights that are
   /// currently in Items.
   /// </summary>
   public IReadOnlyCollection<CadLightItem> LightItems => _cadLightLookup.Values;
   /// <summary>
   /// Any setting value other than Alternative means the main materials are used.
   /// </summary>
   public bool UseAlternativeMaterials => _materialSelectionSetting.Value.Value == Eltador.BasicTypes.MaterialSelection.Alternative;
   public FamilyClassVisibility FamilyClassVisibility { get; }
   public IAssetsTheme Theme { get; }
   internal Eltador.ViewModels.LightManagement.ILightManagement LightManagement { get; }
   
   public ICadGeometrySelectionAdapter? SelectionAdapter
   {
      get => _selectionAdapter;
      set
      {
         // The old adapter is captured before SetProperty overwrites the field. Items that were
         // interactive under the old adapter or are interactive under the new one are then both
         // notified.
         var oldValue = _selectionAdapter;
         if (SetProperty(ref _selectionAdapter, value))
         {
            using (Scene.BeginBatchUpdate())
            {
               foreach (var item in Items.OfType<CadGeometryItem>().Where(i => oldValue?.IsInteractive(i) == true || value?.IsInteractive(i) == true))
               {
                  item.OnIsInteractiveChanged();
               }
            }
         }
      }
   }

   public bool ShowLightIcons
   {
      get => _showLightIcons;
      set
      {
         // Runs only when the value really changes, and hands every light item to the scene so it
         // can refresh the screen-space icons.
         if (SetProperty(ref _showLightIcons, value))
         {
            Scene.UpdateLightScreenspaceIcons(
               new List<SingleLightItem>(Items.OfType<CadLightItem>()));
         }
      }
   }
   
   internal event Action<CadLightItem, bool>? LightSelectionChanged;

   /// <summary>
   /// Light items call this so that subscribers hear about selection changes without holding a
   /// reference to each item.
   /// </summary>
   internal void NotifyLightSelectionChanged(CadLightItem item, bool isSelected) => LightSelectionChanged?.Invoke(item, isSelected);
   
   /// <summary>
   /// Maps flat-world instance ids to their scene items. Instances whose creation threw are never
   /// entered here.
   /// </summary>
   private readonly Dictionary<FlatWorldContentInstanceId, SceneItem> _itemInstanceIdLookup = new();
   /// <summary>
   /// Keyed by persistent id rather than instance id, because light-management events and
   /// TryGetLight identify lights that way.
   /// </summary>
   private readonly Dictionary<CadPersistentId, CadLightItem> _cadLightLookup = new();
   /// <summary>
   /// Lazy guards the factory, so concurrent GetMaterial calls for one key, such as those from the
   /// parallel material notification, build at most one material. A duplicate Lazy that loses the
   /// GetOrAdd race is dropped before its Value is read.
   /// </summary>
   private readonly ConcurrentDictionary<MaterialKey, Lazy<Eltador.SceneModel.Material>> _materials = new();
   /// <summary>
   /// Entries live only as long as their face object, and each stores the smoothing task so that
   /// every caller shares one result.
   /// </summary>
   private readonly ConditionalWeakTable<FlatWorldFace, Task<FlatWorldFace>> _smoothedFaces = new();
   private readonly RendererMaterialConverter _rendererMaterialConverter;
   private readonly IBumpMapTypeDetector _bumpMapTypeDetector;
   private readonly PaperModelMaterialProvider _paperModelMaterialProvider;
   private readonly IesLightCache _iesLightCache;
   private readonly ILogger _logger;
   private readonly ISetting<Eltador.EltadorSettings.Setting.MaterialSelection> _materialSelectionSetting;
   private ICadGeometrySelectionAdapter? _selectionAdapter;
   private bool _showLightIcons;

   public CadWorldLayer(
      EltadorScene scene, 
      RendererMaterialConverter rendererMaterialConverter,
      ISettingsDataProvider settingsDataProvider,
      IBumpMapTypeDetector bumpMapTypeDetector,
      PaperModelMaterialProvider paperModelMaterialProvider,
      IesLightCache iesLightCache,
      IAssetsTheme assetsTheme,
      Eltador.ViewModels.LightManagement.ILightManagement lightManagement,
      ILogger logger) : base(scene)
   {
      Scene = scene;
      _rendererMaterialConverter = rendererMaterialConverter;
      _bumpMapTypeDetector = bumpMapTypeDetector;
      _paperModelMaterialProvider = paperModelMaterialProvider;
      _iesLightCache = iesLightCache;
      Theme = assetsTheme;
      LightManagement = lightManagement;
      _logger = logger;
      FamilyClassVisibility = new FamilyClassVisibility(this);
      _materialSelectionSetting = settingsDataProvider.CurrentSettingsData.GetSetting<Eltador.EltadorSettings.Setting.MaterialSelection>();
      
      // Weak registration, so the setting object does not keep this layer alive. The filter name
      // evaluates to "Value".
      PropertyChangedWeakEventManager.AddHandler(
         _materialSelectionSetting.Value, 
         OnMaterialSelectionChanged, 
         this, 
         nameof(_materialSelectionSetting.Value.Value));

      // Use Weak event handler registration.
      LightManagement.OverrideChanged += WeakEventHandler.Build<Eltador.ViewModels.LightManagement.OverrideChangedEventArgs>(
            OnLightOverrideChanged, 
            this, 
            (h) => LightManagement.OverrideChanged -= h);
      PropertyChangedWeakEventManager.AddHandler(
         LightManagement, 
         OnActiveLightPresetChanged, 
         this, 
         nameof(LightManagement.ActivePreset));

      // Only collection membership matters here; items moved within the collection leave the
      // lookup unchanged.
      Items.CollectionChanged += OnItemsChanged;
   }

   private void OnItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
   {
      switch (e.Action)
      {
         case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
         case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
         case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
            // Entries for new items are written first, then entries for old items are removed by
            // persistent id.
            e.NewItems?.OfType<CadLightItem>()
               .ForEach(l => _cadLightLookup[l.PersistentId] = l);
            e.OldItems?.OfType<CadLightItem>()
               .ForEach(l => _cadLightLookup.Remove(l.PersistentId));
            break;
         case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
            // On reset the old entries cannot be listed, so the lookup is rebuilt from the current
            // contents.
            _cadLightLookup.Clear();
            Items.OfType<CadLightItem>()
               .ForEach(l => _cadLightLookup[l.PersistentId] = l);
            break;
      }
   }

   private void OnActiveLightPresetChanged(object? sender, PropertyChangedEventArgs e)
   {
      using (Scene.BeginBatchUpdate())
      {
         // The active preset can affect any light, so every light is invalidated in one batch.
         LightItems.ForEach(l => l.Invalidate());
      }
   }

   private void OnLightOverrideChanged(object? sender, Eltador.ViewModels.LightManagement.OverrideChangedEventArgs e)
   {
      using (Scene.BeginBatchUpdate())
      {
         foreach (var cadLightId in e.Lights)
         {
            // Ids in the event that have no light in this layer are ignored.
            if (_cadLightLookup.TryGetValue(cadLightId, out var light))
            {
               light.Invalidate();
            }
         }
      }
   }

   private void OnMaterialSelectionChanged(object? sender, PropertyChangedEventArgs e)
   {
      var useAlternative = UseAlternativeMaterials;
      using (Scene.BeginBatchUpdate())
      {
         foreach (var item in Items.OfType<ICadMaterialItem>())
         {
            item.UpdateAlternativeMaterials(useAlternative);
         }
      }
   }

   public ICollection<Exception> ApplyCadUpdate(EltadorScene.CadUpdate update)
   {
      // Sound instances are removed only after AddItems runs. A sound that is removed and re-added
      // in the same update is then reconfigured rather than recreated. For example, if instance 7
      // is a sound in both RemovedInstances and AddedInstances, AddItems finds 7 in this list,
      // removes it from the list and configures the existing item, and only the ids left in the
      // list are deleted afterwards.
      var instancesToRemoveAfterUpdatingOthers = new List<FlatWorldContentInstanceId>();
      
      foreach (var removedInstance in update.RemovedInstances)
      {
         // A removed instance is absent from the current snapshot, so its content is resolved
         // through the previous snapshot.
         var oldContentId = update.PreviousSnapshot.Instances[removedInstance].Content;
         var oldContent = update.PreviousSnapshot.Contents[oldContentId];
         if (oldContent is FlatWorldGeometry or ExportedLight)
         {
            // A removed geometry or light instance may never have been added, for
            // example after an earlier AddItems failure caught for that instance; it is skipped.
            if (_itemInstanceIdLookup.TryGetValue(removedInstance, out var itemToRemove))
            {
               ItemsWriteable.Remove(itemToRemove);
               _itemInstanceIdLookup.Remove(removedInstance);
            }
         }
         else if (oldContent is ExportedSound)
         {
            instancesToRemoveAfterUpdatingOthers.Add(removedInstance);
         }
      }

      if (update.AddedMaterials.Length > 0 || update.RemovedMaterials.Length > 0)
      {
         // When logging is off this stays null, and a using statement on null simply does nothing.
         IDisposable? updateCompletedScope = null;
         if (Scene.IsLoggingEnabled)
         {
            _logger.LogInformation(
               $"{update.AddedMaterials.Length} CAD materials added, {update.RemovedMaterials.Length} CAD materials removed.");
            updateCompletedScope = _logger.BeginScope(
               $"Notifying {Items.OfType<ICadMaterialItem>().Count()} items of CAD material update",
               "Material update notificatons completed");
         }

         using (updateCompletedScope)
         {
            // The renderer model/scene model doesn't have a good way to notify the item, if it needs to use different materials,
            // (except the one by one) method of applying a material to each model. And our workflow doesn't make all of those
            // calls separately, so we just notify all items of the overall change, and they update if needed.
            Parallel.ForEach(Items.OfType<ICadMaterialItem>(), item => item.OnMaterialsChanged(update.CurrentSnapshot.Materials));
         }
      }

      // Added ids are resolved against the current snapshot. The exceptions that instance creation
      // throws are collected and returned instead of aborting the update.
      var toReturn = AddItems(
         update.AddedInstances.ToDictionary(id => id, id => update.CurrentSnapshot.Instances[id]),
         update.CurrentSnapshot.Contents,
         update.CurrentSnapshot.Materials,
         instancesToRemoveAfterUpdatingOthers);

      foreach (var sound in instancesToRemoveAfterUpdatingOthers)
      {
         // Only sound ids that AddItems did not reuse remain in the list at this point.
         if (_itemInstanceIdLookup.Remove(sound, out var soundSceneItem))
         {
            ItemsWriteable.Remove(soundSceneItem);
         }
      }
      
      return toReturn;
   }

   public ICollection<Exception> ApplyCadUpdate(FlatWorldSnapshot? snapshot)
   {
      // The material cache is cleared along with the items, so materials are rebuilt from the new
      // snapshot's definitions.
      ItemsWriteable.Clear();
      _materials.Clear();
      _itemInstanceIdLookup.Clear();
      // A null snapshot leaves the layer empty and reports no errors.
      return snapshot is not null
         ? AddItems(snapshot.Instances, snapshot.Contents, snapshot.Materials, new())
         : new List<Exception>();
   }

   private List<Exception> AddItems(
      IDictionary<FlatWorldContentInstanceId, FlatWorldContentInstance> instances, 
      IDictionary<FlatWorldContentId, ExportedModelContent> contents,
      ImmutableDictionary<FlatWorldMaterialId, WorldGraphMaterial> materials,
      List<FlatWorldContentInstanceId> soundsToRemove)
   {
      // Instances of the same geometry within one call share one face array. Two instances of
      // geometry G therefore both receive the array created for the first of them.
      var changeLookup = new Dictionary<FlatWorldGeometry, ImmutableArray<FlatWorldFace>>();
      var exceptions = new List<Exception>();
      foreach (var (instanceId, instance) in instances)
      {
         // Each instance is isolated, so one bad instance does not stop the others; a missing
         // content id also ends up here as an exception.
         try
         {
            var content = contents[instance.Content];
            if (content is FlatWorldGeometry geometry)
            {
               var item = new CadGeometryItem(
                  this,
                  $"Cad Geometry #{instanceId.Value}",
                  instanceId,
                  instance,
                  changeLookup.GetOrAdd(geometry, g => ImmutableCollectionsMarshal.AsImmutableArray(g.Faces.ToArray())),
                  geometry.BillboardConfiguration,
                  UseAlternativeMaterials,
                  materials);
               ItemsWriteable.Add(item);
               _itemInstanceIdLookup[instanceId] = item;
            }
            else if (content is ExportedLight light)
            {
               var item = new CadLightItem(this, $"{light.GetType().Name} {instanceId.Value}", instance, light, materials);
               ItemsWriteable.Add(item);
               _itemInstanceIdLookup[instanceId] = item;
            }
            else if (content is ExportedSound sound)
            {
               // The list entry is consumed here so that the caller does not delete the
               // reconfigured item. The cast assumes that the lookup entry for a sound id is a
               // CadSoundItem.
               if (soundsToRemove.Remove(instanceId))
               {
                  ((CadSoundItem)_itemInstanceIdLookup[instanceId]).Configure(instance, sound);
               }
               else
               {
                  var item = new CadSoundItem(this, instanceId, instance, sound);
                  ItemsWriteable.Add(item);
                  _itemInstanceIdLookup[instanceId] = item;
               }
            }
         }
         catch (Exception ex)
         {
            exceptions.Add(ex);
         }
      }

      return exceptions;
   }

   public FlatWorldFace GetSmoothedFace(FlatWorldFace face)
   {
      // Faces that already carry normals need no smoothing and are returned unchanged.
      if (face.Normals is not null)
         return face;
      
      Task<FlatWorldFace> smoothedFaceTask;
      // The lock makes the look-up-or-start step atomic, so only one smoothing task is started per
      // face. Callers then block on that shared task.
      lock (_smoothedFaces)
         smoothedFaceTask = _smoothedFaces.GetValue(face, f => Task.Run(() => SmoothedMeshGenerator.GenerateSmoothMesh(f)));
      return smoothedFaceTask.GetAwaiter().GetResult();
   }
   
   public string EnsureIesProfileWritten(byte[] content, string filename)
   {
      return _iesLightCache.WriteIesProfileToTemp(content, filename);
   }

   public Eltador.SceneModel.Material GetMaterial(MaterialKey key)
      => _materials.GetOrAdd(key, k => new Lazy<Eltador.SceneModel.Material>(() => CreateMaterial(k))).Value;

   private Eltador.SceneModel.Material CreateMaterial(MaterialKey key)
   {
      if (key.Id == FlatWorldMaterialId.NoMaterialAssigned)
         return key.PaperModel ? PaperModelMaterialProvider.DefaultMaterial : Scene.DefaultMaterial;
      
      if (key.Id == FlatWorldMaterialId.HideThisSideOfFace)
         return null!;
      
      if (key.Id == FlatWorldMaterialId.UseParentMaterial)
         throw new ArgumentException("UseParentMaterial must have already been replaced with the parent material.", nameof(key));

      if (key.PaperModel)
         return _paperModelMaterialProvider.GetPaperModelMaterialFor(GetMaterial(key with { PaperModel = false }));
      
      // Collects non-fatal conversion problems, which are reported against the finished material
      // below.
      var exports = new List<Exception>();
      // The alternative material is used only when it is requested and present; otherwise the main
      // material is used. If neither is present, an exception is thrown.
      var converted = _rendererMaterialConverter.Convert(
         key.Materials[key.Id] is { } worldMat
            && (key.UseAlternativeMaterials && worldMat.AlternativeMaterial is not null
               ? worldMat.AlternativeMaterial
               : worldMat.MainMaterial) is { } sourceMaterial
            ? sourceMaterial
            : throw new ArgumentException("No material found on WorldGraphMaterial!"),
         exports);

      var materialData = converted.Material;
      // Set when the converter turned a bump into a displacement height. If the detector reports a
      // normal map, that height becomes the bump amount and the kind is switched to displacement.
      // If detection throws, the converter's kind is kept.
      if (converted.UpgradedBumpToDisplacementHeight is not null)
      {
         try { materialData.bumpMapKind = _bumpMapTypeDetector.DetectBumpMapType(converted.Texture.BumpTexture.File); }
         catch {/* underlying call throwing exceptions is a known bug. Just move on. */}
         
         if (materialData.bumpMapKind == BumpMapKind.Normal)
         {
            materialData.bumpAmount = (float)converted.UpgradedBumpToDisplacementHeight;
            materialData.bumpMapKind = BumpMapKind.Displacement;
         }
      }
      
      var material = new CadMaterial()
      {
         // For some reason this is the name here.
         Name = converted.Name ?? key.Id.ToString(),
         MaterialData = materialData,
         TextureData = converted.Texture,
      };

      foreach (var exception in exports)
         Scene.OnMaterialWarning(material, exception);
      
      return material;
   }

   /// <summary>
   /// Key used to look up/cache <see cref="Eltador.SceneModel.Material"/> instances.
   /// Resolves ambiguity when multiple flat world materials are mapped with the apply parent material mode.
   /// </summary>
   public readonly record struct MaterialKey(
      FlatWorldMaterialId Id, 
      ImmutableDictionary<FlatWorldMaterialId, WorldGraphMaterial> Materials,
      bool UseAlternativeMaterials,
      bool PaperModel);
   
   public bool TryGetLight(CadPersistentId lightId, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)]out CadLightItem? cadLightItem)
   {
      return _cadLightLookup.TryGetValue(lightId, out cadLightItem);
   }
}

public record CadMaterial : Eltador.SceneModel.Material
{
   /// <summary>
   /// Records need this copy constructor for with-expressions; it is protected so that copies go
   /// through the record machinery.
   /// </summary>
   protected CadMaterial(CadMaterial original) : base(original) { }
   
   public CadMaterial() { }
}
