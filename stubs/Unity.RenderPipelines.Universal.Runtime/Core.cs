// Stand-in for the helpers of Unity's Scriptable Render Pipeline core (UnityEngine.Rendering):
// the command buffer a render-graph pass records into, RTHandles wrapping render textures, the
// per-camera frame data container, keyword helpers, the lens-flare registry, HDR output
// operations and the small enums the render graph's texture descriptions use.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum DepthBits
    {
        None = 0,
        Depth8 = 8,
        Depth16 = 16,
        Depth24 = 24,
        Depth32 = 32,
    }

    public enum MSAASamples
    {
        None = 1,
        MSAA2x = 2,
        MSAA4x = 4,
        MSAA8x = 8,
    }

    public enum ColorGamut
    {
        sRGB = 0,
        Rec709 = 1,
        Rec2020 = 2,
    }

    /// <summary>The command buffer an unsafe render-graph pass records into; it wraps a CommandBuffer.</summary>
    public class UnsafeCommandBuffer : Il2CppSystem.Object
    {
        internal readonly CommandBuffer m_WrappedCommandBuffer;

        internal UnsafeCommandBuffer(CommandBuffer wrapped)
        {
            m_WrappedCommandBuffer = wrapped;
        }

        public void SetRenderTarget(RenderTargetIdentifier rt, RenderBufferLoadAction loadAction, RenderBufferStoreAction storeAction)
        {
            m_WrappedCommandBuffer.SetRenderTarget(rt, loadAction, storeAction);
        }
    }

    public static class CommandBufferHelpers
    {
        public static CommandBuffer GetNativeCommandBuffer(UnsafeCommandBuffer baseBuffer) => baseBuffer.m_WrappedCommandBuffer;
    }

    /// <summary>A handle on a render texture the caller allocated (RTHandles.Alloc).</summary>
    public class RTHandle : Il2CppSystem.Object
    {
        internal RTHandle(RenderTexture rt)
        {
            this.rt = rt;
        }

        /// <summary>Null once released.</summary>
        public RenderTexture rt { get; private set; }

        public string name => rt != null ? rt.name : string.Empty;

        /// <summary>Drops the handle; the texture itself stays with whoever created it.</summary>
        public void Release() => rt = null;
    }

    public static class RTHandles
    {
        public static RTHandle Alloc(RenderTexture tex) => new(tex ?? throw new ArgumentNullException(nameof(tex)));
    }

    /// <summary>One kind of per-frame data kept in a ContextContainer.</summary>
    public abstract class ContextItem : Il2CppSystem.Object
    {
    }

    /// <summary>The frame data of the camera being rendered, one item per type.</summary>
    public class ContextContainer : Il2CppSystem.Object
    {
        private readonly Dictionary<Type, ContextItem> m_Items = new();

        /// <summary>The item of type T; throws when the renderer did not create one for this camera.</summary>
        public T Get<T>() where T : ContextItem, new()
        {
            if (m_Items.TryGetValue(typeof(T), out ContextItem item)) return (T)item;
            throw new InvalidOperationException($"Type {typeof(T).FullName} has not been created yet.");
        }

        /// <summary>A fresh item of type T, replacing the one of an earlier camera.</summary>
        internal T Create<T>() where T : ContextItem, new()
        {
            var item = new T();
            m_Items[typeof(T)] = item;
            return item;
        }

        internal void Clear() => m_Items.Clear();
    }

    public static class CoreUtils
    {
        public static void SetKeyword(Material material, string keyword, bool state)
        {
            if (state) material.EnableKeyword(keyword);
            else material.DisableKeyword(keyword);
        }
    }

    /// <summary>Registry of the data-driven lens flares in the scene; none exist in this world.</summary>
    public sealed class LensFlareCommonSRP
    {
        private static LensFlareCommonSRP s_Instance;
        private readonly List<Object> m_Data = new();

        public static LensFlareCommonSRP Instance => s_Instance ??= new LensFlareCommonSRP();

        public bool IsEmpty() => m_Data.Count == 0;
    }

    public static class HDROutputUtils
    {
        [Flags]
        public enum Operation
        {
            None = 0,
            ColorConversion = 1,
            ColorEncoding = 2,
        }

        /// <summary>What an HDR display reports; no display of the game outputs HDR.</summary>
        public struct HDRDisplayInformation
        {
        }
    }
}
