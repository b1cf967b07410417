namespace BigScale.Core;

// The sizes one eye consumed in a retired frame.
public struct RetiredEye
{
    public int Eye;
    public int InputWidth;
    public int InputHeight;
    public int OutputWidth;
    public int OutputHeight;
}

// A coherent retired frame across a camera's eyes, filled without allocation.
public sealed class RetiredFrameSummary
{
    /// <summary>
    /// Matches ViewIdentity's two-eye stereo layouts; cameras with more eyes yield no summary.
    /// </summary>
    public const int MaxEyes = 2;

    public readonly RetiredEye[] Eyes = new RetiredEye[MaxEyes];
    public int EyeCount;
    public int FrameIndex = -1;
    public int Generation = -1;
    public UpscalerKind Upscaler;
    public UpscalingPreset Preset;

    public void Clear()
    {
        // The Eyes entries are not wiped; EyeCount alone marks how many of them are valid.
        EyeCount = 0;
        FrameIndex = -1;
        Generation = -1;
        Upscaler = UpscalerKind.Off;
        Preset = UpscalingPreset.Quality;
    }
}
