// Stand-in for the renderer's API (Eltador.RendererApi): the nested structs and enums of the renderer's flat C API.
using GlmSharp;

namespace Eltador.RendererApi;

public static partial class EltadorAPI
{
    [Flags]
    public enum CameraFlags
    {
        None = 0,
        Camera_Pos = 1,
        Camera_Orientation = 2,
        ProjectionType = 4,
        TwoPoint = 8,
        Camera_OrthoWindow = 16,
        Fov = 32,
        FocalPoint = 64,
    }

    public enum ProjectionType
    {
        Mono = 0,
        Fisheye = 1,
        Orthographic = 2,
        Stereo = 3,
    }

    public enum FovType
    {
        Horizontal = 0,
        Vertical = 1,
    }

    public enum SunMode
    {
        SUN_MODE_INVALID = 0,
        SUN_MODE_DATE = 1,
        DATE = SUN_MODE_DATE,
        SUN_MODE_DIRECTION = 2,
        VECTOR = SUN_MODE_DIRECTION,
        Fixed = SUN_MODE_DIRECTION,
    }

    public enum EntityMouseInteractionMouseButton
    {
        None = 0,
        ENTITY_MOUSE_INTERACTION_MOUSE_BUTTON_LEFT = 1,
        Left = ENTITY_MOUSE_INTERACTION_MOUSE_BUTTON_LEFT,
        ENTITY_MOUSE_INTERACTION_MOUSE_BUTTON_RIGHT = 2,
        Right = ENTITY_MOUSE_INTERACTION_MOUSE_BUTTON_RIGHT,
        RIGHT = ENTITY_MOUSE_INTERACTION_MOUSE_BUTTON_RIGHT,
        Middle = 4,
    }

    public enum PlaceholderTransformationOperationChange
    {
        Begin = 0,
        End = 1,
        Cancel = 2,
    }

    /// <summary>Camera parameters; setting a field marks it active (ActiveFields), so only set fields are applied.</summary>
    public struct CameraParams
    {
        private vec3 _position;
        private quat _orientation;
        private vec4 _orthoWindow;
        private ProjectionType _projectionType;
        private bool _twoPoint;
        private float _fov;
        private FovType _fovType;
        private float _dofDistance;

        public CameraFlags ActiveFields { get; private set; }

        public vec3 Position { readonly get => _position; set { _position = value; ActiveFields |= CameraFlags.Camera_Pos; } }
        public quat Orientation { readonly get => _orientation; set { _orientation = value; ActiveFields |= CameraFlags.Camera_Orientation; } }
        public vec4 OrthoWindow { readonly get => _orthoWindow; set { _orthoWindow = value; ActiveFields |= CameraFlags.Camera_OrthoWindow; } }
        public ProjectionType ProjectionType { readonly get => _projectionType; set { _projectionType = value; ActiveFields |= CameraFlags.ProjectionType; } }
        public bool TwoPoint { readonly get => _twoPoint; set { _twoPoint = value; ActiveFields |= CameraFlags.TwoPoint; } }
        /// <summary>Field of view in radians.</summary>
        public float Fov { readonly get => _fov; set { _fov = value; ActiveFields |= CameraFlags.Fov; } }
        public FovType FovType { readonly get => _fovType; set { _fovType = value; ActiveFields |= CameraFlags.Fov; } }
        public float DofDistance { readonly get => _dofDistance; set { _dofDistance = value; ActiveFields |= CameraFlags.FocalPoint; } }

        /// <summary>Sets the field of view in degrees.</summary>
        public void SetFov(float degrees) => Fov = degrees * MathF.PI / 180f;

        public void SetFovType(FovType fovType) => FovType = fovType;

        public void ClearFields(CameraFlags fields) => ActiveFields &= ~fields;

        public static CameraParams CreateDefault() => new()
        {
            Position = new vec3(0, -10, 1.7f),
            Orientation = quat.Identity,
            ProjectionType = ProjectionType.Mono,
            Fov = 60f * MathF.PI / 180f,
            FovType = FovType.Vertical,
            DofDistance = 10f,
        };

        /// <summary>This camera with the active fields of the other one taken over.</summary>
        public readonly CameraParams MergeFrom(in CameraParams other)
        {
            var result = this;
            var f = other.ActiveFields;
            if (f.HasFlag(CameraFlags.Camera_Pos)) result.Position = other.Position;
            if (f.HasFlag(CameraFlags.Camera_Orientation)) result.Orientation = other.Orientation;
            if (f.HasFlag(CameraFlags.Camera_OrthoWindow)) result.OrthoWindow = other.OrthoWindow;
            if (f.HasFlag(CameraFlags.ProjectionType)) result.ProjectionType = other.ProjectionType;
            if (f.HasFlag(CameraFlags.TwoPoint)) result.TwoPoint = other.TwoPoint;
            if (f.HasFlag(CameraFlags.Fov)) { result.Fov = other.Fov; result.FovType = other.FovType; }
            if (f.HasFlag(CameraFlags.FocalPoint)) result.DofDistance = other.DofDistance;
            return result;
        }
    }

    public struct TimeData
    {
        public SunMode sunMode;
        public int day;
        public int month;
        public int year;
        public float hour;
        public float diffHoursToGMT;
        public float longitude;
        public float latitude;
        public float sunX;
        public float sunY;
        public float sunZ;
    }

    public struct EntityMouseInteractionParams
    {
        public EntityMouseInteractionMouseButton ClickedMouseButtons;
        public vec3 HitPosition;
    }

    public enum LightShape { PointSource = 1, LinearSource = 2, RectangularSource = 3, DiscSource = 4 }

    public enum LightDistribution { Sphere = 1, Matte = 2, Cone = 3, PhotometricWeb = 4 }

    public struct LightParams
    {
        public float x, y, z;
        public float red, green, blue, alpha;
        public LightShape lightShape;
        public LightDistribution lightDistribution;
        public float lightIntensity;
        public float[] rotation;
        public float shapeParam1;
        public float shapeParam2;
        public float beamAngle;
        public string lightProfilePath;
    }
}
