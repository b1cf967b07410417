/*
 * Stand-in for BigScale.Native, the plug-in's native GPU bridge: the upscaler runtime, the
 * desktop and VR frame-generation runtimes, and the GPU beneath them. No GPU work is done here;
 * the bridge keeps only the bookkeeping the plug-in can observe (packets queued for the render
 * event, status, completions, presents), every answer computed from what the plug-in sent. It
 * prints one "native: " line to stdout for each step a test or the example may look for.
 * Structs follow src/Native.cs, NativeFg.cs and NativeVrFg.cs field for field (natural x64
 * alignment).
 */
#include <pthread.h>
#include <stdarg.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

/* ---- upscaling structs (ABI 5) ------------------------------------------------------------ */

typedef struct
{
    uint32_t Abi, Size;
    int32_t CameraId, Eye, FrameIndex, HistoryEpoch, Operation, Preset;
    int32_t InputWidth, InputHeight, OutputWidth, OutputHeight;
    int32_t InputX, InputY, OutputX, OutputY, Slice, SliceCount, Flags, Layout;
    void *Color, *Depth, *Motion, *Output;
    float JitterX, JitterY, MotionScaleX, MotionScaleY, DeltaMilliseconds;
    int32_t MotionWidth, MotionHeight, Reserved;
    uint32_t ResourceTag;
    int32_t Upscaler;
    float CameraNear, CameraFar, VerticalFovRadians, PreExposure;
    uint32_t FgCaptureTag;
    void *NeuralMask;
    int32_t NeuralMaskWidth, NeuralMaskHeight;
} Frame;

typedef struct
{
    uint32_t Supported, OptimalWidth, OptimalHeight, MinWidth, MinHeight, MaxWidth, MaxHeight,
        Reserved;
} ModeInfo;

typedef struct
{
    uint32_t Eye, Evaluations;
    int32_t LastFrame, LastEpoch;
    uint32_t Failures, Resets;
} ViewInfo;

typedef struct
{
    uint32_t Sequence, Kind, ResourceTag;
    int32_t CameraId, Eye, FrameIndex, HistoryEpoch, Operation, Result;
    int32_t InputWidth, InputHeight, OutputWidth, OutputHeight, Upscaler, Preset, Layout, Slice,
        SliceCount;
    uint32_t Reserved;
} Completion;

typedef struct
{
    uint32_t Abi, Size;
    int32_t State, LastResult, LastError;
    uint32_t RuntimeVersion;
    int32_t Layout, Preset;
    uint32_t OutputWidth, OutputHeight, InputWidth, InputHeight;
    uint64_t TotalEvaluations;
    uint32_t ProbeCount, ModeCount;
    ModeInfo Mode[5];
    ViewInfo View[2];
    uint32_t ViewCount, BilinearComparisons, FaultCount;
    int32_t NeuralState;
    uint32_t CompletionPublished, CompletionBase;
    Completion Completion[8];
    int32_t QueryUpscaler, ActiveUpscaler;
    uint64_t ProviderVersionId;
    char BackendReason[256];
} Status;

typedef struct
{
    uint32_t Abi, Size;
    int32_t Enabled, Style, Timing, Passes;
    float Strength, Detail, Tone;
    int32_t CharacterMask, Reserved;
} NeuralConfig;

/* ---- frame-generation structs (ABI 7) and VR status (ABI 1) --------------------------------- */

typedef struct
{
    uint32_t Abi, Size;
    int32_t Provider;
    uint32_t Generation;
    int32_t PrimaryCameraId, PrimaryHistoryEpoch, CaptureReady, XrActive, MenuVisible;
    uint32_t Multiplier;
} FgConfig;

typedef struct
{
    uint32_t Abi, Size, Generation, SlotTag;
    int32_t CameraId, HistoryEpoch, FrameIndex, RenderWidth, RenderHeight, OutputWidth,
        OutputHeight;
    uint32_t Flags;
    float JitterX, JitterY, DeltaMilliseconds, CameraNear, CameraFar, VerticalFovRadians, Aspect;
    float CameraPosition[3], CameraUp[3], CameraRight[3], CameraForward[3];
    float CurrentView[16], CurrentProjection[16], PreviousView[16], PreviousProjection[16];
    void *Depth, *Motion;
    uint64_t PresentId;
    int32_t MotionWidth, MotionHeight;
    void *Hudless;
} FgFrame;

typedef struct
{
    uint32_t Sequence, SlotTag, Generation;
    int32_t Result;
} FgRetirement;

typedef struct
{
    uint32_t Abi, Size;
    int32_t State, RequestedProvider, ActiveProvider;
    uint32_t Generation;
    int32_t LastResult, LastSourceFrame;
    void *ParentHwnd;
    uint64_t RenderedPresents, GeneratedPresents;
    uint32_t ActiveMultiplier, MaxMultiplier, RestartRequired, ProcessFamily;
    char Reason[256];
    uint32_t RetirementCount, Reserved;
    FgRetirement Retirement[8];
} FgStatus;

typedef struct
{
    uint32_t Abi, Size;
    int32_t State, LastResult;
    float DisplayHz;
    uint32_t MotionSmoothing;
    uint64_t RealFrames, GeneratedFrames, RepeatedSlots, DroppedFrames, PacingTimeouts;
    char Reason[256];
} VrFgStatus;

/* ---- layouts: offsets in the managed field order ------------------------------------------- */

#define O(type, field) (uint32_t)offsetof(type, field)

static const uint32_t frame_layout[] = {
    O(Frame, Abi), O(Frame, Size), O(Frame, CameraId), O(Frame, Eye), O(Frame, FrameIndex),
    O(Frame, HistoryEpoch), O(Frame, Operation), O(Frame, Preset), O(Frame, InputWidth),
    O(Frame, InputHeight), O(Frame, OutputWidth), O(Frame, OutputHeight), O(Frame, InputX),
    O(Frame, InputY), O(Frame, OutputX), O(Frame, OutputY), O(Frame, Slice), O(Frame, SliceCount),
    O(Frame, Flags), O(Frame, Layout), O(Frame, Color), O(Frame, Depth), O(Frame, Motion),
    O(Frame, Output), O(Frame, JitterX), O(Frame, JitterY), O(Frame, MotionScaleX),
    O(Frame, MotionScaleY), O(Frame, DeltaMilliseconds), O(Frame, MotionWidth),
    O(Frame, MotionHeight), O(Frame, Reserved), O(Frame, ResourceTag), O(Frame, Upscaler),
    O(Frame, CameraNear), O(Frame, CameraFar), O(Frame, VerticalFovRadians), O(Frame, PreExposure),
    O(Frame, FgCaptureTag), O(Frame, NeuralMask), O(Frame, NeuralMaskWidth),
    O(Frame, NeuralMaskHeight),
};

static const uint32_t status_layout[] = {
    O(Status, Abi), O(Status, Size), O(Status, State), O(Status, LastResult), O(Status, LastError),
    O(Status, RuntimeVersion), O(Status, Layout), O(Status, Preset), O(Status, OutputWidth),
    O(Status, OutputHeight), O(Status, InputWidth), O(Status, InputHeight),
    O(Status, TotalEvaluations), O(Status, ProbeCount), O(Status, ModeCount), O(Status, Mode[0]),
    O(Status, Mode[1]), O(Status, Mode[2]), O(Status, Mode[3]), O(Status, Mode[4]),
    O(Status, View[0]), O(Status, View[1]), O(Status, ViewCount), O(Status, BilinearComparisons),
    O(Status, FaultCount), O(Status, NeuralState), O(Status, CompletionPublished),
    O(Status, CompletionBase), O(Status, Completion[0]), O(Status, Completion[1]),
    O(Status, Completion[2]), O(Status, Completion[3]), O(Status, Completion[4]),
    O(Status, Completion[5]), O(Status, Completion[6]), O(Status, Completion[7]),
    O(Status, QueryUpscaler), O(Status, ActiveUpscaler), O(Status, ProviderVersionId),
    O(Status, BackendReason),
};

static const uint32_t completion_layout[] = {
    O(Completion, Sequence), O(Completion, Kind), O(Completion, ResourceTag),
    O(Completion, CameraId), O(Completion, Eye), O(Completion, FrameIndex),
    O(Completion, HistoryEpoch), O(Completion, Operation), O(Completion, Result),
    O(Completion, InputWidth), O(Completion, InputHeight), O(Completion, OutputWidth),
    O(Completion, OutputHeight), O(Completion, Upscaler), O(Completion, Preset),
    O(Completion, Layout), O(Completion, Slice), O(Completion, SliceCount), O(Completion, Reserved),
};

static const uint32_t fg_config_layout[] = {
    O(FgConfig, Abi), O(FgConfig, Size), O(FgConfig, Provider), O(FgConfig, Generation),
    O(FgConfig, PrimaryCameraId), O(FgConfig, PrimaryHistoryEpoch), O(FgConfig, CaptureReady),
    O(FgConfig, XrActive), O(FgConfig, MenuVisible), O(FgConfig, Multiplier),
};

static const uint32_t fg_frame_layout[] = {
    O(FgFrame, Abi), O(FgFrame, Size), O(FgFrame, Generation), O(FgFrame, SlotTag),
    O(FgFrame, CameraId), O(FgFrame, HistoryEpoch), O(FgFrame, FrameIndex),
    O(FgFrame, RenderWidth), O(FgFrame, RenderHeight), O(FgFrame, OutputWidth),
    O(FgFrame, OutputHeight), O(FgFrame, Flags), O(FgFrame, JitterX), O(FgFrame, JitterY),
    O(FgFrame, DeltaMilliseconds), O(FgFrame, CameraNear), O(FgFrame, CameraFar),
    O(FgFrame, VerticalFovRadians), O(FgFrame, Aspect), O(FgFrame, CameraPosition),
    O(FgFrame, CameraUp), O(FgFrame, CameraRight), O(FgFrame, CameraForward),
    O(FgFrame, CurrentView), O(FgFrame, CurrentProjection), O(FgFrame, PreviousView),
    O(FgFrame, PreviousProjection), O(FgFrame, Depth), O(FgFrame, Motion), O(FgFrame, PresentId),
    O(FgFrame, MotionWidth), O(FgFrame, MotionHeight), O(FgFrame, Hudless),
};

static const uint32_t fg_status_layout[] = {
    O(FgStatus, Abi), O(FgStatus, Size), O(FgStatus, State), O(FgStatus, RequestedProvider),
    O(FgStatus, ActiveProvider), O(FgStatus, Generation), O(FgStatus, LastResult),
    O(FgStatus, LastSourceFrame), O(FgStatus, ParentHwnd), O(FgStatus, RenderedPresents),
    O(FgStatus, GeneratedPresents), O(FgStatus, ActiveMultiplier), O(FgStatus, MaxMultiplier),
    O(FgStatus, RestartRequired), O(FgStatus, ProcessFamily), O(FgStatus, Reason),
    O(FgStatus, RetirementCount), O(FgStatus, Reserved), O(FgStatus, Retirement[0]),
};

static const uint32_t vr_status_layout[] = {
    O(VrFgStatus, Abi), O(VrFgStatus, Size), O(VrFgStatus, State), O(VrFgStatus, LastResult),
    O(VrFgStatus, DisplayHz), O(VrFgStatus, MotionSmoothing), O(VrFgStatus, RealFrames),
    O(VrFgStatus, GeneratedFrames), O(VrFgStatus, RepeatedSlots), O(VrFgStatus, DroppedFrames),
    O(VrFgStatus, PacingTimeouts), O(VrFgStatus, Reason),
};

#define COUNT(array) (uint32_t)(sizeof(array) / sizeof((array)[0]))

/* Fills at most cap offsets and returns how many the struct has. */
static uint32_t copy_layout(const uint32_t *layout, uint32_t count, uint32_t *offsets, uint32_t cap)
{
    for (uint32_t i = 0; offsets != NULL && i < count && i < cap; i++)
    {
        offsets[i] = layout[i];
    }
    return count;
}

/* ---- constants the plug-in reads (src/Native.cs, src/Core) --------------------------------- */

enum { OP_PROBE = 0, OP_EVALUATE = 1, OP_SHUTDOWN = 3, OP_RECOVERY = 4, OP_SWITCH = 5 };
enum { FLAG_RESET = 1 << 2, FLAG_SAMPLE_INPUT = 1 << 4 };
/* 0-2 are the bridge's own: not initialised, ready, evaluating; 3-5 are Native.State*. */
enum { STATE_IDLE = 0, STATE_READY = 1, STATE_ACTIVE = 2, STATE_UNSUPPORTED = 3,
       STATE_FAULTED = 4, STATE_SHUTDOWN = 5 };
/* Result 0 is success; 1 and 19 are Native.Error*, the others the bridge's own. */
enum { ERROR_ABI_MISMATCH = 1, ERROR_MISSING_RESOURCE = 2, ERROR_UNSUPPORTED_SIZE = 3,
       ERROR_FAULTED = 4, ERROR_INVALID = 5, ERROR_STALE_PACKET = 19 };
enum { NEURAL_OFF = 0, NEURAL_WAITING = 1, NEURAL_ACTIVE = 2, NEURAL_FAILED = 4, NEURAL_UNSUPPORTED = 5 };
enum { COMPLETION_RETIRED = 1 };
enum { LAYOUT_2D = 0 };

/* Input ratio per mode slot (UpscalingModes.ModeInfoIndex: Quality, Balanced, Performance,
 * Ultra Performance, Native AA). */
static const double preset_ratio[5] = { 1.0 / 1.5, 0.58, 0.5, 1.0 / 3.0, 1.0 };
/* The smallest input a supported mode may take on either axis; below it the mode is refused. */
#define MIN_INPUT 64u
#define UPSCALER_KINDS 7 /* UpscalerKind Off .. DlssPresetL */

enum { FG_OFF = 0, FG_WAITING_SWAPCHAIN = 1, FG_WAITING_WINDOW = 2, FG_ACTIVE = 5,
       FG_SUSPENDED = 6, FG_FAULTED = 8 };
enum { KIND_ANR = 4, KIND_STREAMLINE = 5 };
/* The device's frame-generation cap. */
#define FG_DEVICE_MAX_MULTIPLIER 4u

/* ---- state ----------------------------------------------------------------------------------- */

#define QUEUE_SLOTS 32
#define FG_QUEUE_SLOTS 16

typedef struct { Frame frame; int pending; } Slot;
typedef struct { FgFrame frame; int pending; } FgSlot;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Status status;
static Slot queue[QUEUE_SLOTS];
static int queue_cursor;
static int initialized, shut_down, probed, neural_enabled, stereo_seen;
static char engine_version[64];

static FgStatus fg;
static FgConfig fg_config;
static FgSlot fg_queue[FG_QUEUE_SLOTS];
static int fg_cursor, fg_shut_down, fg_presenter, fg_visible, fg_fault;
static uint32_t fg_frames_in_generation, fg_capture_left, fg_next_retirement;
static uint64_t fg_begun, fg_ended;
static char fg_game_window; /* the game window's handle is this object's address */

static VrFgStatus vr;
static int vr_enabled, vr_shut_down;
static uint64_t vr_frames_since_enable;

/* The device's limits, read at Initialize from the environment variable BIGSCALE_STANDIN_DEVICE,
 * e.g. "lacks=3,fault-after=40,queue-full-after=30": an upscaler kind the GPU has no runtime for,
 * the evaluation at which the GPU faults, the packet from which its one queue stays full (upscaling
 * packets and frame-generation frames alike). Unset, the device has none of them. */
static int device_lacks = -1;
static unsigned device_fault_after, device_queue_full_after, device_packets;

static void say(const char *format, ...) __attribute__((format(printf, 1, 2)));

/* Counts one more packet against the queue's limit; 1 (said) once the queue is full. */
static int queue_full(const char *what)
{
    if (device_queue_full_after == 0 || ++device_packets < device_queue_full_after) return 0;
    say("%s rejected: the queue is full", what);
    return 1;
}

static void say(const char *format, ...)
{
    va_list args;
    va_start(args, format);
    fputs("native: ", stdout);
    vfprintf(stdout, format, args);
    fputc('\n', stdout);
    fflush(stdout);
    va_end(args);
}

/* UTF-16 (what CharSet.Unicode sends) to UTF-8 for printing. */
static void to_utf8(const char16_t *text, char *out, size_t cap)
{
    size_t n = 0;
    for (; text != NULL && *text != 0 && n + 4 < cap; text++)
    {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (uint32_t)(*++text - 0xDC00);
        }
        if (c < 0x80)
        {
            out[n++] = (char)c;
        }
        else if (c < 0x800)
        {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xF0 | (c >> 18));
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* ---- upscaling ------------------------------------------------------------------------------- */

static int mode_index(int preset)
{
    return preset >= 1 && preset <= 5 ? preset - 1 : 0;
}

/* The input range one mode allows at an output size. */
static ModeInfo mode_for(int index, int upscaler, int width, int height)
{
    ModeInfo mode = { 0 };
    if (width <= 0 || height <= 0)
    {
        return mode;
    }
    mode.OptimalWidth = (uint32_t)(width * preset_ratio[index] + 0.5);
    mode.OptimalHeight = (uint32_t)(height * preset_ratio[index] + 0.5);
    mode.MinWidth = (uint32_t)width / 4 > MIN_INPUT ? (uint32_t)width / 4 : MIN_INPUT;
    mode.MinHeight = (uint32_t)height / 4 > MIN_INPUT ? (uint32_t)height / 4 : MIN_INPUT;
    mode.MaxWidth = (uint32_t)width;
    mode.MaxHeight = (uint32_t)height;
    mode.Supported = upscaler > 0 && upscaler < UPSCALER_KINDS && upscaler != device_lacks
        && mode.OptimalWidth >= MIN_INPUT && mode.OptimalHeight >= MIN_INPUT;
    return mode;
}

static void update_neural(void)
{
    if (!neural_enabled)
    {
        status.NeuralState = NEURAL_OFF;
    }
    else if (stereo_seen)
    {
        status.NeuralState = NEURAL_UNSUPPORTED;
    }
    else if (status.State == STATE_FAULTED)
    {
        /* a faulted device runs no neural stage either */
        status.NeuralState = NEURAL_FAILED;
    }
    else
    {
        status.NeuralState = status.ActiveUpscaler != 0 && status.State == STATE_ACTIVE
            ? NEURAL_ACTIVE
            : NEURAL_WAITING;
    }
}

static void update_completion_base(void)
{
    uint32_t base = status.CompletionPublished + 1;
    for (int i = 0; i < 8; i++)
    {
        if (status.Completion[i].Kind != 0 && status.Completion[i].Sequence < base)
        {
            base = status.Completion[i].Sequence;
        }
    }
    status.CompletionBase = base;
}

/* The ring holds the newest eight; an unacknowledged completion in the way is overwritten. */
static void publish_completion(const Frame *frame, int result)
{
    uint32_t sequence = ++status.CompletionPublished;
    Completion *c = &status.Completion[(sequence - 1) % 8];
    memset(c, 0, sizeof(*c));
    c->Sequence = sequence;
    c->Kind = COMPLETION_RETIRED;
    c->ResourceTag = frame->ResourceTag;
    c->CameraId = frame->CameraId;
    c->Eye = frame->Eye;
    c->FrameIndex = frame->FrameIndex;
    c->HistoryEpoch = frame->HistoryEpoch;
    c->Operation = frame->Operation;
    c->Result = result;
    c->InputWidth = frame->InputWidth;
    c->InputHeight = frame->InputHeight;
    c->OutputWidth = frame->OutputWidth;
    c->OutputHeight = frame->OutputHeight;
    c->Upscaler = frame->Upscaler;
    c->Preset = frame->Preset;
    c->Layout = frame->Layout;
    c->Slice = frame->Slice;
    c->SliceCount = frame->SliceCount;
    update_completion_base();
}

static void probe(const Frame *f)
{
    status.ProbeCount++;
    status.QueryUpscaler = f->Upscaler;
    status.Preset = f->Preset;
    status.OutputWidth = f->OutputWidth > 0 ? (uint32_t)f->OutputWidth : 0;
    status.OutputHeight = f->OutputHeight > 0 ? (uint32_t)f->OutputHeight : 0;
    status.ModeCount = 5;
    int supported = 0;
    for (int i = 0; i < 5; i++)
    {
        status.Mode[i] = mode_for(i, f->Upscaler, f->OutputWidth, f->OutputHeight);
        supported += status.Mode[i].Supported != 0;
    }
    ModeInfo *asked = &status.Mode[mode_index(f->Preset)];
    if (supported == 0)
    {
        status.LastResult = status.LastError = ERROR_UNSUPPORTED_SIZE;
        if (status.State != STATE_FAULTED)
        {
            status.State = STATE_UNSUPPORTED;
        }
        snprintf(status.BackendReason, sizeof(status.BackendReason),
            "upscaler %d cannot run at %dx%d", f->Upscaler, f->OutputWidth, f->OutputHeight);
    }
    else
    {
        probed = 1;
        status.LastResult = 0;
        if (status.State == STATE_UNSUPPORTED)
        {
            status.State = STATE_READY;
        }
        snprintf(status.BackendReason, sizeof(status.BackendReason),
            "upscaler %d probed for %dx%d", f->Upscaler, f->OutputWidth, f->OutputHeight);
    }
    say("probe camera=%d upscaler=%d preset=%d output=%dx%d optimal=%ux%u supported=%d/5",
        f->CameraId, f->Upscaler, f->Preset, f->OutputWidth, f->OutputHeight,
        asked->OptimalWidth, asked->OptimalHeight, supported);
}

/* Why an Evaluate cannot run, or 0; reason receives the text. */
static int evaluate_error(const Frame *f, char *reason, size_t cap)
{
    if (f->Eye < 0 || f->Eye > 1)
    {
        snprintf(reason, cap, "evaluate for eye %d", f->Eye);
        return ERROR_INVALID;
    }
    const char *missing = f->Color == NULL ? "colour" : f->Depth == NULL ? "depth"
        : f->Motion == NULL ? "motion" : f->Output == NULL ? "output" : NULL;
    if (missing != NULL)
    {
        snprintf(reason, cap, "evaluate without a %s texture (camera %d, eye %d)",
            missing, f->CameraId, f->Eye);
        return ERROR_MISSING_RESOURCE;
    }
    if (status.State == STATE_FAULTED)
    {
        /* the earlier fault's reason stays */
        return ERROR_FAULTED;
    }
    if (device_fault_after > 0 && status.TotalEvaluations + 1 >= device_fault_after)
    {
        device_fault_after = 0;
        snprintf(reason, cap, "the GPU device was removed during evaluation %llu",
            (unsigned long long)status.TotalEvaluations + 1);
        return ERROR_FAULTED;
    }
    ModeInfo mode = mode_for(mode_index(f->Preset), f->Upscaler, f->OutputWidth, f->OutputHeight);
    if (!probed || !mode.Supported
        || f->InputWidth < (int)mode.MinWidth || f->InputWidth > (int)mode.MaxWidth
        || f->InputHeight < (int)mode.MinHeight || f->InputHeight > (int)mode.MaxHeight)
    {
        snprintf(reason, cap, "input %dx%d is outside what the probe allows for upscaler %d "
            "preset %d at %dx%d", f->InputWidth, f->InputHeight, f->Upscaler, f->Preset,
            f->OutputWidth, f->OutputHeight);
        return ERROR_UNSUPPORTED_SIZE;
    }
    return 0;
}

static void evaluate(const Frame *f)
{
    char reason[256] = "";
    int error = evaluate_error(f, reason, sizeof(reason));
    int stereo = f->Layout != LAYOUT_2D;
    if (error != ERROR_INVALID)
    {
        ViewInfo *view = &status.View[f->Eye];
        view->Eye = (uint32_t)f->Eye;
        view->LastFrame = f->FrameIndex;
        view->LastEpoch = f->HistoryEpoch;
        if (status.ViewCount < (uint32_t)f->Eye + 1)
        {
            status.ViewCount = (uint32_t)f->Eye + 1;
        }
        if (error != 0)
        {
            view->Failures++;
        }
        else
        {
            view->Evaluations++;
            view->Resets += (f->Flags & FLAG_RESET) != 0;
        }
    }
    if (error == 0)
    {
        status.TotalEvaluations++;
        status.BilinearComparisons += (f->Flags & FLAG_SAMPLE_INPUT) != 0;
        status.Layout = f->Layout;
        status.Preset = f->Preset;
        status.InputWidth = (uint32_t)f->InputWidth;
        status.InputHeight = (uint32_t)f->InputHeight;
        status.OutputWidth = (uint32_t)f->OutputWidth;
        status.OutputHeight = (uint32_t)f->OutputHeight;
        status.ActiveUpscaler = f->Upscaler;
        status.ProviderVersionId = (uint64_t)f->Upscaler;
        status.LastResult = 0;
        status.State = STATE_ACTIVE;
        stereo_seen = stereo;
        snprintf(status.BackendReason, sizeof(status.BackendReason),
            "upscaler %d: %dx%d -> %dx%d", f->Upscaler, f->InputWidth, f->InputHeight,
            f->OutputWidth, f->OutputHeight);
    }
    else
    {
        status.LastResult = status.LastError = error;
        if (status.State != STATE_FAULTED)
        {
            status.FaultCount++;
            status.State = STATE_FAULTED;
            snprintf(status.BackendReason, sizeof(status.BackendReason), "%s", reason);
        }
    }
    update_neural();
    publish_completion(f, error);

    /* VR frame generation takes one real frame per stereo pair (its eye 0). */
    if (vr_enabled && stereo && f->Eye == 0)
    {
        if (error != 0)
        {
            vr.DroppedFrames++;
        }
        else
        {
            vr.RealFrames++;
            vr.GeneratedFrames++;
            vr_frames_since_enable++;
            if (f->DeltaMilliseconds > 0)
            {
                vr.DisplayHz = 2000.0f / f->DeltaMilliseconds;
            }
        }
    }

    say("evaluate camera=%d eye=%d slice=%d layout=%d input=%dx%d output=%dx%d color=%d depth=%d "
        "motion=%d target=%d mask=%d maskSize=%dx%d jitter=%.4f,%.4f motionScale=%g,%g upscaler=%d "
        "preset=%d flags=%d%s%s", f->CameraId, f->Eye, f->Slice, f->Layout, f->InputWidth,
        f->InputHeight, f->OutputWidth, f->OutputHeight, f->Color != NULL, f->Depth != NULL,
        f->Motion != NULL, f->Output != NULL, f->NeuralMask != NULL, f->NeuralMaskWidth,
        f->NeuralMaskHeight, f->JitterX, f->JitterY, f->MotionScaleX, f->MotionScaleY,
        f->Upscaler, f->Preset, f->Flags, error != 0 ? " failed: " : "",
        error != 0 ? status.BackendReason : "");
}

static void stop(const char *why)
{
    status.State = STATE_SHUTDOWN;
    status.ActiveUpscaler = 0;
    shut_down = 1;
    memset(queue, 0, sizeof(queue));
    snprintf(status.BackendReason, sizeof(status.BackendReason), "shut down (%s)", why);
    update_neural();
}

static void process_upscale(Slot *slot)
{
    uintptr_t at = (uintptr_t)slot;
    if (at < (uintptr_t)queue || at >= (uintptr_t)(queue + QUEUE_SLOTS)
        || (at - (uintptr_t)queue) % sizeof(Slot) != 0 || !slot->pending)
    {
        status.LastError = ERROR_STALE_PACKET;
        say("stale packet ignored");
        return;
    }
    Frame f = slot->frame;
    slot->pending = 0;
    switch (f.Operation)
    {
    case OP_PROBE:
        probe(&f);
        break;
    case OP_EVALUATE:
        evaluate(&f);
        break;
    case OP_SWITCH:
        status.ActiveUpscaler = f.Upscaler;
        status.LastResult = 0;
        if (f.Upscaler == 0 && status.State == STATE_ACTIVE)
        {
            status.State = STATE_READY;
        }
        update_neural();
        say("switch camera=%d upscaler=%d", f.CameraId, f.Upscaler);
        break;
    case OP_RECOVERY:
        say("recovery camera=%d state=%d faults=%u", f.CameraId, status.State, status.FaultCount);
        status.State = STATE_READY;
        status.LastResult = status.LastError = 0;
        snprintf(status.BackendReason, sizeof(status.BackendReason), "recovered");
        update_neural();
        break;
    case OP_SHUTDOWN:
        stop("shutdown packet");
        say("shutdown packet camera=%d", f.CameraId);
        break;
    default:
        status.LastResult = status.LastError = ERROR_INVALID;
        say("unknown operation %d ignored", f.Operation);
        break;
    }
}

/* ---- frame generation ------------------------------------------------------------------------ */

static uint32_t family_of(int provider)
{
    return provider == KIND_ANR ? 2u : provider == KIND_STREAMLINE ? 3u : 1u;
}

/* FrameGenerationFamily.RestartRequired, seen from the runtime. */
static int needs_restart(int provider)
{
    if (provider == 0 || fg.ProcessFamily == 0)
    {
        return 0;
    }
    if (provider == KIND_ANR && fg.ProcessFamily == 1)
    {
        return 0;
    }
    return fg.ProcessFamily != family_of(provider);
}

static void fg_update_state(void)
{
    int before = fg.State;
    int provider = fg_config.Provider;
    const char *reason = "";
    if (fg_shut_down || provider == 0)
    {
        fg.State = FG_OFF;
        reason = fg_shut_down ? "shut down" : "";
    }
    else if (fg_fault)
    {
        fg.State = FG_FAULTED;
        reason = NULL; /* set where the fault was found */
    }
    else if (fg.RestartRequired)
    {
        fg.State = FG_SUSPENDED;
        reason = "restart required: another frame-generation family is bound";
    }
    else if (fg_config.XrActive || fg_config.MenuVisible)
    {
        fg.State = FG_SUSPENDED;
        reason = fg_config.XrActive ? "XR active" : "menu open";
    }
    else if (fg_frames_in_generation == 0)
    {
        fg.State = FG_WAITING_SWAPCHAIN;
        reason = "waiting for frames";
    }
    else if (!fg_presenter)
    {
        fg.State = FG_WAITING_WINDOW;
        reason = "waiting for the presenter window";
    }
    else
    {
        fg.State = FG_ACTIVE;
    }
    if (reason != NULL)
    {
        snprintf(fg.Reason, sizeof(fg.Reason), "%s", reason);
    }
    fg.ActiveProvider = fg.State == FG_ACTIVE ? provider : 0;
    if (fg.State != before)
    {
        say("FG state %d -> %d provider=%d generation=%u multiplier=%u/%u rendered=%llu "
            "generated=%llu%s%s", before, fg.State, provider, fg.Generation, fg.ActiveMultiplier,
            fg.MaxMultiplier, (unsigned long long)fg.RenderedPresents,
            (unsigned long long)fg.GeneratedPresents, fg.Reason[0] ? " " : "", fg.Reason);
    }
}

static void fg_fail(int result, const char *reason)
{
    fg_fault = 1;
    fg.LastResult = result;
    snprintf(fg.Reason, sizeof(fg.Reason), "%s", reason);
    fg_update_state();
}

static void process_fg(FgSlot *slot)
{
    uintptr_t at = (uintptr_t)slot;
    if (at < (uintptr_t)fg_queue || at >= (uintptr_t)(fg_queue + FG_QUEUE_SLOTS)
        || (at - (uintptr_t)fg_queue) % sizeof(FgSlot) != 0 || !slot->pending)
    {
        fg.LastResult = ERROR_STALE_PACKET;
        say("stale FG packet ignored");
        return;
    }
    FgFrame f = slot->frame;
    slot->pending = 0;
    if (fg_shut_down)
    {
        return;
    }
    fg.RenderedPresents++;
    fg.LastSourceFrame = f.FrameIndex;
    fg.LastResult = 0;
    if (f.Generation == fg_config.Generation && fg_frames_in_generation++ == 0)
    {
        say("FG first present generation=%u camera=%d render=%dx%d output=%dx%d present=%llu/%llu "
            "rendered=%llu generated=%llu depth=%d motion=%d hudless=%s", f.Generation, f.CameraId,
            f.RenderWidth, f.RenderHeight, f.OutputWidth, f.OutputHeight,
            (unsigned long long)f.PresentId, (unsigned long long)fg_begun,
            (unsigned long long)fg.RenderedPresents, (unsigned long long)fg.GeneratedPresents,
            f.Depth != NULL, f.Motion != NULL,
            f.Hudless != NULL ? "texture" : (f.Flags & 4u) != 0 ? "bound-target" : "none");
    }
    fg_update_state();
    /* The presenter window shows multiplier-1 generated frames between two rendered ones. */
    if (fg.State == FG_ACTIVE)
    {
        fg.GeneratedPresents += fg.ActiveMultiplier - 1;
    }
    if (fg_capture_left > 0)
    {
        fg_capture_left--;
        uint32_t sequence = ++fg_next_retirement;
        FgRetirement *r = &fg.Retirement[(sequence - 1) % 8];
        r->Sequence = sequence;
        r->SlotTag = f.SlotTag;
        r->Generation = f.Generation;
        r->Result = 0;
        fg.RetirementCount = 0;
        for (int i = 0; i < 8; i++)
        {
            fg.RetirementCount += fg.Retirement[i].Sequence != 0;
        }
    }
}

static void on_render_event(int event, void *data)
{
    pthread_mutex_lock(&lock);
    if (event == 1)
    {
        process_upscale((Slot *)data);
    }
    else if (event == 2)
    {
        process_fg((FgSlot *)data);
    }
    pthread_mutex_unlock(&lock);
}

/* ---- exports: upscaling ---------------------------------------------------------------------- */

uint32_t BIGSCALE_GetAbiVersion(void) { return 5; }
uint32_t BIGSCALE_GetFrameSize(void) { return sizeof(Frame); }
uint32_t BIGSCALE_GetStatusSize(void) { return sizeof(Status); }
uint32_t BIGSCALE_GetCompletionSize(void) { return sizeof(Completion); }

uint32_t BIGSCALE_GetFrameLayout(uint32_t *offsets, uint32_t cap)
{
    return copy_layout(frame_layout, COUNT(frame_layout), offsets, cap);
}

uint32_t BIGSCALE_GetStatusLayout(uint32_t *offsets, uint32_t cap)
{
    return copy_layout(status_layout, COUNT(status_layout), offsets, cap);
}

uint32_t BIGSCALE_GetCompletionLayout(uint32_t *offsets, uint32_t cap)
{
    return copy_layout(completion_layout, COUNT(completion_layout), offsets, cap);
}

int32_t BIGSCALE_Initialize(const char16_t *runtime_dir, const char16_t *data_dir)
{
    char runtime[512], data[512];
    to_utf8(runtime_dir, runtime, sizeof(runtime));
    to_utf8(data_dir, data, sizeof(data));
    pthread_mutex_lock(&lock);
    initialized = 1;
    shut_down = 0;
    probed = 0;
    const char *at = getenv("BIGSCALE_STANDIN_DEVICE");
    while (at != NULL && *at != '\0')
    {
        sscanf(at, "lacks=%d", &device_lacks);
        sscanf(at, "fault-after=%u", &device_fault_after);
        sscanf(at, "queue-full-after=%u", &device_queue_full_after);
        at = strchr(at, ',');
        at = at != NULL ? at + 1 : NULL;
    }
    status.State = STATE_READY;
    status.RuntimeVersion = BIGSCALE_GetAbiVersion();
    update_completion_base();
    snprintf(status.BackendReason, sizeof(status.BackendReason), "ready");
    say("initialize runtime=%s data=%s", runtime, data);
    pthread_mutex_unlock(&lock);
    return 1;
}

void BIGSCALE_SetEngineVersion(const char *version)
{
    pthread_mutex_lock(&lock);
    snprintf(engine_version, sizeof(engine_version), "%s", version != NULL ? version : "");
    if (status.State == STATE_READY)
    {
        snprintf(status.BackendReason, sizeof(status.BackendReason), "ready for engine %s",
            engine_version);
    }
    pthread_mutex_unlock(&lock);
}

void BIGSCALE_SetNativeLog(int32_t enabled)
{
    say("native log %d", enabled);
}

void *BIGSCALE_GetRenderEvent(void)
{
    return (void *)on_render_event;
}

void *BIGSCALE_QueueFrame(const Frame *frame)
{
    void *packet = NULL;
    pthread_mutex_lock(&lock);
    if (frame == NULL || !initialized || shut_down)
    {
        /* nothing to take it */
    }
    else if (frame->Abi != 5 || frame->Size != sizeof(Frame))
    {
        status.LastResult = status.LastError = ERROR_ABI_MISMATCH;
        say("packet rejected: abi %u size %u", frame->Abi, frame->Size);
    }
    else if (!queue_full("packet"))
    {
        for (int i = 0; i < QUEUE_SLOTS && packet == NULL; i++)
        {
            Slot *slot = &queue[(queue_cursor + i) % QUEUE_SLOTS];
            if (!slot->pending)
            {
                slot->frame = *frame;
                slot->pending = 1;
                queue_cursor = (queue_cursor + i + 1) % QUEUE_SLOTS;
                packet = slot;
            }
        }
    }
    pthread_mutex_unlock(&lock);
    return packet;
}

/* 1 = filled; 0 when the caller did not pre-fill Abi 5 and this Size. */
int32_t BIGSCALE_GetStatus(Status *out)
{
    if (out == NULL || out->Abi != 5 || out->Size != sizeof(Status))
    {
        return 0;
    }
    pthread_mutex_lock(&lock);
    *out = status;
    out->Abi = 5;
    out->Size = sizeof(Status);
    pthread_mutex_unlock(&lock);
    return 1;
}

/* 1 = taken; 0 when Abi/Size do not match NeuralAbiVersion 1 and this size. */
int32_t BIGSCALE_ConfigureNeuralRendering(const NeuralConfig *config)
{
    if (config == NULL || config->Abi != 1 || config->Size != sizeof(NeuralConfig))
    {
        return 0;
    }
    pthread_mutex_lock(&lock);
    neural_enabled = config->Enabled != 0;
    update_neural();
    say("neural enabled=%d style=%d timing=%d passes=%d strength=%.2f detail=%.2f tone=%.2f "
        "mask=%d state=%d", config->Enabled, config->Style, config->Timing, config->Passes,
        config->Strength, config->Detail, config->Tone, config->CharacterMask, status.NeuralState);
    pthread_mutex_unlock(&lock);
    return 1;
}

void BIGSCALE_RequestShutdown(void)
{
    pthread_mutex_lock(&lock);
    stop("requested");
    say("shutdown requested evaluations=%llu completions=%u",
        (unsigned long long)status.TotalEvaluations, status.CompletionPublished);
    pthread_mutex_unlock(&lock);
}

void BIGSCALE_AckCompletions(uint32_t through)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 8; i++)
    {
        if (status.Completion[i].Kind != 0 && status.Completion[i].Sequence <= through)
        {
            memset(&status.Completion[i], 0, sizeof(Completion));
        }
    }
    update_completion_base();
    pthread_mutex_unlock(&lock);
}

/* ---- exports: frame generation --------------------------------------------------------------- */

uint32_t BIGSCALE_FG_GetAbiVersion(void) { return 7; }
uint32_t BIGSCALE_FG_GetConfigSize(void) { return sizeof(FgConfig); }
uint32_t BIGSCALE_FG_GetFrameSize(void) { return sizeof(FgFrame); }
uint32_t BIGSCALE_FG_GetStatusSize(void) { return sizeof(FgStatus); }

uint32_t BIGSCALE_FG_GetConfigLayout(uint32_t *offsets, uint32_t cap)
{
    return copy_layout(fg_config_layout, COUNT(fg_config_layout), offsets, cap);
}

uint32_t BIGSCALE_FG_GetFrameLayout(uint32_t *offsets, uint32_t cap)
{
    return copy_layout(fg_frame_layout, COUNT(fg_frame_layout), offsets, cap);
}

uint32_t BIGSCALE_FG_GetStatusLayout(uint32_t *offsets, uint32_t cap)
{
    return copy_layout(fg_status_layout, COUNT(fg_status_layout), offsets, cap);
}

int32_t BIGSCALE_FG_Configure(const FgConfig *config)
{
    if (config == NULL || config->Abi != 7 || config->Size != sizeof(FgConfig))
    {
        return 0;
    }
    pthread_mutex_lock(&lock);
    if (fg_shut_down)
    {
        pthread_mutex_unlock(&lock);
        return 0;
    }
    if (config->Generation != fg_config.Generation)
    {
        fg_frames_in_generation = 0;
        fg_fault = 0;
    }
    fg_config = *config;
    fg.RequestedProvider = config->Provider;
    fg.Generation = config->Generation;
    fg.MaxMultiplier = FG_DEVICE_MAX_MULTIPLIER;
    fg.ActiveMultiplier = config->Multiplier < 2 ? 2
        : config->Multiplier > FG_DEVICE_MAX_MULTIPLIER ? FG_DEVICE_MAX_MULTIPLIER
        : config->Multiplier;
    if (config->Provider != 0 && fg.ProcessFamily == 0)
    {
        fg.ProcessFamily = family_of(config->Provider);
    }
    fg.RestartRequired = (uint32_t)needs_restart(config->Provider);
    say("FG configure provider=%d generation=%u multiplier=%u capture=%d xr=%d menu=%d family=%u%s",
        config->Provider, config->Generation, config->Multiplier, config->CaptureReady,
        config->XrActive, config->MenuVisible, fg.ProcessFamily,
        fg.RestartRequired ? " restart-required" : "");
    fg_update_state();
    pthread_mutex_unlock(&lock);
    return 1;
}

/* Non-zero = filled; the callers pass a zeroed struct. */
int32_t BIGSCALE_FG_GetStatus(FgStatus *out)
{
    if (out == NULL)
    {
        return 0;
    }
    pthread_mutex_lock(&lock);
    *out = fg;
    out->Abi = 7;
    out->Size = sizeof(FgStatus);
    pthread_mutex_unlock(&lock);
    return 1;
}

void *BIGSCALE_FG_GetGameWindow(void)
{
    return &fg_game_window;
}

int32_t BIGSCALE_FG_CreatePresenterWindow(void *parent)
{
    if (parent == NULL)
    {
        return 0;
    }
    pthread_mutex_lock(&lock);
    fg.ParentHwnd = parent;
    fg_presenter = 1;
    say("FG presenter window created parent=%p", parent);
    fg_update_state();
    pthread_mutex_unlock(&lock);
    return 1;
}

void *BIGSCALE_FG_GetRenderEvent(void)
{
    return (void *)on_render_event;
}

void *BIGSCALE_FG_SubmitFrame(const FgFrame *frame)
{
    void *packet = NULL;
    pthread_mutex_lock(&lock);
    if (frame == NULL || fg_shut_down || fg_config.Provider == 0 || fg.RestartRequired)
    {
        /* nothing runs to take it */
    }
    else if (frame->Abi != 7 || frame->Size != sizeof(FgFrame))
    {
        char reason[96];
        snprintf(reason, sizeof(reason), "frame abi %u size %u does not match", frame->Abi,
            frame->Size);
        fg_fail(ERROR_ABI_MISMATCH, reason);
    }
    else if (frame->Depth == NULL || frame->Motion == NULL)
    {
        fg_fail(ERROR_MISSING_RESOURCE, frame->Depth == NULL ? "frame without depth"
            : "frame without motion vectors");
    }
    else if (!queue_full("FG frame"))
    {
        for (int i = 0; i < FG_QUEUE_SLOTS && packet == NULL; i++)
        {
            FgSlot *slot = &fg_queue[(fg_cursor + i) % FG_QUEUE_SLOTS];
            if (!slot->pending)
            {
                slot->frame = *frame;
                slot->pending = 1;
                fg_cursor = (fg_cursor + i + 1) % FG_QUEUE_SLOTS;
                packet = slot;
            }
        }
    }
    pthread_mutex_unlock(&lock);
    return packet;
}

void BIGSCALE_FG_BeginFrame(uint64_t present_id)
{
    pthread_mutex_lock(&lock);
    fg_begun = present_id;
    pthread_mutex_unlock(&lock);
}

void BIGSCALE_FG_EndSimulation(uint64_t present_id)
{
    pthread_mutex_lock(&lock);
    fg_ended = present_id;
    pthread_mutex_unlock(&lock);
}

int32_t BIGSCALE_FG_SetPresenterVisible(int32_t visible)
{
    pthread_mutex_lock(&lock);
    int result = visible == 0 || fg_presenter;
    if (result && (visible != 0) != fg_visible)
    {
        fg_visible = visible != 0;
        say("FG presenter %s rendered=%llu generated=%llu", fg_visible ? "shown" : "hidden",
            (unsigned long long)fg.RenderedPresents, (unsigned long long)fg.GeneratedPresents);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int32_t BIGSCALE_FG_RequestCapture(uint32_t pairs)
{
    pthread_mutex_lock(&lock);
    int armed = pairs > 0 && fg_capture_left == 0;
    if (armed)
    {
        fg_capture_left = pairs;
    }
    pthread_mutex_unlock(&lock);
    return armed;
}

void BIGSCALE_FG_AckCaptures(uint32_t through)
{
    pthread_mutex_lock(&lock);
    fg.RetirementCount = 0;
    for (int i = 0; i < 8; i++)
    {
        if (fg.Retirement[i].Sequence != 0 && fg.Retirement[i].Sequence <= through)
        {
            memset(&fg.Retirement[i], 0, sizeof(FgRetirement));
        }
        fg.RetirementCount += fg.Retirement[i].Sequence != 0;
    }
    pthread_mutex_unlock(&lock);
}

void BIGSCALE_FG_Shutdown(void)
{
    pthread_mutex_lock(&lock);
    fg_shut_down = 1;
    fg_presenter = fg_visible = 0;
    fg.ParentHwnd = NULL;
    memset(fg_queue, 0, sizeof(fg_queue));
    say("FG shutdown rendered=%llu generated=%llu last-present=%llu",
        (unsigned long long)fg.RenderedPresents, (unsigned long long)fg.GeneratedPresents,
        (unsigned long long)fg_ended);
    fg_update_state();
    pthread_mutex_unlock(&lock);
}

/* ---- exports: VR frame generation ------------------------------------------------------------ */

uint32_t BIGSCALE_VRFG_GetAbiVersion(void) { return 1; }
uint32_t BIGSCALE_VRFG_GetStatusSize(void) { return sizeof(VrFgStatus); }

uint32_t BIGSCALE_VRFG_GetStatusLayout(uint32_t *offsets, uint32_t cap)
{
    return copy_layout(vr_status_layout, COUNT(vr_status_layout), offsets, cap);
}

static void vr_update_state(void)
{
    int before = vr.State;
    vr.State = !vr_enabled || vr_shut_down ? 0 : vr_frames_since_enable == 0 ? 1 : 2;
    snprintf(vr.Reason, sizeof(vr.Reason), "%s", vr.State == 1 ? "waiting for stereo frames" : "");
    if (vr.State != before)
    {
        say("VRFG state %d -> %d real=%llu generated=%llu", before, vr.State,
            (unsigned long long)vr.RealFrames, (unsigned long long)vr.GeneratedFrames);
    }
}

/* 0 = success, as the VR runtime reports. */
int32_t BIGSCALE_VRFG_Configure(int32_t enabled)
{
    pthread_mutex_lock(&lock);
    if ((enabled != 0) != vr_enabled && !vr_shut_down)
    {
        vr_enabled = enabled != 0;
        vr_frames_since_enable = 0;
        say("VRFG configure enabled=%d", vr_enabled);
        vr_update_state();
    }
    pthread_mutex_unlock(&lock);
    return vr_shut_down ? ERROR_INVALID : 0;
}

/* 0 = filled; non-zero when the caller did not pre-fill Abi 1 and this Size. */
int32_t BIGSCALE_VRFG_GetStatus(VrFgStatus *out)
{
    if (out == NULL || out->Abi != 1 || out->Size != sizeof(VrFgStatus))
    {
        return ERROR_ABI_MISMATCH;
    }
    pthread_mutex_lock(&lock);
    vr_update_state();
    *out = vr;
    out->Abi = 1;
    out->Size = sizeof(VrFgStatus);
    pthread_mutex_unlock(&lock);
    return 0;
}

void BIGSCALE_VRFG_Shutdown(void)
{
    pthread_mutex_lock(&lock);
    vr_shut_down = 1;
    vr_update_state();
    say("VRFG shutdown real=%llu generated=%llu", (unsigned long long)vr.RealFrames,
        (unsigned long long)vr.GeneratedFrames);
    pthread_mutex_unlock(&lock);
}
