/*
 * Walks the spawned player for a rendering test and, when asked, accepts a new-character dialog,
 * all driven by environment variables and run once a frame from a renderer registered in the
 * Before stage. Each frame first tries the dialog, then waits for a player entity, marks the world
 * ready, waits the configured delay (sending an optional teleport command 15 s early), captures
 * start position and heading, and moves the player along a line or a circle at a fixed speed until
 * the duration runs out. The position is set directly each frame, with height taken from the rain
 * map or held at the start. All progress lives in fields across frames, with zero in readyMs and
 * startedMs meaning that stage has not happened yet.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace VsRtx.Scene;

/// <summary>
/// Client same-process liveness game for the render spike: walk the spawned
/// player in a straight line at a fixed heading and fixed height, so that the
/// chunks coming into view stream through the pipeline while the frames keep
/// coming. A straight line makes each frame's change as small as walking
/// gets, which is what a same-process game needs.
///
/// Enabled with VS_RTX_LIVE_TEST_MOVE=<blocks per second>, for
/// VS_RTX_LIVE_TEST_MOVE_SECONDS seconds (default 60) after
/// VS_RTX_LIVE_TEST_MOVE_AFTER seconds once a world is ready and the player is
/// spawned (default 45). Heading VS_RTX_LIVE_TEST_MOVE_HEADING degrees on the
/// compass (0 south, 90 west, 180 north, 270 east); default is the direction
/// the player is looking. Height VS_RTX_LIVE_TEST_MOVE_HEIGHT above the
/// ground at each point (default 0); VS_RTX_LIVE_TEST_MOVE_LEVEL=1 keeps the
/// starting height over terrain regardless of the ground under it. For game
/// worlds only.
/// VS_RTX_LIVE_TEST_MOVE_CIRCLE=<radius in blocks> turns the straight line
/// into a circle around the start instead, looking at the centre all the way,
/// so the view keeps sweeping over geometry while the player stays near the
/// start.
/// </summary>
internal sealed class LiveTestMove : IRenderer, IDisposable
{
    const string LogPrefix = "[vspt] ";

    readonly ICoreClientAPI api;
    readonly double speed;
    readonly double afterSeconds;
    readonly double forSeconds;
    /// <summary>
    /// Read through Seconds only because that helper accepts any non-negative number, so a negative
    /// or unparsable height falls back to 0.
    /// </summary>
    readonly double height = Seconds("VS_RTX_LIVE_TEST_MOVE_HEIGHT", 0.0);
    readonly bool level = Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_MOVE_LEVEL") == "1";
    /// <summary>
    /// May be null; it is trimmed at each use and sent both before the walk starts and again when
    /// it ends.
    /// </summary>
    readonly string teleportTo = Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_MOVE_TP");
    long readyMs;
    long startedMs;
    double x, z;
    /// <summary>
    /// dirX and dirZ form a unit horizontal heading; circleRadius above zero selects circle mode,
    /// and angle is the current position on the circle in radians, measured as Atan2 of z over x.
    /// </summary>
    double dirX, dirZ, circleRadius, centreX, centreZ, angle;
    double startY;
    bool lookLogged;
    bool finished;
    bool teleported;
    LiveTestMouse mouse;
    /// <summary>
    /// Counted once per walking frame, for the share of the walk spent over liquid that is logged
    /// at the end.
    /// </summary>
    int steps, overWater;
    long characterConfirmedMs;
    int charactersConfirmed;
    long characterSeenMs;

    /// <summary>
    /// Private, so instances come only from IfWanted; a speed of 0 still registers the renderer so
    /// the dialog check runs each frame.
    /// </summary>
    LiveTestMove(ICoreClientAPI api, double speed)
    {
        this.api = api;
        this.speed = speed;
        afterSeconds = Seconds("VS_RTX_LIVE_TEST_MOVE_AFTER", 45.0);
        forSeconds = Seconds("VS_RTX_LIVE_TEST_MOVE_SECONDS", 60.0);
        api.Event.RegisterRenderer(this, EnumRenderStage.Before, "vsrtx-test-move");
        api.Logger.Notification(speed > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}Test move: armed, {speed:0.0} blocks a second for {forSeconds:0} s, {afterSeconds:0} s after the world is ready{(string.IsNullOrWhiteSpace(teleportTo) ? "" : ", from /tp " + teleportTo.Trim())}")
            : $"{LogPrefix}Test move: no move, only the character dialog confirmed when a new world opens with it");
    }

    /// <summary>
    /// The mover, when VS_RTX_LIVE_TEST_MOVE holds a speed in blocks a second,
    /// or when only the one-shot confirmation of a new world's character
    /// dialog was asked for with VS_RTX_LIVE_TEST_CONFIRM_CHARACTER alone.
    /// </summary>
    public static LiveTestMove IfWanted(ICoreClientAPI api)
    {
        // The speed must parse with invariant culture and be above zero, so "2.5" works but "2,5"
        // or "0" does not and falls through to the confirm-only check.
        if (double.TryParse(Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_MOVE"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var speed) && speed > 0)
        {
            return new LiveTestMove(api, speed);
        }
        // Null when neither variable asks for anything, so no renderer is registered at all.
        return Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_CONFIRM_CHARACTER") == "1"
            ? new LiveTestMove(api, 0)
            : null;
    }

    public double RenderOrder => -0.5;
    public int RenderRange => 0;

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        // Runs before the early return so the dialog is handled even with speed 0, after
        // finishing, or before a player entity exists.
        ConfirmCharacterIfWanted();
        var self = api.World.Player?.Entity;
        if (finished || self == null || speed <= 0) return;
        var now = api.ElapsedMilliseconds;
        // The first frame with a player entity only records the time and returns, so the delay
        // counts from here.
        if (readyMs == 0)
        {
            readyMs = now;
            api.Logger.Notification($"{LogPrefix}Test move: the world is ready");
            return;
        }
        if (startedMs == 0)
        {
            // A logged /tp lands during the wait, like an operator's own, so
            // that an automated run can carry the test to a spot it could not
            // walk to from the save. The teleport comes 15 s early so the
            // new surroundings stream in before the walk begins.
            if (!teleported && !string.IsNullOrWhiteSpace(teleportTo)
                && now - readyMs >= Math.Max(0, afterSeconds - 15) * 1000)
            {
                teleported = true;
                // A value starting with "/" is sent as is, otherwise it is prefixed, so "100 120
                // -40" becomes "/tp 100 120 -40". With the default 45 s delay the command goes at
                // 30 s; a delay under 15 s sends it on the first waiting frame.
                api.SendChatMessage(teleportTo.Trim().StartsWith('/')
                    ? teleportTo.Trim() : "/tp " + teleportTo.Trim());
                api.Logger.Notification($"{LogPrefix}Test move: teleporting to {teleportTo.Trim()}");
            }
            if (now - readyMs < afterSeconds * 1000) return;
            if (double.TryParse(Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_MOVE_HEADING"),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var heading))
            {
                // The compass heading: 0 south, 90 west, 180 north, 270 east
                var radians = heading * Math.PI / 180;
                // Heading 0 gives (0, 1), 90 gives (-1, 0), 180 gives (0, -1).
                dirX = -Math.Sin(radians);
                dirZ = Math.Cos(radians);
            }
            else
            {
                var view = self.Pos.GetViewVector();
                var viewLength = Math.Sqrt(view.X * view.X + view.Z * view.Z);
                // The view projected onto the ground and normalised; looking straight up or down
                // leaves almost no horizontal part, so the walk falls back to +X.
                if (viewLength > 1e-6) { dirX = view.X / viewLength; dirZ = view.Z / viewLength; }
                else { dirX = 1; dirZ = 0; }
            }
            x = self.Pos.X; z = self.Pos.Z;
            startY = self.Pos.Y;
            startedMs = now;
            // The optional mouse movement runs along with the walk.
            mouse = LiveTestMouse.StartIfWanted(api);
            if (double.TryParse(Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_MOVE_CIRCLE"),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var circle) && circle > 0)
            {
                // A circle instead of the line: same start, same speed round the
                // circumference, looking at the centre all the way, so the view
                // sweeps over geometry without the player going anywhere
                circleRadius = circle; centreX = x; centreZ = z;
                // The captured spot becomes the centre and the angle follows the heading, so with
                // heading (1, 0) and radius 20 the angle is 0 and the walk starts 20 blocks along
                // +X; the player jumps there on the first step.
                angle = Math.Atan2(dirZ, dirX);
                x = centreX + circle * Math.Cos(angle);
                z = centreZ + circle * Math.Sin(angle);
                api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}Test move: from {x:0.0}, {z:0.0} on a circle of {circle:0} blocks around {centreX:0.0}, {centreZ:0.0}, looking at the centre, at {speed:0.0} blocks a second for {forSeconds:0} s, clock {Stopwatch.GetTimestamp()}"));
            }
            else api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}Test move: from {x:0.0}, {self.Pos.Y:0.0}, {z:0.0} towards ({dirX:0.00}, {dirZ:0.00}) at {speed:0.0} blocks a second for {forSeconds:0} s, clock {Stopwatch.GetTimestamp()}"));
        }
        // Checked before moving, so the start frame itself takes a step with an elapsed time of
        // zero.
        if (now - startedMs > forSeconds * 1000)
        {
            finished = true;
            // Stop the mouse movement the walk started
            mouse?.Dispose();
            mouse = null;
            // Max(1, steps) keeps the percentage at 0 rather than dividing by zero when no step
            // was taken.
            api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}Test move: done at {x:0.0}, {self.Pos.Y:0.0}, {z:0.0}, clock {Stopwatch.GetTimestamp()}; {100.0 * overWater / Math.Max(1, steps):0} % of it over water"));
            // The teleport is sent once more at the end.
            if (!string.IsNullOrWhiteSpace(teleportTo))
            {
                api.SendChatMessage(teleportTo.Trim().StartsWith('/')
                    ? teleportTo.Trim() : "/tp " + teleportTo.Trim());
            }
            return;
        }
        // deltaTime is capped at 0.1 s, so a half-second hitch at 4 blocks a second moves 0.4
        // blocks, not 2; after slow frames the walk covers less than speed times duration.
        var step = speed * Math.Min(deltaTime, 0.1);
        if (circleRadius > 0)
        {
            // Advancing by step over radius keeps the arc length equal to the step: 4 blocks a
            // second at 60 frames is about 0.067 blocks, or 0.0033 radians on a radius of 20.
            angle += step / circleRadius;
            x = centreX + circleRadius * Math.Cos(angle);
            z = centreZ + circleRadius * Math.Sin(angle);
        }
        else { x += dirX * step; z += dirZ * step; }
        // Without a rain-map height (zero or less) the current Y is kept instead.
        var ground = api.World.BlockAccessor.GetRainMapHeightAt((int)Math.Floor(x), (int)Math.Floor(z));
        // Ground 64 with height 2 puts the feet at 67, one block above the top block plus the
        // extra height.
        var y = level ? startY : (ground > 0 ? ground + 1 + height : self.Pos.Y);
        steps++;
        // Tests the rain-map top block of the column, so a step counts as over water when that
        // block is a liquid.
        if (ground > 0 && api.World.BlockAccessor.GetBlock(new BlockPos((int)Math.Floor(x), ground, (int)Math.Floor(z))).IsLiquid()) overWater++;
        self.Pos.SetPos(x, y, z);
        // Cleared every frame so no velocity carries over between the positions set here.
        self.Pos.Motion.Set(0, 0, 0);
        if (circleRadius > 0)
        {
            // Look at the ground at the centre rather than at its altitude, so
            // that rising or falling ground does not change the pitch while the
            // view is supposed to only turn
            var centreGround = api.World.BlockAccessor.GetRainMapHeightAt(
                (int)Math.Floor(centreX), (int)Math.Floor(centreZ));
            // The eye is taken 1.6 above the feet; the target is 2 above the centre's ground, or
            // at the player's own feet height when the centre has no rain-map height, which gives
            // a dy of -1.6.
            var eyeY = y + 1.6;
            LookAt(self, centreX - x,
                (centreGround > 0 ? centreGround + 2 : y) - eyeY,
                centreZ - z);
        }
    }

    /// <summary>Turns the player to look at the point that is dx, dy, dz away,
    /// by setting the two angles on the entity the view is built from and on
    /// the world's mouse state the controls also read.</summary>
    void LookAt(EntityPlayer self, double dx, double dy, double dz)
    {
        var length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // A target at the eye itself has no direction, so the current angles are left as they are.
        if (length < 1e-6) return;
        dx /= length; dy /= length; dz /= length;
        // Every combination of the angles' quadrants is tried, and the one
        // whose view faces the point most closely is kept.
        var pitch0 = (float)Math.Asin(Math.Clamp(dy, -1, 1));
        // Pitch is built around π, so level ground gives π, and each quadrant tries π plus or
        // minus pitch0 with yaw0 or yaw0 plus π. The angles on the entity are changed while
        // scoring; only the best pair is kept afterwards.
        var yaw0 = (float)Math.Atan2(-dx, -dz);
        double bestDot = double.NegativeInfinity;
        float bestPitch = self.Pos.Pitch, bestYaw = self.Pos.Yaw;
        for (var quadrant = 0; quadrant < 4; quadrant++)
        {
            var pitch = (quadrant & 1) == 0 ? (float)Math.PI + pitch0 : (float)Math.PI - pitch0;
            var yaw = (quadrant & 2) == 0 ? yaw0 : yaw0 + (float)Math.PI;
            self.Pos.Pitch = pitch; self.Pos.Yaw = yaw;
            var view = self.Pos.GetViewVector();
            // Both vectors have unit length, so the dot is the cosine of the angle between view
            // and target, 1 for a perfect match.
            var dot = view.X * dx + view.Y * dy + view.Z * dz;
            if (dot > bestDot) { bestDot = dot; bestPitch = pitch; bestYaw = yaw; }
        }
        // Fold the yaw into one turn and keep the pitch a little short of a
        // quarter turn either side of level.
        self.Pos.Yaw = GameMath.Mod(bestYaw, GameMath.TWOPI);
        // The bounds sit 0.015 radians inside π/2 and 3π/2.
        self.Pos.Pitch = GameMath.Clamp(bestPitch, 1.5857964f, 4.697389f);
        if (api.World is ClientMain main) { main.mouseYaw = self.Pos.Yaw; main.mousePitch = self.Pos.Pitch; }
        if (!lookLogged)
        {
            lookLogged = true;
            api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}Test move: looking at the centre, yaw {self.Pos.Yaw:0.00} pitch {self.Pos.Pitch:0.00}, the view along the target {bestDot:0.000}"));
        }
    }

    /// <summary>
    /// Accepts a new character dialog once it has been open for a moment,
    /// when VS_RTX_LIVE_TEST_CONFIRM_CHARACTER=1. Up to five
    /// confirmations a second apart, so a dialog that comes back once while the
    /// first is still closing is not missed.
    /// </summary>
    void ConfirmCharacterIfWanted()
    {
        var now = api.ElapsedMilliseconds;
        // The variable is read each frame; after five confirmations or within one second of the
        // last, nothing is looked at.
        if (charactersConfirmed >= 5 || now - characterConfirmedMs < 1000
            || Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_CONFIRM_CHARACTER") != "1") return;
        foreach (var gui in api.Gui.OpenedGuis)
        {
            // Matched by type name, so no reference to the dialog's type is needed.
            if (gui.GetType().Name != "GuiDialogCreateCharacter") continue;
            // Give the dialog a moment to finish waking up, so that its own
            // OnConfirm path, the one its button takes, is the one run.
            if (characterSeenMs == 0) characterSeenMs = now;
            // Returns rather than continuing, so only the first matching dialog is timed; the 1.5
            // s count restarts after each confirmation.
            if (now - characterSeenMs < 1500) return;
            // Its own OnConfirm, the same one the button calls, so that what
            // it does with the look the player made is the usual thing.
            // Not a synthesised click: the dialog's hit-testing works
            // from the window mouse position rather than the one it was given,
            // so such a click goes to the element in that spot rather than to
            // the confirm button under it.
            var confirm = gui.GetType().GetMethod("OnConfirm", BindingFlags.Instance | BindingFlags.NonPublic);
            // Counters move before the call, so a missing method still uses up one of the five
            // attempts and the one-second spacing.
            characterConfirmedMs = now;
            characterSeenMs = 0;
            charactersConfirmed++;
            confirm?.Invoke(gui, null);
            api.Logger.Notification($"{LogPrefix}Test move: the character dialog confirmed" +
                (confirm == null ? " (no OnConfirm found)" : ""));
            return;
        }
    }

    /// <summary>
    /// A missing, unparsable or negative value gives the fallback, so "-5" for the delay means the
    /// default 45 s.
    /// </summary>
    static double Seconds(string variable, double fallback) =>
        double.TryParse(Environment.GetEnvironmentVariable(variable), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var value) && value >= 0 ? value : fallback;

    /// <summary>
    /// Stops the mouse movement if the walk had started it and takes the renderer off the Before
    /// stage.
    /// </summary>
    public void Dispose()
    {
        mouse?.Dispose();
        mouse = null;
        api.Event.UnregisterRenderer(this, EnumRenderStage.Before);
    }
}
