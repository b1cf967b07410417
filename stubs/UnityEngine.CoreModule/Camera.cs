// Stand-in for UnityEngine.Camera (and Canvas): view and projection matrices computed from the
// transform and the lens settings unless set explicitly; the pixel size is the target texture's,
// else the display's (EngineLoop.DisplayWidth x DisplayHeight).
namespace UnityEngine
{
    public enum CameraType
    {
        Game = 1,
        SceneView = 2,
        Preview = 4,
        VR = 8,
        Reflection = 16,
    }

    public class Camera : Behaviour
    {
        private float m_Aspect;
        private bool m_AspectSet;
        private Matrix4x4 m_Projection;
        private bool m_ProjectionSet;
        private Matrix4x4 m_WorldToCamera;
        private bool m_WorldToCameraSet;

        public int cullingMask { get; set; } = -1;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float fieldOfView { get; set; } = 60f;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool allowDynamicResolution { get; set; }
        public CameraType cameraType { get; set; } = CameraType.Game;

        /// <summary>
        /// There is no viewport rect here: the size is the whole target or display, where Unity
        /// scales pixelWidth and pixelHeight by the camera's rect.
        /// </summary>
        public int pixelWidth => targetTexture != null ? targetTexture.width : EngineLoop.DisplayWidth;
        public int pixelHeight => targetTexture != null ? targetTexture.height : EngineLoop.DisplayHeight;
        public Rect pixelRect => new(0f, 0f, pixelWidth, pixelHeight);

        public float aspect
        {
            get => m_AspectSet ? m_Aspect : (float)pixelWidth / pixelHeight;
            set { m_Aspect = value; m_AspectSet = true; }
        }

        /// <summary>World to view space: the camera at the origin looking down -z (no rotation here).</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (m_WorldToCameraSet) return m_WorldToCamera;
                Vector3 p = transform.position;
                Matrix4x4 view = Matrix4x4.identity;
                view.m22 = -1f;
                view.m03 = -p.x;
                view.m13 = -p.y;
                view.m23 = p.z;
                return view;
            }
            set { m_WorldToCamera = value; m_WorldToCameraSet = true; }
        }

        public Matrix4x4 projectionMatrix
        {
            get => m_ProjectionSet ? m_Projection : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set { m_Projection = value; m_ProjectionSet = true; }
        }
    }

    public class Canvas : Behaviour
    {
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t is not null; t = t.parent)
                    if (t.GetComponent<Canvas>() is { } canvas) root = canvas;
                return root;
            }
        }
    }
}
