/*
 * Declares the VR frame-generation entry points of BigScale.Native and a Status struct that
 * GetStatus fills by reference. VerifyLayout performs the same ABI, size and per-field offset
 * checks as NativeFg, written inline for this single struct, and returns the first mismatch as
 * text or null.
 */
using System.Runtime.InteropServices;

namespace BigScale;

internal static class NativeVrFg
{
    /// <summary>
    /// Versioned separately from NativeFg.AbiVersion; each is compared only with its own native
    /// getter.
    /// </summary>
    internal const uint AbiVersion = 1;
    internal static readonly int StatusSize = Marshal.SizeOf<Status>();
    /// <summary>
    /// Lists every Status field in declaration order, so here each field's offset is checked
    /// individually.
    /// </summary>
    internal static readonly string[] StatusFieldOrder =
    [
        "Abi", "Size", "State", "LastResult", "DisplayHz", "MotionSmoothing",
        "RealFrames", "GeneratedFrames", "RepeatedSlots", "DroppedFrames",
        "PacingTimeouts", "Reason"
    ];
    /// <summary>
    /// Values compared against Status.State; zero is not among these constants.
    /// </summary>
    internal const int StateWaiting = 1;
    internal const int StateActive = 2;
    internal const int StateUnsupported = 3;
    internal const int StateFaulted = 4;

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_VRFG_GetAbiVersion", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint GetAbiVersion();

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_VRFG_GetStatusSize", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint GetStatusSize();

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_VRFG_GetStatusLayout", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint GetStatusLayout([Out] uint[] offsets, uint count);

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_VRFG_Configure", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int Configure(int enabled);

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_VRFG_GetStatus", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int GetStatus(ref Status status);

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_VRFG_Shutdown", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void Shutdown();

    /// <summary>
    /// Stops at the first failed check; the ABI and size getters are called again only to format
    /// the message.
    /// </summary>
    internal static string? VerifyLayout()
    {
        if (GetAbiVersion() != AbiVersion)
        {
            return $"VRFG native ABI {GetAbiVersion()} does not match managed ABI {AbiVersion}";
        }
        if (GetStatusSize() != StatusSize)
        {
            return $"VRFG status size mismatch: native {GetStatusSize()} managed {StatusSize}";
        }
        uint[] native = new uint[StatusFieldOrder.Length];
        uint count = GetStatusLayout(native, (uint)native.Length);
        // Checked before the loop so that unfilled zero slots are never compared as real offsets.
        if (count != StatusFieldOrder.Length)
        {
            return $"VRFG status field count mismatch: native {count} managed {StatusFieldOrder.Length}";
        }
        for (int i = 0; i < StatusFieldOrder.Length; i++)
        {
            // Marshal.OffsetOf throws ArgumentException if a listed name is not a Status field.
            long managed = Marshal.OffsetOf<Status>(StatusFieldOrder[i]).ToInt64();
            if (managed != native[i])
            {
                return $"VRFG status field '{StatusFieldOrder[i]}' offset mismatch: native {native[i]} " +
                    $"managed {managed}";
            }
        }
        return null;
    }

    /// <summary>
    /// Six 4-byte fields end at 24, which is already 8-aligned, so RealFrames needs no padding; the
    /// five counters end at 64, where Reason starts, for 320 bytes total.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal unsafe struct Status
    {
        public uint Abi;
        public uint Size;
        public int State;
        public int LastResult;
        public float DisplayHz;
        public uint MotionSmoothing;
        public ulong RealFrames;
        public ulong GeneratedFrames;
        public ulong RepeatedSlots;
        public ulong DroppedFrames;
        public ulong PacingTimeouts;
        public fixed byte Reason[256];

        /// <summary>
        /// Decodes up to the first zero byte within 256, giving "" for a leading zero, the same way
        /// as NativeFg.Status.ReasonText.
        /// </summary>
        internal string ReasonText()
        {
            fixed (byte* bytes = Reason)
            {
                int count = 0;
                while (count < 256 && bytes[count] != 0) count++;
                return count == 0 ? "" : System.Text.Encoding.UTF8.GetString(bytes, count);
            }
        }
    }
}
