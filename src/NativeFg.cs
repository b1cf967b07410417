/*
 * Declares the managed side of the frame-generation interop with BigScale.Native: the entry
 * points, plus the Config, Frame and Status structs that Configure, SubmitFrame and GetStatus pass
 * by reference as raw memory. VerifyLayout compares the native ABI number, the three struct sizes
 * and each listed field offset with the managed layout, and returns the first mismatch as text or
 * null when all agree. The field-order arrays tie the two sides together by name and by position,
 * so a field added, moved or renamed in a struct must also change the matching array and the
 * native layout.
 */
using System;
using System.Runtime.InteropServices;

namespace BigScale;

internal static class NativeFg
{
    /// <summary>
    /// Compared with the native GetAbiVersion first in VerifyLayout; a layout change that keeps
    /// this number still fails the size or offset checks that follow.
    /// </summary>
    internal const uint AbiVersion = 7;
    internal const uint FamilyUnused = 0;
    internal const uint FamilyNormal = 1;
    internal const uint FamilyAnr = 2;
    internal const uint FamilyStreamline = 3;
    /// <summary>
    /// Bit values for Frame.Flags; each is a distinct power of two (1, 2, 4), so they combine with
    /// bitwise OR.
    /// </summary>
    internal const uint FlagReversedDepth = 1u;
    internal const uint FlagReset = 2u;
    internal const uint FlagBoundRenderTarget = 4u;
    /// <summary>
    /// Computed once from the marshalled layouts, Pack padding included, and compared with the
    /// native size getters in VerifyLayout.
    /// </summary>
    internal static readonly int ConfigSize = Marshal.SizeOf<Config>();
    internal static readonly int FrameSize = Marshal.SizeOf<Frame>();
    internal static readonly int StatusSize = Marshal.SizeOf<Status>();
    /// <summary>
    /// Names in the order the native layout getter writes offsets; each must exactly match a Config
    /// field, because Marshal.OffsetOf looks fields up by name and throws ArgumentException for an
    /// unknown one.
    /// </summary>
    internal static readonly string[] ConfigFieldOrder =
    [
        "Abi", "Size", "Provider", "Generation", "PrimaryCameraId",
        "PrimaryHistoryEpoch", "CaptureReady", "XrActive", "MenuVisible", "Multiplier"
    ];
    /// <summary>
    /// Each fixed-size array such as CameraPosition is one entry, so offsets inside it are covered
    /// only by the next field's offset and the total size check.
    /// </summary>
    internal static readonly string[] FrameFieldOrder =
    [
        "Abi", "Size", "Generation", "SlotTag", "CameraId", "HistoryEpoch",
        "FrameIndex", "RenderWidth", "RenderHeight", "OutputWidth", "OutputHeight",
        "Flags", "JitterX", "JitterY", "DeltaMilliseconds", "CameraNear", "CameraFar",
        "VerticalFovRadians", "Aspect", "CameraPosition", "CameraUp",
        "CameraRight", "CameraForward", "CurrentView", "CurrentProjection",
        "PreviousView", "PreviousProjection", "Depth", "Motion", "PresentId",
        "MotionWidth", "MotionHeight", "Hudless"
    ];
    /// <summary>
    /// Ends at Retirement0, so Retirement1 through Retirement7 are checked only through StatusSize.
    /// </summary>
    internal static readonly string[] StatusFieldOrder =
    [
        "Abi", "Size", "State", "RequestedProvider", "ActiveProvider",
        "Generation", "LastResult", "LastSourceFrame", "ParentHwnd",
        "RenderedPresents", "GeneratedPresents", "ActiveMultiplier",
        "MaxMultiplier", "RestartRequired", "ProcessFamily", "Reason",
        "RetirementCount", "Reserved", "Retirement0"
    ];

    /// <summary>
    /// Private because within this class only VerifyLayout uses these version, size and layout
    /// getters.
    /// </summary>
    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_FG_GetAbiVersion", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint GetAbiVersion();

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_FG_GetFrameSize", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint GetFrameSize();

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_FG_GetConfigSize", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint GetConfigSize();

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_FG_GetStatusSize", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint GetStatusSize();

    /// <summary>
    /// Called with an offsets buffer and its length; the returned count is compared with the
    /// managed field count before any offset is read.
    /// </summary>
    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_FG_GetConfigLayout", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint GetConfigLayout(
        [Out] uint[] offsets,
        uint count);

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_FG_GetFrameLayout", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint GetFrameLayout(
        [Out] uint[] offsets,
        uint count);

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_FG_GetStatusLayout", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint GetStatusLayout(
        [Out] uint[] offsets,
        uint count);

    /// <summary>
    /// Passing by ref hands the native side a pointer to the caller's struct, so its layout must
    /// match what VerifyLayout checked.
    /// </summary>
    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_FG_Configure", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int Configure(ref Config config);

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_FG_GetStatus", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int GetStatus(ref Status status);

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_FG_GetGameWindow", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint GetGameWindow();

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_FG_CreatePresenterWindow", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int CreatePresenterWindow(nint parent);

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_FG_GetRenderEvent", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint GetRenderEvent();

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_FG_SubmitFrame", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint SubmitFrame(ref Frame frame);

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_FG_BeginFrame", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void BeginFrame(ulong presentId);

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_FG_EndSimulation", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void EndSimulation(ulong presentId);

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_FG_SetPresenterVisible", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int SetPresenterVisible(int visible);

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_FG_AckCaptures", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void AckCaptures(uint throughSequence);

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_FG_RequestCapture", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int RequestCapture(uint pairs);

    [DllImport("BigScale.Native", EntryPoint = "BIGSCALE_FG_Shutdown", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void Shutdown();

    /// <summary>
    /// Checks run in order: ABI, then the three sizes, then per-field offsets for Config, Frame and
    /// Status, stopping at the first failure. The native getter is called a second time only to
    /// build the error text.
    /// </summary>
    internal static string? VerifyLayout()
    {
        if (GetAbiVersion() != AbiVersion)
        {
            return $"FG native ABI {GetAbiVersion()} does not match managed ABI {AbiVersion}";
        }
        if (GetConfigSize() != ConfigSize)
        {
            return $"FG config size mismatch: native {GetConfigSize()} managed {ConfigSize}";
        }
        if (GetFrameSize() != FrameSize)
        {
            return $"FG frame size mismatch: native {GetFrameSize()} managed {FrameSize}";
        }
        if (GetStatusSize() != StatusSize)
        {
            return $"FG status size mismatch: native {GetStatusSize()} managed {StatusSize}";
        }
        // Each lambda binds Marshal.OffsetOf to one struct type, so the shared Verify can walk any
        // of the three name arrays.
        string? result = Verify("Config", ConfigFieldOrder, GetConfigLayout,
            static name => Marshal.OffsetOf<Config>(name).ToInt64());
        if (result is not null)
        {
            return result;
        }
        result = Verify("Frame", FrameFieldOrder, GetFrameLayout,
            static name => Marshal.OffsetOf<Frame>(name).ToInt64());
        if (result is not null)
        {
            return result;
        }
        return Verify("Status", StatusFieldOrder, GetStatusLayout,
            static name => Marshal.OffsetOf<Status>(name).ToInt64());
    }

    /// <summary>
    /// Allocates one slot per managed name, lets the native reader fill them, and compares offsets
    /// pairwise by index, so order matters as well as the set of names. Example: if the native
    /// Config layout returns 10 and its fourth offset differs, the message names 'Generation'.
    /// </summary>
    private static string? Verify(
        string label,
        string[] order,
        LayoutReader reader,
        Func<string, long> offset)
    {
        uint[] native = new uint[order.Length];
        uint count = reader(native, (uint)native.Length);
        // Checked before the loop so that if the reader reports fewer fields, the unfilled zero
        // slots are never compared as real offsets.
        if (count != order.Length)
        {
            return $"FG {label} field count mismatch: native {count} managed {order.Length}";
        }
        for (int i = 0; i < order.Length; i++)
        {
            long managed = offset(order[i]);
            // managed is a long and native[i] a uint; the uint widens for the comparison, so no
            // value is truncated.
            if (managed != native[i])
            {
                return $"FG {label} field '{order[i]}' offset mismatch: native {native[i]} managed {managed}";
            }
        }
        return null;
    }

    /// <summary>
    /// Has the same shape as the three native layout getters, so they can be passed to Verify as
    /// method groups.
    /// </summary>
    private delegate uint LayoutReader(uint[] offsets, uint count);

    /// <summary>
    /// Ten 4-byte fields with 4-byte alignment, so no padding is inserted and the marshalled size
    /// is 40 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct Config
    {
        public uint Abi;
        public uint Size;
        public int Provider;
        public uint Generation;
        public int PrimaryCameraId;
        public int PrimaryHistoryEpoch;
        public int CaptureReady;
        public int XrActive;
        public int MenuVisible;
        public uint Multiplier;
    }

    /// <summary>
    /// Twelve 4-byte integers and seven floats put CameraPosition at byte 76; four 3-float vectors
    /// (48 bytes) and four 16-float matrices (256 bytes) bring the next free byte to 380.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal unsafe struct Frame
    {
        public uint Abi;
        public uint Size;
        public uint Generation;
        public uint SlotTag;
        public int CameraId;
        public int HistoryEpoch;
        public int FrameIndex;
        public int RenderWidth;
        public int RenderHeight;
        public int OutputWidth;
        public int OutputHeight;
        public uint Flags;
        public float JitterX;
        public float JitterY;
        public float DeltaMilliseconds;
        public float CameraNear;
        public float CameraFar;
        public float VerticalFovRadians;
        public float Aspect;
        public fixed float CameraPosition[3];
        public fixed float CameraUp[3];
        public fixed float CameraRight[3];
        public fixed float CameraForward[3];
        public fixed float CurrentView[16];
        public fixed float CurrentProjection[16];
        public fixed float PreviousView[16];
        public fixed float PreviousProjection[16];
        /// <summary>
        /// In a 64-bit process nint is 8 bytes, so 4 padding bytes put Depth at 384, then Motion at
        /// 392, PresentId at 400, MotionWidth and MotionHeight at 408 and 412, and Hudless at 416,
        /// for 424 bytes total.
        /// </summary>
        public nint Depth;
        public nint Motion;
        public ulong PresentId;
        public int MotionWidth;
        public int MotionHeight;
        public nint Hudless;
    }

    /// <summary>
    /// ParentHwnd sits at 32; RenderedPresents is 8-aligned at 40 in 32- and 64-bit processes
    /// alike, Reason spans 72 to 328, and the eight 16-byte Retirement entries start at 336, for
    /// 464 bytes total.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal unsafe struct Status
    {
        public uint Abi;
        public uint Size;
        public int State;
        public int RequestedProvider;
        public int ActiveProvider;
        public uint Generation;
        public int LastResult;
        public int LastSourceFrame;
        public nint ParentHwnd;
        public ulong RenderedPresents;
        public ulong GeneratedPresents;
        public uint ActiveMultiplier;
        public uint MaxMultiplier;
        public uint RestartRequired;
        public uint ProcessFamily;
        /// <summary>
        /// UTF-8 text read by ReasonText up to the first zero byte.
        /// </summary>
        public fixed byte Reason[256];
        public uint RetirementCount;
        public uint Reserved;
        public Retirement Retirement0;
        public Retirement Retirement1;
        public Retirement Retirement2;
        public Retirement Retirement3;
        public Retirement Retirement4;
        public Retirement Retirement5;
        public Retirement Retirement6;
        public Retirement Retirement7;

        /// <summary>
        /// fixed pins the buffer, since the struct can sit inside a movable object. Decoding stops
        /// at the first zero byte; with none, all 256 bytes are decoded, and a multi-byte character
        /// cut at the end becomes a replacement character. A leading zero yields "".
        /// </summary>
        internal string ReasonText()
        {
            fixed (byte* bytes = Reason)
            {
                int count = 0;
                while (count < 256 && bytes[count] != 0)
                {
                    count++;
                }
                return count == 0 ? "" : System.Text.Encoding.UTF8.GetString(bytes, count);
            }
        }
    }

    /// <summary>
    /// Four 4-byte fields packed at 4 give 16 bytes with no padding. C# fixed buffers accept only
    /// primitive element types, so Status holds its eight entries as separately named fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct Retirement
    {
        public uint Sequence;
        public uint SlotTag;
        public uint Generation;
        public int Result;
    }
}
