/*
 * Raw mouse input for looking around: the native library reads the mouse's own counts on a thread
 * of its own (no pointer acceleration, no dropped events under a slow frame), and the engine's
 * mouse-look hook takes this frame's counts in place of the window's cursor deltas while the
 * cursor is grabbed. With the cursor free (a dialog open) the hook falls through and the game's own
 * cursor handling is back in charge; the counts moved meanwhile are dropped, so the view does not
 * jump when the cursor is grabbed again.
 */
using Vintagestory.API.Client;
using VsRtx.Engine;

namespace VsRtx.Scene;

/// <summary>Feeds the native raw mouse counts to the engine's mouse-look hook.</summary>
internal sealed class MouseLook : IDisposable
{
    readonly ICoreClientAPI api;
    double lastX, lastY;
    bool wasGrabbed;

    readonly RtxMouseLookHandler handler;

    MouseLook(ICoreClientAPI api)
    {
        this.api = api;
        handler = Look;
    }

    /// <summary>Starts the native reader and installs the hook; null where the library cannot read the mouse.</summary>
    public static MouseLook? Start(ICoreClientAPI api)
    {
        try
        {
            if (LiveNative.MouseStart() != 1)
            {
                api.Logger.Notification("[vspt] Mouse look: the cursor's, as vanilla (this system gives no raw mouse input).");
                return null;
            }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            api.Logger.Notification("[vspt] Mouse look: the cursor's, as vanilla (" + e.Message + ").");
            return null;
        }
        var look = new MouseLook(api);
        LiveNative.MouseRead(out var totals);
        (look.lastX, look.lastY) = (totals.RawX, totals.RawY);
        RtxInput.MouseLook = look.handler;
        RtxInput.OwnsRawInput = true;
        api.Logger.Notification("[vspt] Mouse look: raw mouse input.");
        return look;
    }

    /// <summary>The engine's hook: this frame's counts while grabbed; false hands the frame to the cursor.</summary>
    bool Look(bool grabbed, out float deltaX, out float deltaY)
    {
        deltaX = deltaY = 0;
        if (LiveNative.MouseRead(out var totals) != 1) return false;
        double x = totals.RawX - lastX, y = totals.RawY - lastY;
        (lastX, lastY) = (totals.RawX, totals.RawY);
        if (grabbed != wasGrabbed)
        {
            // The native side keeps the pointer where it was while the view is turned by counts.
            LiveNative.MouseHoldLook(grabbed ? 1 : 0, api.Render.FrameWidth / 2.0, api.Render.FrameHeight / 2.0);
            wasGrabbed = grabbed;
            // Counts from before the grab belong to the cursor, not the view.
            return false;
        }
        if (!grabbed) return false;
        (deltaX, deltaY) = ((float)x, (float)y);
        return true;
    }

    public void Dispose()
    {
        if (RtxInput.MouseLook == handler) RtxInput.MouseLook = null;
        RtxInput.OwnsRawInput = false;
        if (wasGrabbed) LiveNative.MouseHoldLook(0, 0, 0);
        LiveNative.MouseStop();
    }
}
