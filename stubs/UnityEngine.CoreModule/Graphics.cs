// Stand-in for Unity's graphics objects: renderers, meshes, materials, shaders (a registry the
// game's stand-in fills by constructing them), textures and render textures (distinct fake
// native pointers; each counts the draws executed into it as a colour target).
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public enum VRTextureUsage
    {
        None = 0,
        OneEye = 1,
        TwoEyes = 2,
        DeviceSpecific = 3,
    }

    public enum MotionVectorGenerationMode
    {
        Camera = 0,
        Object = 1,
        ForceNoMotion = 2,
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;

        /// <summary>A copy of the material array, like the engine returns.</summary>
        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => new(m_Materials);
            set => m_Materials = value == null ? Array.Empty<Material>() : (Material[])value;
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private int[] m_Triangles = Array.Empty<int>();

        public Il2CppStructArray<Vector3> vertices
        {
            get => new(m_Vertices);
            set => m_Vertices = (Vector3[])value;
        }

        public Il2CppStructArray<int> triangles
        {
            get => new(m_Triangles);
            // Stored as given; Unity checks each index against the vertex count and recalculates
            // bounds when triangles are assigned, while here bounds keeps whatever was last set.
            set => m_Triangles = (int[])value;
        }

        public Bounds bounds { get; set; }
        public int subMeshCount { get; set; } = 1;
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new();
        private static readonly Dictionary<string, int> s_PropertyIds = new();
        private static readonly Dictionary<int, Matrix4x4> s_GlobalMatrices = new();

        private readonly HashSet<int> m_Properties = new();
        private readonly (string Name, string LightMode)[] m_Passes;

        /// <summary>
        /// Stand-in construction (real shaders are compiled assets): a named shader with its
        /// material properties and its passes (pass name, LightMode tag or null). Find returns it
        /// from then on.
        /// </summary>
        public Shader(string name, string[] properties, params (string Name, string LightMode)[] passes)
        {
            this.name = name;
            foreach (string property in properties) m_Properties.Add(PropertyToID(property));
            m_Passes = passes;
            lock (s_Shaders) s_Shaders[name] = this;
        }

        public int renderQueue { get; init; } = 2000;

        public int passCount => m_Passes.Length;

        public static Shader Find(string name)
        {
            lock (s_Shaders) return s_Shaders.TryGetValue(name, out Shader shader) && shader != null ? shader : null;
        }

        public static int PropertyToID(string name)
        {
            lock (s_PropertyIds)
            {
                if (!s_PropertyIds.TryGetValue(name, out int id))
                    s_PropertyIds[name] = id = s_PropertyIds.Count + 1;
                return id;
            }
        }

        public static Matrix4x4 GetGlobalMatrix(int nameID)
        {
            lock (s_GlobalMatrices) return s_GlobalMatrices.TryGetValue(nameID, out Matrix4x4 value) ? value : default;
        }

        internal static void SetGlobalMatrix(int nameID, Matrix4x4 value)
        {
            lock (s_GlobalMatrices) s_GlobalMatrices[nameID] = value;
        }

        /// <summary>The pass's value of the tag (only LightMode is known here); an empty tag id when absent.</summary>
        public ShaderTagId FindPassTagValue(int passIndex, ShaderTagId tagName)
        {
            if ((uint)passIndex >= (uint)m_Passes.Length) throw new ArgumentOutOfRangeException(nameof(passIndex));
            string value = tagName.name == "LightMode" ? m_Passes[passIndex].LightMode : null;
            return value == null ? default : new ShaderTagId(value);
        }

        internal int FindPass(string passName) =>
            Array.FindIndex(m_Passes, pass => string.Equals(pass.Name, passName, StringComparison.OrdinalIgnoreCase));

        internal bool HasProperty(int nameID) => m_Properties.Contains(nameID);
    }

    public class Material : Object
    {
        private readonly HashSet<string> m_DisabledPasses = new(StringComparer.OrdinalIgnoreCase);
        private List<string> m_Keywords = new();
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
        }

        public Shader shader { get; set; }

        /// <summary>-1 (the default) means the shader's queue.</summary>
        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : shader.renderQueue;
            set => m_RenderQueue = value;
        }

        public string[] shaderKeywords
        {
            get => m_Keywords.ToArray();
            set => m_Keywords = new List<string>(value ?? Array.Empty<string>());
        }

        public void EnableKeyword(string keyword)
        {
            if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);

        public bool HasProperty(string name) => shader.HasProperty(Shader.PropertyToID(name));

        /// <summary>The stand-in GPU draws nothing, so no property value is kept.</summary>
        public void SetFloat(string name, float value)
        {
        }

        /// <summary>
        /// Drops the colour as SetFloat drops its value; Unity keeps it on the material for later
        /// reads.
        /// </summary>
        public void SetColor(string name, Color value)
        {
        }

        public int FindPass(string passName) => shader.FindPass(passName);

        /// <summary>Passes are switched by their LightMode tag value.</summary>
        public bool GetShaderPassEnabled(string passName) => !m_DisabledPasses.Contains(passName);

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            if (enabled) m_DisabledPasses.Remove(passName);
            else m_DisabledPasses.Add(passName);
        }
    }

    public class Texture : Object
    {
        private static long s_NextNativePointer = 0x20000000;

        [NonSerialized] private IntPtr m_NativePointer;

        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>Stand-in counter: draws executed with this texture bound as the colour target.</summary>
        public int DrawCount { get; internal set; }

        public IntPtr GetNativeTexturePtr()
        {
            if (m_NativePointer == IntPtr.Zero)
                m_NativePointer = (IntPtr)System.Threading.Interlocked.Add(ref s_NextNativePointer, 0x1000);
            return m_NativePointer;
        }

        internal void ReleaseNative() => m_NativePointer = IntPtr.Zero;
    }

    public class RenderTexture : Texture
    {
        private RenderTextureDescriptor m_Descriptor;

        public RenderTexture(RenderTextureDescriptor desc)
        {
            m_Descriptor = desc;
        }

        public RenderTexture(int width, int height, int depth, GraphicsFormat format)
            : this(new RenderTextureDescriptor(width, height, format, depth))
        {
        }

        public RenderTextureDescriptor descriptor
        {
            get => m_Descriptor;
            set => m_Descriptor = value;
        }

        public override int width
        {
            get => m_Descriptor.width;
            // Changes the size even after Create, as the height setter does; Unity refuses to
            // resize a render texture that has already been created and logs an error.
            set => m_Descriptor.width = value;
        }

        public override int height
        {
            get => m_Descriptor.height;
            set => m_Descriptor.height = value;
        }

        public GraphicsFormat graphicsFormat => m_Descriptor.graphicsFormat;

        /// <summary>Allocates the texture; false for an empty size or a destroyed object.</summary>
        public bool Create()
        {
            if (m_Destroyed || width <= 0 || height <= 0) return false;
            GetNativeTexturePtr();
            return true;
        }

        public void Release()
        {
            ReleaseNative();
        }

        internal override void DestroyNow()
        {
            Release();
            base.DestroyNow();
        }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits)
        {
            this = default;
            this.width = width;
            this.height = height;
            graphicsFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            msaaSamples = 1;
            volumeDepth = 1;
            dimension = TextureDimension.Tex2D;
            autoGenerateMips = true;
        }

        public int width { get; set; }
        public int height { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public int depthBufferBits { get; set; }
        public GraphicsFormat depthStencilFormat { get; set; }
        public int msaaSamples { get; set; }
        public int volumeDepth { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool bindMS { get; set; }
        public bool sRGB { get; set; }
        public TextureDimension dimension { get; set; }
        public VRTextureUsage vrUsage { get; set; }
    }

    public static class Graphics
    {
        /// <summary>Executes the buffer's recorded commands now, in order.</summary>
        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer.Run();
    }
}
