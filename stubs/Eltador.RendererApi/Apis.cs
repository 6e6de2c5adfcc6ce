// Stand-in for the renderer's API (Eltador.RendererApi): the renderer instance and the APIs it hands out within an API scope.
// There is no engine: the APIs keep what they are sent in memory (EltadorRendererState) so that it can be read back.
using GlmSharp;

namespace Eltador.RendererApi;

public class StartupParameters
{
    public bool? StartWithHwrtEnabled { get; set; }
    public bool StartWithDlssEnabled { get; set; }
    /// <summary>Console commands run before the renderer initialises.</summary>
    public IReadOnlyList<string> PreInitCommands { get; set; } = [];
}

/// <summary>The native renderer library a renderer instance runs on (the stand-in has only the default one).</summary>
public sealed class EltadorNativeApi
{
    private EltadorNativeApi(string name) => Name = name;

    public static EltadorNativeApi DefaultInterface { get; } = new("Default");

    public string Name { get; }
}

public interface IEltadorInstance
{
    bool IsRunning { get; }
    StartupParameters? StartupParameters { get; }
    event EventHandler EltadorStarted;
    event EventHandler EltadorStopped;
    IEltadorApiScope BeginApiScope();
    void AddStartedWeakEventHandler(EventHandler handler, object subscriber);
    void AddStoppedWeakEventHandler(EventHandler handler, object subscriber);
}

public interface IEltadorApiScope : IDisposable
{
    bool TryGetWorldApi(out IEltadorWorldApi worldApi);
    bool TryGetEntityGroupApi(out IEltadorEntityGroupApi entityGroupApi);
    bool TryGetPlaceholderApi(out IEltadorPlaceholderApi placeholderApi);
    bool TryGetCaptureApi(out IEltadorCaptureApi captureApi);
    bool TryGetVideoEditorApi(out IEltadorVideoEditorApi videoEditorApi);
    bool TryGetCameraApi(out IEltadorCameraApi cameraApi);
    bool TryGetInteractionApi(out IEltadorInteractionApi interactionApi);
    bool TryGetSettingsApi(out IEltadorSettingsApi settingsApi);
    bool TryGetAnnotationApi(out IEltadorAnnotationApi annotationApi);
    bool TryGetSunAndLocationApi(out IEltadorSunAndLocationApi sunAndLocationApi);
    bool TryGetBuildingPerformanceApi(out IEltadorBuildingPerformanceApi buildingPerformanceApi);
    bool TryGetSelectionApi(out IEltadorSelectionApi selectionApi);
    bool TryGetRpcApi(out IEltadorRpcApi rpcApi);
    bool TryGetHeadlessApi(out IEltadorHeadlessApi headlessApi);
    bool TryGetIntersectionQueryApi(out IEltadorIntersectionQueryApi intersectionQueryApi);
    bool TryGetUpdateIndicatorApi(out IEltadorUpdateIndicatorApi updateIndicatorApi);
    bool TryGetFootprintImageApi(out IEltadorFootprintImageApi footprintImageApi);
    bool TryGetViewsApi(out IEltadorViewsApi viewsApi);
    IEltadorUtilitiesApi GetUtilitiesApi();
}

public delegate void EntityInteractionCallback(SceneEntityType entityType, uint modelId, uint instanceId,
    EntityInteractionEventKind action, ref EltadorAPI.EntityMouseInteractionParams interactionParams);
public delegate void PlaceholderTransformedCallback(uint placeholderId, uint instanceId, mat4 transformation);
public delegate void PlaceholderTransformationStatusChangedCallback(uint placeholderId, uint instanceId,
    EltadorAPI.PlaceholderTransformationOperationChange newStatus);
public delegate void PlaceholderPlacedCallback(uint placeholderId, uint instanceCount, PlaceholderTransformation placeholderTransformation);
/// <summary>Reports the end of a standalone export: result code and an optional message.</summary>
public delegate void StandaloneCreatedCallback(int code, string? message);
public delegate void DragSelectionUpdateCallback(ScreenAreaSelectionEvent selectionEvent, int numberOfSelectedEntities, IntPtr selectedEntityIdsPtr);

public interface IEltadorWorldApi
{
    EltadorResult BeginUpdateWorld();
    EltadorResult UpdateWorld(Action<EltadorResult>? onUpdated = null);
    EltadorResult EndUpdateWorld();
    EltadorResult ClearWorld();
    EltadorResult WaitForNumFramesRendered(int numFrames);
    EltadorResult AddMaterial(int materialId, ref MaterialParameter parameter, ref TextureParams textures);
    EltadorResult RemoveMaterial(int materialId);
    EltadorResult CreateModelFromGeometry(int modelId, DataModel.ModelData modelData);
    EltadorResult CreateModelFromGeometry2(int modelId, DataModel.ModelData modelData);
    EltadorResult CreateModelFromRpcData(int modelId, DataModel.RpcData rpcData);
    EltadorResult RemoveModel(int modelId);
    EltadorResult AddModelInstance(int modelId, int instanceId, ref ModelInstanceParams instanceParams);
    EltadorResult RemoveModelInstance(int modelId, int instanceId);
    EltadorResult AddModelInstances(IEnumerable<(ModelEntityId Id, ModelInstanceParams Params)> instances, out EltadorResult[] results);
    EltadorResult RemoveModelInstances(IEnumerable<ModelEntityId> instances, out EltadorResult[] results);
    EltadorResult AddLight(int lightId, ref EltadorAPI.LightParams lightParams);
    EltadorResult RemoveLight(int lightId);
    EltadorResult AddSoundSource(SoundSourceParams soundSourceParams);
    EltadorResult UpdateSoundSource(SoundSourceParams soundSourceParams);
    EltadorResult RemoveSoundSource(int soundSourceId);
}

public interface IEltadorEntityGroupApi
{
    // Group ids are given as int or uint by the callers; -1 stands for the entities in no group.
    EltadorResult CreateEntityGroup(long entityGroupId);
    EltadorResult RemoveEntityGroup(long entityGroupId);
    EltadorResult AddModelInstanceToEntityGroup(long entityGroupId, uint modelId, uint instanceId);
    EltadorResult RemoveModelInstanceFromEntityGroup(long entityGroupId, uint modelId, uint instanceId);
    EltadorResult AddModelInstancesToEntityGroup(long entityGroupId, IEnumerable<ModelEntityId> instances, out EltadorResult[] results);
    EltadorResult RemoveModelInstancesFromEntityGroup(long entityGroupId, IEnumerable<ModelEntityId> instances, out EltadorResult[] results);
    EltadorResult AddPlaceholderInstancesToEntityGroup(long entityGroupId, IEnumerable<ModelEntityId> instances, out EltadorResult[] results);
    Task<EntityGroupBoundingBoxResult> GetEntityGroupBoundingBox(long entityGroupId);
}

public interface IEltadorPlaceholderApi
{
    EltadorResult CreatePlaceholderModel(uint placeholderId, DataModel.PlaceholderData data);
    EltadorResult RemovePlaceholderModel(uint placeholderId);
    EltadorResult AddPlaceholderInstance(uint placeholderId, uint instanceId, PlaceholderTransformation transformation);
    EltadorResult RemovePlaceholderInstance(uint placeholderId, uint instanceId);
    EltadorResult AddPlaceholderInstances(IEnumerable<(ModelEntityId Id, PlaceholderInstanceParams Params)> instances, out EltadorResult[] results);
    EltadorResult RemovePlaceholderInstances(IEnumerable<ModelEntityId> instances, out EltadorResult[] results);
    EltadorResult RemoveAllPlaceholders();
    EltadorResult GetPlaceholderTransformation(uint placeholderId, uint instanceId, out mat4 transformation);
    EltadorResult EnterPlaceholderEditMode(uint placeholderId, uint instanceId, PlaceholderEditKind editKind);
    EltadorResult LeavePlaceholderEditMode();
    EltadorResult CancelCurrentPlaceholderTransformation(mat4 originalTransformation);
    EltadorResult SetPlaceholderRotationSnapping(float snapIncrementDegrees);
    EltadorResult SetMinimalPlaceholderScale(float minimalScale);
    EltadorResult SetOnPlaceholderTransformedCallback(PlaceholderTransformedCallback callback, out IDisposable subscription);
    EltadorResult SetOnPlaceholderTransformationStatusChangedCallback(PlaceholderTransformationStatusChangedCallback callback, out IDisposable subscription);
}

public interface IEltadorInteractionApi
{
    EltadorResult SetOnEntityInteractionCallback(SceneEntityType entityType, long entityGroupId, uint maxId,
        EntityInteractionCallback callback, out IDisposable subscription);
    EltadorResult SetOnPlaceholderPlacedCallback(PlaceholderPlacedCallback callback, out IDisposable subscription);
    EltadorResult SetOnDragSelectionUpdateCallback(SceneEntityType entityType, long entityGroupId, uint maxId,
        DragSelectionUpdateCallback callback, out IDisposable subscription);
    EltadorResult SetOnAreaSelectionStateChangedCallback(Action<bool> callback, out IDisposable subscription);
    EltadorResult SetOnAreaSelectionChangedCallback(Action callback, out IDisposable subscription);
    EltadorResult SetVisualEffect(Eltador.Renderer.RendererInstanceId instanceId, IVisualEffect? effect);
    EltadorResult SetVisualEffects(IEnumerable<Eltador.Renderer.RendererInstanceId> instanceIds, IVisualEffect? effect);
    EltadorResult EnterSingleAssetPlacementMode(uint placeholderId);
    EltadorResult LeaveSingleAssetPlacementMode();
    EltadorResult EnterMultiAssetPlacementMode();
    EltadorResult LeaveMultiAssetPlacementMode();
    EltadorResult EnterDragAreaSelectionMode();
    EltadorResult LeaveDragAreaSelectionMode();
    EltadorResult SetAssetAreaSelectionMethod(MultiAssetPlacementAreaSelectionMethod method);
    EltadorResult SetGroupTranslationDirection(GroupTranslationDirection direction);
    EltadorResult ShowGroupRotationMarker(vec3 pivot);
    EltadorResult HideGroupRotationMarker();
    EltadorResult CancelGroupTranslation();
    EltadorResult SetRectangleSelectionWidth(float width);
    EltadorResult ClearMultiAssetPlacementSelectionArea();
    Task<AssetDistributionResult> GenerateAssetDistributionAsync(MultiAssetPlacementDistributionType distribution, IEnumerable<uint> placeholderIds, float density, bool randomRotation);
    EltadorResult DecomposeTransformationMatrix(mat4 transformation, out vec3 translation, out vec3 rotation, out vec3 scale);
    EltadorResult ComposeTransformationMatrix(vec3 translation, vec3 rotation, vec3 scale, out mat4 matrix);
}

public interface IEltadorCaptureApi
{
    EltadorResult StartVideoPreview(int startKeyframeIndex, int endKeyframeIndex, Action<int> onFinished);
    EltadorResult StopCapturing();
    EltadorResult StartCreateStandalone(string targetDirectory, string standaloneName, StandaloneMode mode, StandaloneCreatedCallback onFinished);
}

public interface IEltadorHeadlessApi
{
    EltadorResult StartHostMemoryScreenshotCapturing(LayeredHostMemory hostMemory, Action<EltadorResult> onFinished);
}

public interface IEltadorVideoEditorApi
{
    EltadorResult SetVideopath(byte[] pathBytes);
    EltadorResult GetVideopath(out byte[] pathBytes);
    EltadorResult GetVideoPathParameters(ref VideoPathParams videoPathParams);
    EltadorResult SetVideoPathParameters(ref VideoPathParams videoPathParams);
    EltadorResult GetVideoPathKeyframeCount(out uint keyframesCount);
    EltadorResult GetKeyframeAt(int index, ref Keyframe keyframe);
    EltadorResult CreateKeyframe(ref Keyframe keyframe, int index);
    EltadorResult UpdateKeyframe(ref Keyframe keyframe, int index);
    EltadorResult DeleteKeyframeAt(int index);
    EltadorResult GetEnteredKeyframe(out int index);
    EltadorResult EnterKeyframeAt(int index);
    EltadorResult LeaveKeyframe();
    EltadorResult GetVideoEditorState(out bool visible);
    EltadorResult SetVideoEditorState(bool visible);
    EltadorResult ShowGridLines(bool visible);
    EltadorResult RegisterOnKeyframeCreatedInteractivelyCallback(Action<uint> callback, out IDisposable subscription);
    EltadorResult RegisterOnKeyframeEnteredInteractivelyCallback(Action<uint> callback, out IDisposable subscription);
}

public interface IEltadorCameraApi
{
    EltadorResult GetCamera(out EltadorAPI.CameraParams cameraParams);
    EltadorResult SetCamera(ref readonly EltadorAPI.CameraParams cameraParams, CameraTransitionFlags flags = CameraTransitionFlags.None);
}

public interface IEltadorSunAndLocationApi
{
    EltadorResult GetDate(out EltadorAPI.TimeData timeData);
    EltadorResult SetFullDate(ref readonly EltadorAPI.TimeData timeData);
}

/// <summary>The ref forms of the getters, as some callers write them.</summary>
public static class EltadorApiRefExtensions
{
    public static EltadorResult GetCamera(this IEltadorCameraApi api, ref EltadorAPI.CameraParams cameraParams)
        => api.GetCamera(out cameraParams);

    public static EltadorResult GetDate(this IEltadorSunAndLocationApi api, ref EltadorAPI.TimeData timeData)
        => api.GetDate(out timeData);

    public static EltadorResult DecomposeTransformationMatrix(this IEltadorInteractionApi api, mat4 transformation,
        ref vec3 translation, ref vec3 rotation, ref vec3 scale)
        => api.DecomposeTransformationMatrix(transformation, out translation, out rotation, out scale);
}

public interface IEltadorSettingsApi
{
    EltadorResult SetSettingsValue(string name, string value);
    EltadorResult GetSettingsValue(string name, out string value);
    EltadorResult ExecuteConsoleCommand(string command, bool echo);
}

public interface IEltadorAnnotationApi
{
    EltadorResult AddAnnotation(Annotation annotation);
    EltadorResult RemoveAnnotation(int id);
    EltadorResult RemoveAllAnnotations();
}

public interface IEltadorSelectionApi
{
    EltadorResult DeactivateAllSelectionEffects();
}

public interface IEltadorRpcApi
{
    EltadorResult GetRpcMappings(out Dictionary<string, RpcApiMapping> mappings);
}

/// <summary>The named views (favourite views) the renderer offers in its view list.</summary>
public interface IEltadorViewsApi
{
    EltadorResult SetViews(IReadOnlyList<Eltador.SceneModel.Scene.View> views);
}

public interface IEltadorUpdateIndicatorApi
{
    EltadorResult ShowUpdateIndicator(bool show);
}

public interface IEltadorIntersectionQueryApi
{
    Task<IntersectionQueryResult> QueryIntersectionsOfGroup(long entityGroupId);
}

public interface IEltadorFootprintImageApi
{
    Task<FootprintPaths?> RequestFootprintPaths(CancellationToken cancellationToken);
}

public interface IEltadorBuildingPerformanceApi
{
    EltadorResult SetColorTable(vec4[] colors);
    EltadorResult CreateOrModifyRoom(uint roomId, PlaceholderTransformation transformation, BuildingPerformanceGeometryParams geometry, uint colorIndex);
    EltadorResult DeleteRoom(uint roomId);
}

public interface IEltadorUtilitiesApi
{
    BumpMapKind DetectBumpMapType(string filePath);
    BumpMapKind DetectBumpMapType(byte[] imageBytes, string? mimeType = null);
    bool TryConvertToPng(byte[] imageData, out byte[] result);
    bool ValidateSkyboxFile(string skyboxFile);
    VideoCheckResult CheckVideoTextureSupport(string videoTexturePath);
    bool TryGenerateVideoThumbnail(string videoTexturePath, string thumbnailPath);
}

public class MaterialAddedEventArgs : EventArgs
{
    public MaterialAddedEventArgs(Eltador.Cad.ExportedWorld.ExportId exportId, int eltadorId)
    {
        ExportId = exportId;
        EltadorId = eltadorId;
    }

    public Eltador.Cad.ExportedWorld.ExportId ExportId { get; }
    public int EltadorId { get; }
}

public interface IEltadorMaterialCollection
{
    event EventHandler<MaterialAddedEventArgs> MaterialAdded;
    int GetId(Eltador.Cad.ExportedWorld.ExportId material);
    bool HasId(Eltador.Cad.ExportedWorld.ExportId material, out int materialId);
    bool RemoveId(Eltador.Cad.ExportedWorld.ExportId material, out int materialId);
    void SendDefaultMaterials(IEltadorWorldApi worldApi);
    void Clear();
}

public interface IRendererLogger
{
    void Log(string message);
}
public interface IRendererSettings
{
    void Set(IEltadorInstance instance, string rendererSetting, object value);
}
public interface IRendererProgressOverlay
{
    void ShowProgress(Eltador.Progress.IProgressInfo progressInfo);
}
