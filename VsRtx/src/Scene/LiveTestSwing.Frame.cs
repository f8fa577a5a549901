/*
 * The frame side of the swing test: waits for the scene to settle, then runs the turns one after
 * another, each followed by its pause. With the mouse, two calibration turns (one each way) come
 * first, so the counts for a full turn are learned before the measured ones; each turn's counts go
 * out from a thread of their own (Hand). After the last turn the sends are written out and the test
 * ends.
 */
using System.Diagnostics;
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsRtx.Scene;

internal sealed partial class LiveTestSwing
{
    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (finished || api.World.Player?.Entity is not EntityPlayer self) return;
        double now = clock.Elapsed.TotalSeconds;
        if (!settled)
        {
            if (!Settled(now)) return;
            settled = true;
            calibrating = mouse;
            pauseUntil = now;
        }

        // The inventory a turn opened is closed again once the turn has come to rest.
        if (menuCloseAt >= 0 && now >= menuCloseAt)
        {
            menuCloseAt = -1;
            if (!api.Input.MouseGrabbed) PressE();
        }

        if (swingStart >= 0)
        {
            Swinging(self, now, deltaTime);
            return;
        }
        if (now < pauseUntil) return;

        if (calibrating && calibrations >= 2) calibrating = false;
        if (!calibrating && swing >= cycles * 2)
        {
            finished = true;
            if (mouse) WriteSends();
            api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}Test swing: all {cycles * 2} turns done, clock {Stopwatch.GetTimestamp()}"));
            return;
        }
        // Sent moves go to whichever window has the focus, so a mouse turn waits for it.
        if (mouse && !OursHasFocus())
        {
            if (!focusWaitLogged) api.Logger.Notification($"{LogPrefix}Test swing: waiting for the game's window to have the focus");
            focusWaitLogged = true;
            return;
        }

        if (!calibrating) swing++;
        // Turns alternate, clockwise first: there and back again.
        clockwise = calibrating ? calibrations % 2 == 0 : swing % 2 == 1;
        swingStart = now;
        swingStartQpc = Stopwatch.GetTimestamp();
        startYaw = lastYaw = self.Pos.Yaw;
        turned = longestFrame = 0;
        swingFrames = stillFrames = 0;
        inputEnd = -1;
        quarterLogged = menuLogged = false;
        menuSwing = mouse && !calibrating && menuAt >= 0;
        Interlocked.Exchange(ref menuPressedQpc, 0);
        api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
            $"{LogPrefix}Test swing: {Label()} {(clockwise ? "clockwise" : "anticlockwise")} from heading {Heading(self):0}°, clock {swingStartQpc}"));
        if (!mouse) return;

        // Moving the mouse right turns the view clockwise.
        int counts = (int)Math.Round(2 * Math.PI / yawPerCount[clockwise ? 0 : 1]) * (clockwise ? 1 : -1);
        handOwed = counts;
        handDone = false;
        hand = new Thread(() => Hand(counts)) { IsBackground = true, Name = "vsrtx swing hand", Priority = ThreadPriority.Highest };
        hand.Start();
    }
}
