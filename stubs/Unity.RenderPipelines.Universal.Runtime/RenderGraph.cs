// Stand-in for the render graph of Unity's Scriptable Render Pipeline core (RenderGraphModule):
// passes are recorded with their pass data, the textures they read and write and a render
// function; disposing the builder commits the pass. Execution culls the passes whose results
// nothing uses (unless culling was disabled), allocates the textures the graph created (reused
// between frames through a pool), runs every remaining pass's function in order with one
// command buffer, then takes the created textures back.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.XR;

namespace UnityEngine.Rendering.RenderGraphModule
{
    [Flags]
    public enum AccessFlags
    {
        None = 0,
        Read = 1,
        Write = 2,
        ReadWrite = Read | Write,
    }

    /// <summary>Describes a texture the graph creates.</summary>
    public class TextureDesc : Il2CppSystem.Object
    {
        public int width;
        public int height;
        public int slices = 1;
        public TextureDimension dimension = TextureDimension.Tex2D;
        public GraphicsFormat format;
        public DepthBits depthBufferBits;
        public MSAASamples msaaSamples = MSAASamples.None;
        public FilterMode filterMode = FilterMode.Point;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        public bool clearBuffer = true;
        public Color clearColor = Color.clear;
        public bool useMipMap;
        public bool enableRandomWrite;
        public string name = string.Empty;

        /// <summary>An XR-ready texture is a two-slice array while an XR device renders.</summary>
        public TextureDesc(int width, int height, bool dynamicResolution = false, bool xrReady = false)
        {
            this.width = width;
            this.height = height;
            if (xrReady && XRSettings.isDeviceActive)
            {
                slices = 2;
                dimension = TextureDimension.Tex2DArray;
            }
        }

        internal TextureDesc(TextureDesc other) : this(other.width, other.height)
        {
            slices = other.slices;
            dimension = other.dimension;
            format = other.format;
            depthBufferBits = other.depthBufferBits;
            msaaSamples = other.msaaSamples;
            filterMode = other.filterMode;
            wrapMode = other.wrapMode;
            clearBuffer = other.clearBuffer;
            clearColor = other.clearColor;
            useMipMap = other.useMipMap;
            enableRandomWrite = other.enableRandomWrite;
            name = other.name;
        }

        internal bool IsDepth => GraphicsFormatUtility.IsDepthFormat(format) || (format == GraphicsFormat.None && depthBufferBits != DepthBits.None);

        internal (int, int, int, TextureDimension, GraphicsFormat, DepthBits, MSAASamples, bool, bool) PoolKey =>
            (width, height, slices, dimension, format, depthBufferBits, msaaSamples, useMipMap, enableRandomWrite);
    }

    /// <summary>A texture known to the graph: created by it, or imported.</summary>
    internal sealed class TextureResource
    {
        internal TextureDesc Desc;
        internal RTHandle Imported;
        internal RenderTexture Backbuffer;
        internal RenderTexture Allocated;

        internal bool IsImported => Imported != null || Backbuffer != null;

        /// <summary>The render texture behind the resource; created ones exist only while the graph executes.</summary>
        internal RenderTexture Resolve()
        {
            if (Backbuffer != null) return Backbuffer;
            if (Imported != null)
                return Imported.rt ?? throw new InvalidOperationException("the imported RTHandle was released");
            return Allocated ?? throw new InvalidOperationException(
                $"texture '{Desc.name}' is only allocated while the render graph executes");
        }
    }

    /// <summary>A texture of the graph being recorded; the null handle refers to none.</summary>
    public struct TextureHandle : IEquatable<TextureHandle>
    {
        internal readonly TextureResource m_Resource;

        internal TextureHandle(TextureResource resource)
        {
            m_Resource = resource;
        }

        public static TextureHandle nullHandle => default;

        public bool IsValid() => m_Resource != null;

        /// <summary>True for the back buffer the graph imported for the screen.</summary>
        public bool IsBuiltin() => m_Resource?.Backbuffer != null;

        public TextureDesc GetDescriptor(RenderGraph renderGraph) => renderGraph.GetTextureDesc(this);

        public bool Equals(TextureHandle other) => ReferenceEquals(m_Resource, other.m_Resource);
        public override bool Equals(object obj) => obj is TextureHandle other && Equals(other);
        public override int GetHashCode() => m_Resource?.GetHashCode() ?? 0;
        public static bool operator ==(TextureHandle a, TextureHandle b) => a.Equals(b);
        public static bool operator !=(TextureHandle a, TextureHandle b) => !a.Equals(b);

        public static implicit operator RenderTexture(TextureHandle texture) => texture.m_Resource?.Resolve();
        public static implicit operator Texture(TextureHandle texture) => texture.m_Resource?.Resolve();
        public static implicit operator RenderTargetIdentifier(TextureHandle texture) => new(texture.m_Resource?.Resolve());
    }

    /// <summary>A render function; converts from a managed delegate like the interop's delegates do.</summary>
    public class BaseRenderFunc<PassData, GraphContext> : Il2CppSystem.Object
    {
        private readonly Action<PassData, GraphContext> m_Action;

        private BaseRenderFunc(Action<PassData, GraphContext> action)
        {
            m_Action = action;
        }

        public void Invoke(PassData data, GraphContext context) => m_Action(data, context);

        public static implicit operator BaseRenderFunc<PassData, GraphContext>(Action<PassData, GraphContext> action) =>
            action == null ? null : new BaseRenderFunc<PassData, GraphContext>(action);
    }

    /// <summary>What an unsafe pass's render function gets: the command buffer of the execution.</summary>
    public class UnsafeGraphContext : Il2CppSystem.Object
    {
        public UnsafeCommandBuffer cmd;
    }

    internal sealed class RenderGraphPass
    {
        internal readonly string Name;
        internal readonly object Data;
        internal readonly List<TextureResource> Reads = new();
        internal readonly List<TextureResource> Writes = new();
        internal bool AllowCulling = true;
        internal bool AllowGlobalState;
        internal Action<object, UnsafeGraphContext> Function;
        internal bool Culled;

        internal RenderGraphPass(string name, object data)
        {
            Name = name;
            Data = data;
        }
    }

    /// <summary>Builder of a pass (interface in Unity, a class in the interop layer).</summary>
    public class IBaseRenderGraphBuilder : Il2CppSystem.IDisposable
    {
        internal readonly RenderGraph m_Graph;
        internal readonly RenderGraphPass m_Pass;
        private bool m_Disposed;

        internal IBaseRenderGraphBuilder(RenderGraph graph, RenderGraphPass pass)
        {
            m_Graph = graph;
            m_Pass = pass;
        }

        /// <summary>Declares the pass's access to the texture; the null handle declares nothing.</summary>
        public void UseTexture(ref TextureHandle input, AccessFlags flags)
        {
            if (!input.IsValid()) return;
            if ((flags & AccessFlags.Read) != 0) m_Pass.Reads.Add(input.m_Resource);
            if ((flags & AccessFlags.Write) != 0) m_Pass.Writes.Add(input.m_Resource);
        }

        public void AllowPassCulling(bool value) => m_Pass.AllowCulling = value;

        public void AllowGlobalStateModification(bool value) => m_Pass.AllowGlobalState = value;

        /// <summary>Commits the pass to the graph (once).</summary>
        public override void Dispose()
        {
            if (m_Disposed) return;
            m_Disposed = true;
            m_Graph.Commit(m_Pass);
        }
    }

    public class IUnsafeRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        internal IUnsafeRenderGraphBuilder(RenderGraph graph, RenderGraphPass pass) : base(graph, pass)
        {
        }

        public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, UnsafeGraphContext> renderFunc) where PassData : class, new()
        {
            m_Pass.Function = renderFunc == null ? null : (data, context) => renderFunc.Invoke((PassData)data, context);
        }
    }

    public class RenderGraph : Il2CppSystem.Object
    {
        /// <summary>Pooled textures unused for this many frames are destroyed.</summary>
        private const int PoolFrames = 8;

        private readonly List<RenderGraphPass> m_Passes = new();
        private readonly List<TextureResource> m_Created = new();
        private readonly Dictionary<Type, Stack<object>> m_DataPool = new();
        private readonly Dictionary<(int, int, int, TextureDimension, GraphicsFormat, DepthBits, MSAASamples, bool, bool), List<(RenderTexture Texture, int Frame)>> m_TexturePool = new();

        public RenderGraph(string name = "RenderGraph")
        {
            this.name = name;
        }

        public string name { get; }

        /// <summary>
        /// Starts a pass; its data object comes from a pool, so it may carry values of an earlier
        /// pass of the same type. Disposing the builder commits the pass.
        /// </summary>
        public IUnsafeRenderGraphBuilder AddUnsafePass<PassData>(string passName, out PassData passData, string file = "", int line = 0)
            where PassData : class, new()
        {
            passData = m_DataPool.TryGetValue(typeof(PassData), out Stack<object> pool) && pool.Count > 0
                ? (PassData)pool.Pop()
                : new PassData();
            return new IUnsafeRenderGraphBuilder(this, new RenderGraphPass(passName, passData));
        }

        public TextureHandle CreateTexture(ref TextureDesc desc)
        {
            if (desc == null) throw new ArgumentNullException(nameof(desc));
            if (desc.width <= 0 || desc.height <= 0 || desc.slices <= 0)
                throw new ArgumentException($"texture '{desc.name}' has an empty size {desc.width}x{desc.height}x{desc.slices}");
            var resource = new TextureResource { Desc = new TextureDesc(desc) };
            m_Created.Add(resource);
            return new TextureHandle(resource);
        }

        public TextureHandle ImportTexture(RTHandle rt)
        {
            if (rt?.rt == null) throw new ArgumentException("cannot import a released or empty RTHandle");
            return new TextureHandle(new TextureResource { Imported = rt });
        }

        /// <summary>The screen's back buffer (or an XR eye texture), seen as a built-in texture.</summary>
        internal TextureHandle ImportBackbuffer(RenderTexture target) =>
            new(new TextureResource { Backbuffer = target });

        internal TextureDesc GetTextureDesc(TextureHandle handle)
        {
            TextureResource resource = handle.m_Resource ?? throw new ArgumentException("the null texture handle has no descriptor");
            if (resource.Desc != null) return new TextureDesc(resource.Desc);
            RenderTexture rt = resource.Resolve();
            RenderTextureDescriptor d = rt.descriptor;
            return new TextureDesc(d.width, d.height)
            {
                slices = d.volumeDepth,
                dimension = d.dimension,
                format = d.graphicsFormat,
                msaaSamples = (MSAASamples)Math.Max(1, d.msaaSamples),
                useMipMap = d.useMipMap,
                enableRandomWrite = d.enableRandomWrite,
                filterMode = rt.filterMode,
                wrapMode = rt.wrapMode,
                clearBuffer = false,
                name = rt.name,
            };
        }

        internal void Commit(RenderGraphPass pass) => m_Passes.Add(pass);

        /// <summary>Drops whatever an earlier, failed recording left behind.</summary>
        internal void BeginRecording()
        {
            ReleaseFrame();
        }

        /// <summary>
        /// Culls, allocates and runs the recorded passes into <paramref name="cmd" />; returns the
        /// names of the passes whose function ran, in order. A throwing function ends the execution
        /// like Unity's "Render Graph Execution error".
        /// </summary>
        internal List<string> Execute(CommandBuffer cmd)
        {
            var executed = new List<string>();
            try
            {
                Cull();
                Allocate(cmd);
                var context = new UnsafeGraphContext { cmd = new UnsafeCommandBuffer(cmd) };
                foreach (RenderGraphPass pass in m_Passes)
                {
                    if (pass.Culled) continue;
                    pass.Function?.Invoke(pass.Data, context);
                    executed.Add(pass.Name);
                }
            }
            catch (Exception error)
            {
                Console.Error.WriteLine($"Render Graph Execution error\n{error}");
            }
            finally
            {
                ReleaseFrame();
            }
            return executed;
        }

        /// <summary>
        /// Walking back from the last pass: a pass stays when it may not be culled, or writes an
        /// imported texture or one a later remaining pass reads.
        /// </summary>
        private void Cull()
        {
            var needed = new HashSet<TextureResource>();
            for (int i = m_Passes.Count - 1; i >= 0; i--)
            {
                RenderGraphPass pass = m_Passes[i];
                bool keep = !pass.AllowCulling;
                foreach (TextureResource written in pass.Writes)
                    keep |= written.IsImported || needed.Contains(written);
                pass.Culled = !keep;
                if (keep) needed.UnionWith(pass.Reads);
            }
        }

        private void Allocate(CommandBuffer cmd)
        {
            int frame = Time.frameCount;
            foreach (TextureResource resource in m_Created)
            {
                TextureDesc desc = resource.Desc;
                if (m_TexturePool.TryGetValue(desc.PoolKey, out var pooled) && pooled.Count > 0)
                {
                    resource.Allocated = pooled[pooled.Count - 1].Texture;
                    pooled.RemoveAt(pooled.Count - 1);
                }
                else
                {
                    var descriptor = new RenderTextureDescriptor(desc.width, desc.height,
                        desc.IsDepth ? GraphicsFormat.None : desc.format, (int)desc.depthBufferBits)
                    {
                        volumeDepth = desc.slices,
                        dimension = desc.dimension,
                        msaaSamples = (int)desc.msaaSamples,
                        useMipMap = desc.useMipMap,
                        autoGenerateMips = false,
                        enableRandomWrite = desc.enableRandomWrite,
                        depthStencilFormat = desc.IsDepth ? desc.format : GraphicsFormat.None,
                    };
                    resource.Allocated = new RenderTexture(descriptor);
                    resource.Allocated.Create();
                }
                resource.Allocated.name = desc.name;
                resource.Allocated.filterMode = desc.filterMode;
                resource.Allocated.wrapMode = desc.wrapMode;
                if (desc.clearBuffer)
                {
                    cmd.SetRenderTarget(new RenderTargetIdentifier(resource.Allocated), RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store);
                    cmd.ClearRenderTarget(desc.IsDepth, !desc.IsDepth, desc.clearColor);
                }
            }
            // Textures nobody took for a while go.
            foreach (var pooled in m_TexturePool.Values)
            {
                for (int i = pooled.Count - 1; i >= 0; i--)
                {
                    if (frame - pooled[i].Frame <= PoolFrames) continue;
                    Object.Destroy(pooled[i].Texture);
                    pooled.RemoveAt(i);
                }
            }
        }

        private void ReleaseFrame()
        {
            int frame = Time.frameCount;
            foreach (TextureResource resource in m_Created)
            {
                if (resource.Allocated == null) continue;
                if (!m_TexturePool.TryGetValue(resource.Desc.PoolKey, out var pooled))
                    m_TexturePool[resource.Desc.PoolKey] = pooled = new List<(RenderTexture, int)>();
                pooled.Add((resource.Allocated, frame));
                resource.Allocated = null;
            }
            m_Created.Clear();
            foreach (RenderGraphPass pass in m_Passes)
            {
                if (!m_DataPool.TryGetValue(pass.Data.GetType(), out Stack<object> pool))
                    m_DataPool[pass.Data.GetType()] = pool = new Stack<object>();
                pool.Push(pass.Data);
            }
            m_Passes.Clear();
        }

        /// <summary>Destroys the pooled textures (the pipeline is going away).</summary>
        internal void Cleanup()
        {
            ReleaseFrame();
            foreach (var pooled in m_TexturePool.Values)
                foreach ((RenderTexture texture, int _) in pooled) Object.Destroy(texture);
            m_TexturePool.Clear();
        }
    }
}
