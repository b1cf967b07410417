namespace BigScale.Core;

using System.Collections.Generic;

// Per-camera, per-eye bookkeeping of executed and retired feeds, kept free of Unity
// so it stays testable. It is instance state rather than globals so separate
// harnesses cannot share history by accident.
public sealed class ViewHistory
{
    // One generation counter per camera; an eye's feed only counts under its
    // camera's current generation.
    private readonly Dictionary<int, Camera> _cameras = new();

    // Declare a cooperating eye without clearing any history it already has.
    public void ObserveEye(int cameraId, int eye) => CameraFor(cameraId).Eyes.TryAdd(eye, new View());

    public int ExpectedEyes(int cameraId) =>
        _cameras.TryGetValue(cameraId, out Camera camera) ? camera.Eyes.Count : 0;

    public int Generation(int cameraId) =>
        _cameras.TryGetValue(cameraId, out Camera camera) ? camera.Generation : 0;

    /// <summary>
    /// Bumping the generation makes every earlier retirement stale without touching the per-eye
    /// records.
    /// </summary>
    public void AdvanceGeneration(int cameraId) => CameraFor(cameraId).Generation++;

    public bool ConsumeEpochChange(int cameraId, int eye, int epoch)
    {
        Camera camera = CameraFor(cameraId);
        if (!camera.Eyes.TryGetValue(eye, out View record))
        {
            camera.Eyes[eye] = record = new View();
        }

        // Returns true only the first time an epoch is seen per eye; SentEpoch starts at
        // int.MinValue, so the first epoch always counts.
        if (record.SentEpoch == epoch)
        {
            return false;
        }

        record.SentEpoch = epoch;
        return true;
    }

    public void RecordExecution(int cameraId, int eye, int frameIndex, int epoch, bool succeeded)
    {
        Camera camera = CameraFor(cameraId);
        if (!camera.Eyes.TryGetValue(eye, out View record))
        {
            camera.Eyes[eye] = record = new View();
        }

        // A feed from another generation is counted as a failure.
        if (epoch != camera.Generation)
        {
            record.Failures++;
            return;
        }

        // Diagnostic only: success of the encode, not GPU completion.
        if (!succeeded)
        {
            record.Failures++;
            return;
        }

        record.Executions++;
        // An out-of-order report for an older frame counts as an execution but never moves the
        // mark back.
        if (frameIndex > record.LastExecutedFrame)
        {
            record.LastExecutedFrame = frameIndex;
        }
    }

    // Success counts; a rejected feed must not look like a fed history. Failures are
    // counted separately for diagnostics.
    public void RecordRetirement(
        int cameraId, int eye, int frameIndex, int epoch, bool succeeded,
        UpscalerKind upscaler, UpscalingPreset preset,
        int inputWidth, int inputHeight, int outputWidth, int outputHeight)
    {
        Camera camera = CameraFor(cameraId);
        if (!camera.Eyes.TryGetValue(eye, out View record))
        {
            camera.Eyes[eye] = record = new View();
        }

        // A stale-epoch retirement keeps the last good frame; a failed one erases it, so
        // incoherence is shown at once.
        if (!succeeded || epoch != camera.Generation)
        {
            record.Failures++;
            if (!succeeded)
            {
                record.LastRetiredFrame = -1;
                record.LastRetiredEpoch = -1;
            }

            return;
        }

        record.Retirements++;
        record.LastRetiredFrame = frameIndex;
        record.LastRetiredEpoch = epoch;
        // What the retirement actually consumed: its mode and the reported sizes.
        record.RetiredInputWidth = inputWidth;
        record.RetiredInputHeight = inputHeight;
        record.RetiredOutputWidth = outputWidth;
        record.RetiredOutputHeight = outputHeight;
        record.RetiredUpscaler = upscaler;
        record.RetiredPreset = preset;
    }

    // True only when every expected eye's last retired frame is this index and
    // carries the camera's current epoch.
    public bool AllEyesRetired(int cameraId, int frameIndex, int epoch)
    {
        // A camera with no eyes has retired nothing, not everything.
        if (!_cameras.TryGetValue(cameraId, out Camera camera) || camera.Eyes.Count == 0)
        {
            return false;
        }

        if (camera.Generation != epoch)
        {
            return false;
        }

        foreach (View record in camera.Eyes.Values)
        {
            if (record.LastRetiredFrame != frameIndex || record.LastRetiredEpoch != epoch)
            {
                return false;
            }
        }

        return true;
    }

    // The frame index every expected eye has retired in the current generation.
    // Any failed feed, missing eye, stale epoch, or differing frame index yields -1.
    public int LastFullyRetiredFrame(int cameraId)
    {
        if (!_cameras.TryGetValue(cameraId, out Camera camera) || camera.Eyes.Count == 0)
        {
            return -1;
        }

        int minimum = -1;
        foreach (View record in camera.Eyes.Values)
        {
            if (record.LastRetiredEpoch != camera.Generation)
            {
                return -1;
            }

            if (record.LastRetiredFrame < 0)
            {
                return -1;
            }

            if (minimum < 0)
            {
                minimum = record.LastRetiredFrame;
            }
            else if (minimum != record.LastRetiredFrame)
            {
                return -1;
            }
        }

        return minimum;
    }

    // Coherent retired frame for a camera: every expected eye retired the same frame
    // in the current generation under one upscaling mode and preset.
    // Fills `summary` (no allocation on the caller's side).
    public bool TryGetRetiredFrame(int cameraId, RetiredFrameSummary summary)
    {
        summary.Clear();
        if (!_cameras.TryGetValue(cameraId, out Camera camera) || camera.Eyes.Count == 0)
        {
            return false;
        }

        if (camera.Eyes.Count > RetiredFrameSummary.MaxEyes)
        {
            return false;
        }

        int frame = -1;
        UpscalerKind upscaler = UpscalerKind.Off;
        UpscalingPreset preset = UpscalingPreset.Quality;
        bool first = true;
        foreach (View record in camera.Eyes.Values)
        {
            if (record.LastRetiredEpoch != camera.Generation)
            {
                return false;
            }

            if (record.LastRetiredFrame < 0)
            {
                return false;
            }

            if (first)
            {
                frame = record.LastRetiredFrame;
                upscaler = record.RetiredUpscaler;
                preset = record.RetiredPreset;
                first = false;
            }
            else if (frame != record.LastRetiredFrame ||
                     upscaler != record.RetiredUpscaler || preset != record.RetiredPreset)
            {
                return false;
            }
        }

        summary.FrameIndex = frame;
        summary.Generation = camera.Generation;
        summary.Upscaler = upscaler;
        summary.Preset = preset;
        // Eyes are written in order 0, then 1, whatever order the dictionary holds them in; an eye
        // id outside 0..1 is left out.
        for (int eye = 0; eye < RetiredFrameSummary.MaxEyes; eye++)
        {
            if (camera.Eyes.TryGetValue(eye, out View record))
            {
                summary.Eyes[summary.EyeCount++] = new RetiredEye
                {
                    Eye = eye,
                    InputWidth = record.RetiredInputWidth,
                    InputHeight = record.RetiredInputHeight,
                    OutputWidth = record.RetiredOutputWidth,
                    OutputHeight = record.RetiredOutputHeight,
                };
            }
        }

        // Can be false when the frame checks pass but no eye id is 0 or 1.
        return summary.EyeCount > 0;
    }

    public int LastExecutedFrame(int cameraId)
    {
        if (!_cameras.TryGetValue(cameraId, out Camera camera) || camera.Eyes.Count == 0)
        {
            return -1;
        }

        int best = -1;
        foreach (View record in camera.Eyes.Values)
        {
            if (record.LastExecutedFrame > best)
            {
                best = record.LastExecutedFrame;
            }
        }

        return best;
    }

    // Clear a destroyed camera so a new one using the same instance id cannot inherit
    // an older history.
    public void Forget(int cameraId) => _cameras.Remove(cameraId);

    public void Clear() => _cameras.Clear();

    private Camera CameraFor(int cameraId)
    {
        if (!_cameras.TryGetValue(cameraId, out Camera camera))
        {
            camera = new Camera();
            _cameras[cameraId] = camera;
        }

        return camera;
    }
    private sealed class Camera
    {
        public int Generation;
        public readonly Dictionary<int, View> Eyes = new();
    }

    private sealed class View
    {
        public long Executions;
        public long Retirements;
        public long Failures;
        public int LastExecutedFrame = -1;
        public int LastRetiredFrame = -1;
        public int LastRetiredEpoch = -1;

        // The sizes/mode the last retirement consumed, for the HUD.
        public int RetiredInputWidth;
        public int RetiredInputHeight;
        public int RetiredOutputWidth;
        public int RetiredOutputHeight;
        public UpscalerKind RetiredUpscaler;
        public UpscalingPreset RetiredPreset = UpscalingPreset.Quality;
        public int SentEpoch = int.MinValue;
    }
}
