/*
 * Lets an outside supplier in RtxInput replace the window's mouse look. TakeMouseLook polls it
 * once per frame and caches the result, MouseDelta then puts the cached deltas in place, and
 * Smoothing and DirectMouseMode follow the supplier's flags. TakeMouseLook has to run before
 * MouseDelta in a frame.
 */
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;

namespace VsRtx.Engine;

/// <summary>
/// What the hooked input sites do with a supplier installed, behind one test
/// apiece: TakeMouseLook returns at the first one, the other two change a
/// number only when the supplier says its own stream is in charge right now.
/// </summary>
internal static class RtxInputSites
{
    // What the supplier read at the top of this frame, kept so both sites the
    // look can arrive at agree, and so neither site asks twice about one frame.
    static bool lookLive;
    static float lookX;
    static float lookY;

    /// <summary>
    /// Whether the supplier reported a non-zero look delta this frame.
    /// </summary>
    internal static bool LookMoved;

    internal static void TakeMouseLook(NativeWindow window)
    {
        // Both are cleared first, so a frame with no supplier never reuses the last frame's
        // deltas.
        lookLive = false;
        LookMoved = false;
        // The supplier is told whether the client has the pointer captured:
        // a focused window with the cursor grabbed.
        var handler = RtxInput.MouseLook;
        if (handler is not null)
        {
            lookLive = handler(window.IsFocused && window.CursorState == CursorState.Grabbed, out lookX, out lookY);
            // A live supplier reporting (0, 0) still overrides the deltas but leaves LookMoved
            // false.
            LookMoved = lookLive && (lookX != 0 || lookY != 0);
        }
    }

    /// <summary>
    /// What the client substitutes for the window's own two deltas at the top
    /// of both event paths, while its own stream is in charge.
    /// </summary>
    internal static void MouseDelta(ref float xdelta, ref float ydelta)
    {
        if (lookLive)
        {
            xdelta = lookX;
            ydelta = lookY;
        }
    }

    /// <summary>
    /// What the client multiplies both mouse smoothing calls' factor by,
    /// which its own method already clamps to one, so a 1 is a supplier that
    /// smooths what it read itself, once, rather than the client smoothing
    /// twice.
    /// </summary>
    internal static void Smoothing(ref double fac)
    {
        if (RtxInput.OwnSmoothing) fac = 1;
    }

    /// <summary>
    /// The pointer mode the window would have put itself in, which a supplier
    /// holding its own raw input refuses.
    /// </summary>
    internal static bool DirectMouseMode(bool enabled)
    {
        // While the supplier owns raw input this always returns false; otherwise the window's
        // request passes through.
        return enabled && !RtxInput.OwnsRawInput;
    }
}
