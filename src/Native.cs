/*
 * Defines the managed side of the boundary with the native BigScale library: P/Invoke entry
 * points, integer codes, and sequential structs that must match the native Frame, Status and
 * Completion byte for byte. VerifyLayout checks that match by comparing the ABI version, the
 * struct sizes and every field offset with what the native side reports. It returns the first
 * mismatch as text, or null when all agree, so it belongs before any struct crosses the boundary.
 * Frames go out through QueueFrame. GetStatus fills a Status whose inline completion slots are
 * read with CompletionAt, and sequence numbers are handed back through AckCompletions.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BigScale
{
    internal static class Native
    {
        internal const string Dll = "BigScale.Native";
        internal const uint AbiVersion = 5;
        internal const uint NeuralAbiVersion = 1;

        /// <summary>
        /// Codes for the Operation fields of Frame and Completion; no code 2 is named here.
        /// </summary>
        internal const int OperationProbe = 0;
        internal const int OperationEvaluate = 1;
        internal const int OperationShutdown = 3;
        internal const int OperationRecovery = 4;
        internal const int OperationSwitch = 5;

        /// <summary>
        /// Values meant for the Layout fields that Frame, Status and Completion each carry.
        /// </summary>
        internal const int Layout2D = 0;
        internal const int LayoutArray = 1;
        internal const int LayoutPacked = 2;

        /// <summary>
        /// Each flag is a distinct bit, so flags combine with bitwise OR into Frame.Flags, e.g.
        /// FlagReversedDepth | FlagReset gives 1 + 4 = 5.
        /// </summary>
        internal const int FlagReversedDepth = 1 << 0;
        internal const int FlagHdrColor = 1 << 1;
        internal const int FlagReset = 1 << 2;
        internal const int FlagStageProbe = 1 << 3;
        internal const int FlagSampleInput = 1 << 4;
        internal const int FlagStageMarker = 1 << 5;

        /// <summary>
        /// Values for Status.State; codes 0 to 2 are not named here.
        /// </summary>
        internal const int StateUnsupported = 3;
        internal const int StateFaulted = 4;
        internal const int StateShutdown = 5;

        /// <summary>
        /// Values for Status.NeuralState.
        /// </summary>
        internal const int NeuralOff = 0;
        internal const int NeuralWaiting = 1;
        internal const int NeuralActive = 2;
        internal const int NeuralRuntimeMissing = 3;
        internal const int NeuralFailed = 4;
        internal const int NeuralUnsupported = 5;

        internal const int ErrorStalePacket = 19;
        internal const int ErrorAbiMismatch = 1;
        /// <summary>
        /// Equals the number of inline completion slots in Status (Completion0 to Completion7) and
        /// the cases CompletionAt accepts.
        /// </summary>
        internal const int CompletionCapacity = 8;

        internal const int CompletionRetired = 1;

        /// <summary>
        /// Descriptors of the native build, queried by VerifyLayout before any struct is trusted to
        /// line up.
        /// </summary>
        [DllImport(Dll, EntryPoint = "BIGSCALE_GetAbiVersion", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint GetAbiVersion();

        [DllImport(Dll, EntryPoint = "BIGSCALE_GetFrameSize", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint GetFrameSize();

        [DllImport(Dll, EntryPoint = "BIGSCALE_GetStatusSize", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint GetStatusSize();

        /// <summary>
        /// VerifyFields passes an array sized to the managed field list along with that length, and
        /// treats the returned value as the native field count.
        /// </summary>
        [DllImport(Dll, EntryPoint = "BIGSCALE_GetFrameLayout", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint GetFrameLayout(
            [Out] uint[] offsets,
            uint count);

        [DllImport(Dll, EntryPoint = "BIGSCALE_GetStatusLayout", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint GetStatusLayout(
            [Out] uint[] offsets,
            uint count);

        [DllImport(Dll, EntryPoint = "BIGSCALE_GetCompletionSize", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint GetCompletionSize();

        [DllImport(Dll, EntryPoint = "BIGSCALE_GetCompletionLayout", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint GetCompletionLayout(
            [Out] uint[] offsets,
            uint count);

        /// <summary>
        /// Marshal.SizeOf gives the marshaled size including Pack padding, computed once when the
        /// class initializes; these are the numbers compared against the native Get*Size results.
        /// </summary>
        internal static readonly int FrameSize = Marshal.SizeOf<Frame>();
        internal static readonly int StatusSize = Marshal.SizeOf<Status>();
        internal static readonly int CompletionSize = Marshal.SizeOf<Completion>();

        /// <summary>
        /// Field names must equal Frame's member names, because Marshal.OffsetOf looks them up by
        /// name, and their order must be the order in which the native layout call reports offsets.
        /// Adding a field means changing the struct, this list and the native side together.
        /// </summary>
        internal static readonly string[] FrameFieldOrder =
        {
            "Abi", "Size", "CameraId", "Eye", "FrameIndex", "HistoryEpoch",
            "Operation", "Preset", "InputWidth", "InputHeight", "OutputWidth", "OutputHeight",
            "InputX", "InputY", "OutputX", "OutputY", "Slice", "SliceCount", "Flags", "Layout",
            "Color", "Depth", "Motion", "Output", "JitterX", "JitterY", "MotionScaleX",
            "MotionScaleY", "DeltaMilliseconds", "MotionWidth", "MotionHeight", "Reserved",
            "ResourceTag", "Upscaler", "CameraNear", "CameraFar", "VerticalFovRadians",
            "PreExposure", "FgCaptureTag", "NeuralMask", "NeuralMaskWidth", "NeuralMaskHeight"
        };
        /// <summary>
        /// Same rule as FrameFieldOrder, for Completion, with names in declaration order.
        /// </summary>
        internal static readonly string[] CompletionFieldOrder =
        {
            "Sequence", "Kind", "ResourceTag", "CameraId", "Eye", "FrameIndex", "HistoryEpoch",
            "Operation", "Result", "InputWidth", "InputHeight", "OutputWidth", "OutputHeight",
            "Upscaler", "Preset", "Layout", "Slice", "SliceCount", "Reserved"
        };
        /// <summary>
        /// Same rule for Status, including the BackendReason buffer as its last entry.
        /// </summary>
        internal static readonly string[] StatusFieldOrder = new[]
        {
            "Abi", "Size", "State", "LastResult", "LastError", "RuntimeVersion", "Layout",
            "Preset", "OutputWidth", "OutputHeight", "InputWidth", "InputHeight",
            "TotalEvaluations", "ProbeCount", "ModeCount", "Mode0", "Mode1", "Mode2",
            "Mode3", "Mode4", "View0", "View1", "ViewCount", "BilinearComparisons", "FaultCount",
            "NeuralState", "CompletionPublished", "CompletionBase", "Completion0", "Completion1",
            "Completion2", "Completion3", "Completion4", "Completion5", "Completion6",
            "Completion7", "QueryUpscaler", "ActiveUpscaler", "ProviderVersionId",
            "BackendReason"
        };
        /// <summary>
        /// Has the same signature as the three Get*Layout imports, so each can be passed to
        /// VerifyFields as a method group.
        /// </summary>
        private delegate uint LayoutReader(uint[] offsets, uint count);

        /// <summary>
        /// Order matters: the ABI is checked first, then the three sizes, then per-field offsets
        /// for frame, completion and status. Only the first failure is reported, and a size
        /// mismatch stops before any offsets are compared.
        /// </summary>
        internal static string VerifyLayout()
        {
            uint abi = GetAbiVersion();
            if (abi != AbiVersion)
            {
                return "native ABI " + abi + " does not match managed ABI " + AbiVersion;
            }

            int managedFrameSize = FrameSize;
            // The cast to long makes the native uint and managed int compare by numeric value. The
            // native size is fetched a second time only to build the message.
            if ((long)GetFrameSize() != managedFrameSize)
            {
                return "frame size mismatch: native " + GetFrameSize()
                    + " managed " + managedFrameSize;
            }

            int managedStatusSize = StatusSize;
            if ((long)GetStatusSize() != managedStatusSize)
            {
                return "status size mismatch: native " + GetStatusSize()
                    + " managed " + managedStatusSize;
            }

            int managedCompletionSize = CompletionSize;
            if ((long)GetCompletionSize() != managedCompletionSize)
            {
                return "completion size mismatch: native "
                    + GetCompletionSize() + " managed " + managedCompletionSize;
            }

            string frameMismatch = VerifyFields(
                "frame",
                FrameFieldOrder,
                length => new uint[length],
                GetFrameLayout,
                FrameFieldOrder.Length,
                name => Marshal.OffsetOf<Frame>(name).ToInt64());
            if (frameMismatch != null)
            {
                return frameMismatch;
            }

            string completionMismatch = VerifyFields(
                "completion",
                CompletionFieldOrder,
                length => new uint[length],
                GetCompletionLayout,
                CompletionFieldOrder.Length,
                name => Marshal.OffsetOf<Completion>(name).ToInt64());
            if (completionMismatch != null)
            {
                return completionMismatch;
            }

            // Status is checked last and its result is returned directly, so null here means every
            // check passed.
            return VerifyFields(
                "status",
                StatusFieldOrder,
                length => new uint[length],
                GetStatusLayout,
                StatusFieldOrder.Length,
                name => Marshal.OffsetOf<Status>(name).ToInt64());
        }

        /// <summary>
        /// Allocates one slot per managed field name, lets the native reader fill it and return its
        /// field count, then compares offsets index by index. For example, if the native side
        /// reports 41 fields against 42 managed names, it returns "frame layout field count
        /// mismatch: native 41 managed 42" without looking at any offsets.
        /// </summary>
        private static string VerifyFields(
            string label,
            string[] order,
            Func<int, uint[]> allocate,
            LayoutReader reader,
            int expectedCount,
            Func<string, long> managedOffset)
        {
            uint[] native = allocate(order.Length);
            uint count = reader(native, (uint)native.Length);
            // The count is checked before any offsets, so a native list of a different length is
            // never compared position by position.
            if ((long)count != order.Length)
            {
                return label + " layout field count mismatch: native " + count
                    + " managed " + order.Length;
            }

            for (int index = 0; index < order.Length; index++)
            {
                long expected = managedOffset(order[index]);
                // The native uint widens to long for the comparison, so an offset matches only
                // when the two values are numerically equal.
                if (expected != native[index])
                {
                    return label + " field '" + order[index] + "' offset mismatch: native "
                        + native[index] + " managed " + expected;
                }
            }

            return null;
        }

        /// <summary>
        /// CharSet.Unicode marshals both directory strings as UTF-16 wide strings.
        /// </summary>
        [DllImport(
            Dll,
            EntryPoint = "BIGSCALE_Initialize",
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Initialize(
            string runtimeDirectory,
            string dataDirectory);

        /// <summary>
        /// The engine version string is marshaled as UTF-8, unlike the UTF-16 strings passed to
        /// Initialize.
        /// </summary>
        [DllImport(Dll, EntryPoint = "BIGSCALE_SetEngineVersion", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SetEngineVersion(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string engineVersion);

        [DllImport(Dll, EntryPoint = "BIGSCALE_SetNativeLog", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SetNativeLog(int enabled);

        [DllImport(Dll, EntryPoint = "BIGSCALE_GetRenderEvent", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr GetRenderEvent();

        /// <summary>
        /// Frame is passed by reference, so the native code reads the caller's struct in place for
        /// the duration of the call.
        /// </summary>
        [DllImport(Dll, EntryPoint = "BIGSCALE_QueueFrame", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr QueueFrame(
            ref Frame frame);

        /// <summary>
        /// Status is filled through the reference. Its completion slots and reason text are then
        /// read through CompletionAt and BackendReasonText.
        /// </summary>
        [DllImport(Dll, EntryPoint = "BIGSCALE_GetStatus", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetStatus(ref Status status);

        [DllImport(Dll, EntryPoint = "BIGSCALE_ConfigureNeuralRendering", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ConfigureNeuralRendering(
            ref NeuralConfig config);

        [DllImport(Dll, EntryPoint = "BIGSCALE_RequestShutdown", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void RequestShutdown();

        /// <summary>
        /// Takes a uint, the same type as Completion.Sequence and Status.CompletionPublished.
        /// </summary>
        [DllImport(Dll, EntryPoint = "BIGSCALE_AckCompletions", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void AckCompletions(uint throughSequence);

        /// <summary>
        /// Pack = 8 aligns the pointer fields. The 20 four-byte fields before Color take 80 bytes,
        /// so Color starts 8-aligned at offset 80. On 64-bit, FgCaptureTag ends at 172, so four
        /// padding bytes put NeuralMask at 176 and the struct totals 192.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal struct Frame
        {
            public uint Abi;
            public uint Size;
            public int CameraId;
            public int Eye;
            public int FrameIndex;
            public int HistoryEpoch;
            public int Operation;
            public int Preset;
            public int InputWidth;
            public int InputHeight;
            public int OutputWidth;
            public int OutputHeight;
            public int InputX;
            public int InputY;
            public int OutputX;
            public int OutputY;
            public int Slice;
            public int SliceCount;
            public int Flags;
            public int Layout;
            /// <summary>
            /// IntPtr is pointer-sized, so these four fields, and every offset after them, differ
            /// between 32-bit and 64-bit processes.
            /// </summary>
            public IntPtr Color;
            public IntPtr Depth;
            public IntPtr Motion;
            public IntPtr Output;
            public float JitterX;
            public float JitterY;
            public float MotionScaleX;
            public float MotionScaleY;
            public float DeltaMilliseconds;
            public int MotionWidth;
            public int MotionHeight;
            public int Reserved;
            public uint ResourceTag;
            public int Upscaler;
            public float CameraNear;
            public float CameraFar;
            public float VerticalFovRadians;
            public float PreExposure;
            public uint FgCaptureTag;
            public IntPtr NeuralMask;
            public int NeuralMaskWidth;
            public int NeuralMaskHeight;
        }

        /// <summary>
        /// Marked unsafe only for the fixed BackendReason buffer. Its size and offsets are checked
        /// by VerifyLayout like Frame's.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal unsafe struct Status
        {
            public uint Abi;
            public uint Size;
            public int State;
            public int LastResult;
            public int LastError;
            public uint RuntimeVersion;
            public int Layout;
            public int Preset;
            public uint OutputWidth;
            public uint OutputHeight;
            public uint InputWidth;
            public uint InputHeight;
            /// <summary>
            /// Twelve four-byte fields precede this ulong, placing it at offset 48, which is
            /// already 8-aligned.
            /// </summary>
            public ulong TotalEvaluations;
            public uint ProbeCount;
            public uint ModeCount;
            /// <summary>
            /// Five inline mode records, read by index through ModeAt; ModeCount is a separate
            /// field.
            /// </summary>
            public ModeInfo Mode0;
            public ModeInfo Mode1;
            public ModeInfo Mode2;
            public ModeInfo Mode3;
            public ModeInfo Mode4;
            public ViewInfo View0;
            public ViewInfo View1;
            public uint ViewCount;
            public uint BilinearComparisons;
            public uint FaultCount;
            public int NeuralState;
            public uint CompletionPublished;
            public uint CompletionBase;
            /// <summary>
            /// C# fixed buffers can hold only primitive types, so the eight Completion records are
            /// separate fields, reached by index through CompletionAt.
            /// </summary>
            public Completion Completion0;
            public Completion Completion1;
            public Completion Completion2;
            public Completion Completion3;
            public Completion Completion4;
            public Completion Completion5;
            public Completion Completion6;
            public Completion Completion7;
            public int QueryUpscaler;
            public int ActiveUpscaler;
            public ulong ProviderVersionId;
            /// <summary>
            /// A const takes no space in the struct; it only sizes the buffer below and bounds the
            /// scan in BackendReasonText.
            /// </summary>
            public const int BackendReasonSize = 256;

            /// <summary>
            /// UTF-8 text that ends at the first zero byte, or at the buffer end if no zero byte
            /// occurs.
            /// </summary>
            public fixed byte BackendReason[BackendReasonSize];

            /// <summary>
            /// An index outside 0 to 4 returns an all-zero ModeInfo instead of throwing. The index
            /// is not checked against ModeCount.
            /// </summary>
            public ModeInfo ModeAt(int index)
            {
                switch (index)
                {
                    case 0: return Mode0;
                    case 1: return Mode1;
                    case 2: return Mode2;
                    case 3: return Mode3;
                    case 4: return Mode4;
                    default: return default(ModeInfo);
                }
            }

            /// <summary>
            /// An index outside 0 to 7 returns an all-zero Completion instead of throwing;
            /// CompletionCapacity matches this range.
            /// </summary>
            public Completion CompletionAt(int index)
            {
                switch (index)
                {
                    case 0: return Completion0;
                    case 1: return Completion1;
                    case 2: return Completion2;
                    case 3: return Completion3;
                    case 4: return Completion4;
                    case 5: return Completion5;
                    case 6: return Completion6;
                    case 7: return Completion7;
                    default: return default(Completion);
                }
            }

            /// <summary>
            /// Pins the buffer and counts bytes up to the first zero, capped at 256, so an
            /// unterminated buffer decodes all 256 bytes. For example, the bytes 'o', 'k', 0 give
            /// length 2 and the result "ok", while a leading zero byte gives an empty string.
            /// </summary>
            public unsafe string BackendReasonText()
            {
                fixed (byte* value = BackendReason)
                {
                    int length = 0;
                    while (length < BackendReasonSize && value[length] != 0)
                    {
                        length += 1;
                    }

                    return length == 0
                        ? string.Empty
                        : Encoding.UTF8.GetString(value, length);
                }
            }
        }

        /// <summary>
        /// Eight uints with Pack = 4 make 32 bytes with no padding. Status embeds five of these.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct ModeInfo
        {
            public uint Supported;
            public uint OptimalWidth;
            public uint OptimalHeight;
            public uint MinWidth;
            public uint MinHeight;
            public uint MaxWidth;
            public uint MaxHeight;
            public uint Reserved;
        }

        /// <summary>
        /// Six four-byte fields make 24 bytes. Status holds two of these, alongside a separate
        /// ViewCount.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct ViewInfo
        {
            public uint Eye;
            public uint Evaluations;
            public int LastFrame;
            public int LastEpoch;
            public uint Failures;
            public uint Resets;
        }

        /// <summary>
        /// Passed by reference to ConfigureNeuralRendering. VerifyLayout does not compare this
        /// struct's size or offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct NeuralConfig
        {
            public uint Abi;
            public uint Size;
            public int Enabled;
            public int Style;
            public int Timing;
            public int Passes;
            public float Strength;
            public float Detail;
            public float Tone;
            public int CharacterMask;
            public int Reserved;
        }

        /// <summary>
        /// Nineteen four-byte fields with Pack = 4 make 76 bytes, listed in the same order as
        /// CompletionFieldOrder. Status embeds eight of these.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct Completion
        {
            public uint Sequence;
            public uint Kind;
            public uint ResourceTag;
            public int CameraId;
            public int Eye;
            public int FrameIndex;
            public int HistoryEpoch;
            public int Operation;
            public int Result;
            public int InputWidth;
            public int InputHeight;
            public int OutputWidth;
            public int OutputHeight;
            public int Upscaler;
            public int Preset;
            public int Layout;
            public int Slice;
            public int SliceCount;
            public uint Reserved;
        }
    }
}
