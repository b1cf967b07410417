namespace BigScale.Core;

using System;

// Pure decision for whether the session should enter VR, kept separate from the
// Unity XR glue so the rule itself is unit-testable. Desktop is the default; VR is
// entered only when explicitly requested.
public static class VrMode
{
    public const string RequestSwitch = "-bigwalkvr-vr";
    public const string DenySwitch = "-bigwalkvr-non-vr";

    // The last of the two switches wins, so a later argument can re-enable VR that
    // an earlier one disabled.
    public static bool IsRequested(string[] args)
    {
        if (args == null)
        {
            return false;
        }

        bool requested = false;
        foreach (string argument in args)
        {
            // Comparison ignores case, so "-BIGWALKVR-VR" also counts.
            if (string.Equals(argument, RequestSwitch, StringComparison.OrdinalIgnoreCase))
            {
                requested = true;
            }
            else if (string.Equals(argument, DenySwitch, StringComparison.OrdinalIgnoreCase))
            {
                requested = false;
            }
        }

        return requested;
    }
}
