namespace BigScale.Core;


// Pure classification of XR camera eyes, testable without Unity or OpenXR.
public static class ViewIdentity
{
    public const int Layout2D = 0;
    public const int LayoutArray = 1;

    // Multipass: one pass per eye, no array textures. The eye is identified by its
    // multipass id and the array slice is always 0.
    public const int LayoutPacked = 2;

    // A 2D camera has one view; any stereo layout has two.
    public static int ExpectedEyes(int layout) => layout == Layout2D ? 1 : 2;

    // The eye a graph event renders: the array slice for array layouts, the
    // multipass id for multipass, and 0 otherwise.
    public static int EyeForPacket(int layout, int slice, int multipassId)
    {
        return layout switch
        {
            Layout2D => 0,
            LayoutArray => slice,
            LayoutPacked => multipassId < 0 ? 0 : multipassId,
            _ => 0,
        };
    }

    // Array layouts use the real slice; every other layout uses slice 0.
    public static int SliceForPacket(int layout, int slice) =>
        layout == LayoutArray ? slice : 0;

    public static bool IsSinglePassStereo(int layout) => layout == LayoutArray;
}
