using System;
using BigScale.Core;
using UnityEngine.XR;

namespace BigScale;

/// <summary>
/// Whether the game is drawing into a VR headset.
///
/// True when VR was requested on the command line; otherwise whether an XR device is active.
/// </summary>
internal static class VrState
{
    /// <summary>
    /// The command line is read once when the type initialises, so the answer does not change for
    /// the session.
    /// </summary>
    private static readonly bool Requested = VrMode.IsRequested(Environment.GetCommandLineArgs());

    internal static bool Active
    {
        get
        {
            if (Requested)
            {
                return true;
            }

            try
            {
                // The try guards builds where the XR settings call throws, which is then treated
                // as VR not active.
                return XRSettings.isDeviceActive;
            }
            catch
            {
                // Nothing to consult on this build, and the command line answered "no".
                return false;
            }
        }
    }
}
