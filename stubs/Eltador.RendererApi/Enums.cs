// Stand-in for the renderer's API (Eltador.RendererApi): result codes and enums of the renderer. Spellings that the callers use
// for one meaning are aliases of one value.
namespace Eltador.RendererApi;

public enum EltadorResult
{
    OK = 0,
    Ok = OK,
    Success = OK,
    Error = 1,
    Fail = Error,
    Failure = Error,
    RuntimeError = Error,
    NotFound = 2,
    ObjectNotFound = NotFound,
    NullObject = 3,
    Canceled = 4,
    IncomingMessageFailure = 5,
}

public enum SceneEntityType
{
    None = 0,
    Geometry = 1,
    ScnEntTypeModelInstance = Geometry,
    Model = 2,
    GeometryModel = Model,
    AssetInstance = 3,
    AssetModel = 4,
    Placeholder = 5,
    AssetPlaceholder = Placeholder,
    PlaceholderModel = 6,
}

public enum EntityInteractionEventKind
{
    MouseEntered = 0,
    Entered = MouseEntered,
    MouseEnter = MouseEntered,
    OnHoverStart = MouseEntered,
    ENTITY_INTERACTION_EVENT_KIND_HOVER_START = MouseEntered,
    MouseExited = 1,
    Exited = MouseExited,
    MouseLeave = MouseExited,
    OnHoverEnd = MouseExited,
    ENTITY_INTERACTION_EVENT_KIND_HOVER_END = MouseExited,
    MouseMove = 2,
    Hover = MouseMove,
    ENTITY_INTERACTION_EVENT_KIND_HOVER_MOVE = MouseMove,
    ENTITY_INTERACTION_EVENT_KIND_HOVER_MOVE_LEAVE = 3,
    MouseDown = 4,
    OnClickDown = MouseDown,
    ENTITY_INTERACTION_EVENT_KIND_ACTION_START = MouseDown,
    MouseClick = 5,
    Clicked = MouseClick,
    HoverEnter = 6,
    HoverExit = 7,
}

[Flags]
public enum CameraTransitionFlags
{
    None = 0,
    Instant = 1,
    SetPosition = 2,
    SetOrientation = 4,
    LowerPositionAlpha = 8,
    LowerRotationAlpha = 16,
    LockToWorld = 32,
    DisallowAnimationWithViewChange = 64,
    MovementX = 128,
    MovementY = 256,
    MovementZ = 512,
}

public enum BumpMapKind
{
    None = 0,
    Unspecified = None,
    Unknown = None,
    Undetected = None,
    UnspecifiedHeight = None,
    Bump = 1,
    BUMP_MAP = Bump,
    HeightMap = Bump,
    Grayscale = Bump,
    Normal = 3,
    NormalMap = Normal,
    NORMAL_MAP = Normal,
    Rgb = Normal,
    Displacement = 4,
    DispMap = Displacement,
    DISPLACEMENT_MAP = Displacement,
    UpgradedGrayscaleToDisplacementHeight = 5,
    HeightMapTransparency = 6,
    Direct = 7,
    Noise = Bump,
    Slope = 9,
}

public enum SelectionStatusChange
{
    Select = 0,
    Change = 1,
    Deselect = 2,
}

public enum MouseButton
{
    Left = 0,
    Right = 1,
    Middle = 2,
}

public enum EntitySelectionTargetType
{
    None = 0,
    Entity = 1,
    Annotation = 2,
}

public enum GroupTranslationDirection
{
    None = 0,
    X = 1,
    Y = 2,
    Z = 3,
    XY = 4,
}




public enum MultiAssetPlacementAreaSelectionMethod
{
    Rectangle = 0,
    Brush = 1,
    SquareAroundCursor = 2,
}

public enum MultiAssetPlacementDistributionType
{
    Random = 0,
    Distributed = 1,
}

public enum EltadorInputDevice
{
    None = 0,
    Mouse = 1,
    Keyboard = 2,
    SpaceMouse = 3,
    Gamepad = 4,
    VrController = 5,
}

/// <summary>The family (class) of a model, which the renderer uses for visibility and effects.</summary>
public enum FamilyClass
{
    None = 0,
    Other = 1,
    Native = 2,
    NativeMasses = 3,
    NativeMassesEmbedded = 4,
    Asset = 5,
    Foliage = 6,
    Vegetation = Foliage,
    Furniture = 7,
    Template = 8,
    SiteContext = 9,
    FAMILY_CLASS_SITECONTEXT = SiteContext,
}

public enum PhysModelType { None, BoundingBox, CustomShape, triangles, Static, Terrain, Dynamic }
