// Stand-in for the engine side of scriptable rendering (UnityEngine.Rendering): command buffers
// that record commands and run them in order when executed (plug-in events call the native
// function pointer; draws count into the bound colour target), the render context, the
// pipeline abstraction through which the engine renders cameras (RenderPipelineAsset creates a
// RenderPipeline whose Render the engine calls each frame), and the related value types.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21,
    }

    public enum TextureDimension
    {
        Unknown = -1,
        None = 0,
        Any = 1,
        Tex2D = 2,
        Tex3D = 3,
        Cube = 4,
        Tex2DArray = 5,
        CubeArray = 6,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }

    public enum RenderBufferLoadAction
    {
        Load = 0,
        Clear = 1,
        DontCare = 2,
    }

    public enum RenderBufferStoreAction
    {
        Store = 0,
        Resolve = 1,
        StoreAndResolve = 2,
        DontCare = 3,
    }

    public struct ShaderTagId : IEquatable<ShaderTagId>
    {
        public static readonly ShaderTagId none = default;

        public ShaderTagId(string name) { this.name = name; }

        /// <summary>Null for the empty tag id.</summary>
        public string name { get; }

        public bool Equals(ShaderTagId other) => name == other.name;
        public override bool Equals(object obj) => obj is ShaderTagId other && Equals(other);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public static bool operator ==(ShaderTagId a, ShaderTagId b) => a.Equals(b);
        public static bool operator !=(ShaderTagId a, ShaderTagId b) => !a.Equals(b);
        public override string ToString() => name;
    }

    public struct RenderTargetIdentifier
    {
        internal readonly Texture m_Texture;

        public RenderTargetIdentifier(Texture tex) { m_Texture = tex; }
    }

    public class CommandBuffer
    {
        private readonly List<Action<ExecutionState>> m_Commands = new();

        public string name { get; set; } = "Unnamed command buffer";

        public void Clear() => m_Commands.Clear();

        public void Release() => Clear();

        /// <summary>At execution calls the native <c>void fn(int eventId, void* data)</c>.</summary>
        public unsafe void IssuePluginEventAndData(IntPtr callback, int eventID, IntPtr data)
        {
            if (callback == IntPtr.Zero) throw new ArgumentException("null plug-in event callback", nameof(callback));
            m_Commands.Add(_ => ((delegate* unmanaged[Cdecl]<int, IntPtr, void>)callback)(eventID, data));
        }

        public void SetGlobalMatrix(int nameID, Matrix4x4 value) => m_Commands.Add(_ => Shader.SetGlobalMatrix(nameID, value));

        /// <summary>
        /// Only the colour target is recorded; the depth target is ignored, unlike Unity, which
        /// binds both.
        /// </summary>
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth)
        {
            m_Commands.Add(state => state.Color = color.m_Texture);
        }

        /// <summary>
        /// The load and store actions are ignored here, while Unity applies them to the bound
        /// target.
        /// </summary>
        public void SetRenderTarget(RenderTargetIdentifier rt, RenderBufferLoadAction loadAction, RenderBufferStoreAction storeAction)
        {
            m_Commands.Add(state => state.Color = rt.m_Texture);
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            // Records a command that does nothing, so no target is cleared, unlike Unity.
            m_Commands.Add(_ => { });
        }

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj)
        {
            // A no-op here, while Unity sets the view and projection matrices for later draws in
            // the buffer.
            m_Commands.Add(_ => { });
        }

        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass)
        {
            // No drawing happens: every argument is ignored and the command only adds one to the
            // DrawCount of the colour target bound earlier in the same execution, or does nothing
            // when none is bound.
            m_Commands.Add(state => state.Draw());
        }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass)
        {
            // Like DrawRenderer, this only counts a draw; the mesh, matrix, material, submesh and
            // pass are ignored.
            m_Commands.Add(state => state.Draw());
        }

        internal Action<ExecutionState>[] Snapshot() => m_Commands.ToArray();

        internal void Run() => ExecutionState.Run(Snapshot());

        internal sealed class ExecutionState
        {
            internal Texture Color;

            internal void Draw()
            {
                if (Color != null) Color.DrawCount++;
            }

            internal static void Run(IEnumerable<Action<ExecutionState>> commands)
            {
                var state = new ExecutionState();
                foreach (Action<ExecutionState> command in commands) command(state);
            }
        }
    }

    /// <summary>Queues command buffers for the frame; Submit runs them in order.</summary>
    public struct ScriptableRenderContext
    {
        private readonly List<Action<CommandBuffer.ExecutionState>> m_Queue;

        internal ScriptableRenderContext(bool create) { m_Queue = new List<Action<CommandBuffer.ExecutionState>>(); }

        /// <summary>Copies the buffer's current commands; the buffer may be cleared afterwards.</summary>
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer)
        {
            Queue.AddRange(commandBuffer.Snapshot());
        }

        public void Submit()
        {
            var commands = Queue.ToArray();
            Queue.Clear();
            CommandBuffer.ExecutionState.Run(commands);
        }

        private List<Action<CommandBuffer.ExecutionState>> Queue =>
            m_Queue ?? throw new InvalidOperationException("this ScriptableRenderContext was not created by the engine");
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
        protected internal abstract RenderPipeline CreatePipeline();
    }

    public abstract class RenderPipeline
    {
        public bool disposed { get; private set; }

        protected internal abstract void Render(ScriptableRenderContext context, List<Camera> cameras);

        protected static void BeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            RenderPipelineManager.RaiseBeginCameraRendering(context, camera);
        }

        protected static void EndCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            RenderPipelineManager.RaiseEndCameraRendering(context, camera);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        internal void Dispose()
        {
            Dispose(true);
            disposed = true;
        }
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        public static RenderPipeline currentPipeline { get; internal set; }

        internal static void RaiseBeginCameraRendering(ScriptableRenderContext context, Camera camera) =>
            beginCameraRendering?.Invoke(context, camera);

        internal static void RaiseEndCameraRendering(ScriptableRenderContext context, Camera camera) =>
            endCameraRendering?.Invoke(context, camera);
    }

    public static class GraphicsSettings
    {
        /// <summary>The pipeline the engine renders with; null renders nothing.</summary>
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }

        /// <summary>
        /// Always the default pipeline here, unlike Unity, where a pipeline set for the current
        /// quality level in QualitySettings takes precedence.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8_UNorm = 1,
        R8G8B8A8_UNorm = 4,
        R16G16_SFloat = 46,
        R16G16B16A16_SFloat = 48,
        D32_SFloat = 93,
    }

    public static class GraphicsFormatUtility
    {
        public static bool IsDepthFormat(GraphicsFormat format) => format == GraphicsFormat.D32_SFloat;
    }
}
