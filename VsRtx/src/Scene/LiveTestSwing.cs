/*
 * Drives the player's view through timed full turns for testing and logs how each one went.
 * Settled reads the native view's stats to decide when chunk loading has been quiet long enough.
 * Swinging then runs on each frame of a turn, either setting the yaw itself or measuring the yaw
 * that Hand's background thread produces with relative mouse moves. Finish closes the turn,
 * updates the learned radians per count and schedules the pause. Hand passes its totals to the
 * frame side through fields it writes before setting the volatile handDone flag. WriteSends dumps
 * the timing of every recorded move to a CSV.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace VsRtx.Scene;

/// <summary>
/// Swings the player around from inside the game, once the view has settled, and logs how each turn went. Arm it with
/// <c>VS_RTX_LIVE_TEST_SWING=cycles</c>, where <c>cycles</c> is the number of full 360° turns there and back. It does
/// nothing unless asked.
///
/// By default the mouse is driven, with relative moves sent from a thread of its own at
/// <c>VS_RTX_LIVE_TEST_SWING_HZ</c> (1000 by default). <c>VS_RTX_LIVE_TEST_SWING_INPUT=direct</c> sets the yaw
/// directly instead, frame by frame.
///
/// The duration of a turn can be given with <c>VS_RTX_LIVE_TEST_SWING_MS</c>, and the stillness after each with
/// <c>VS_RTX_LIVE_TEST_SWING_PAUSE</c>.
///
/// <c>VS_RTX_LIVE_TEST_SWING_CAMERA=third|overhead</c> puts the camera in that mode once the scene has settled.
///
/// <c>VS_RTX_LIVE_TEST_SWING_MENU</c> is the fraction of a turn at which the inventory's key is pressed.
/// </summary>
internal sealed partial class LiveTestSwing : IRenderer, IDisposable
{
    private const string LogPrefix = "[vspt] ";

    /// <summary>
    /// Radians turned per count of the mouse at a sensitivity of one hundred: the starting guess, corrected after each
    /// turn.
    /// </summary>
    private const double YawPerSensitiveCount = 0.002;

    /// <summary>The input types and flags <c>SendInput</c> takes for a relative mouse move and a scan-code key.</summary>
    private const uint InputMouse = 0, MouseEventMove = 1;

    /// <summary>
    /// KeyEventKeyUp and KeyEventScanCode are flags, so PressE ORs them together for the release
    /// event of a scan-code key.
    /// </summary>
    private const uint InputKeyboard = 1, KeyEventKeyUp = 2, KeyEventScanCode = 8;

    /// <summary>The inventory key, E by default. Scan codes are the same whatever the layout.</summary>
    private const ushort ScanCodeE = 18;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, [In] Input[] inputs, int size);

    /// <summary>
    /// The same user32 export is bound a second time under another managed signature, one for each
    /// struct layout.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendInput", SetLastError = true)]
    private static extern uint SendKeys(uint count, [In] KeyInput[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    /// <summary>
    /// OursHasFocus uses this to find the process that owns the foreground window; a zero return
    /// means the lookup failed.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    private readonly ICoreClientAPI api;
    /// <summary>
    /// Returns the native view handle that Settled reads stats from; zero means there is no view
    /// yet.
    /// </summary>
    private readonly Func<nint> live;
    private readonly int cycles;
    /// <summary>
    /// Mouse input is the default; only "direct", in any case, switches to setting the yaw every
    /// frame.
    /// </summary>
    private readonly bool mouse = !string.Equals(
        Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_SWING_INPUT"), "direct", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Number rejects unset, unparsable and negative values, so none of these settings is ever
    /// negative.
    /// </summary>
    private readonly double swingMs = Number("VS_RTX_LIVE_TEST_SWING_MS", 500);
    private readonly double pauseSeconds = Number("VS_RTX_LIVE_TEST_SWING_PAUSE", 5);
    private readonly double settleSeconds = Number("VS_RTX_LIVE_TEST_SWING_SETTLE", 10);
    private readonly double afterSeconds = Number("VS_RTX_LIVE_TEST_SWING_AFTER", 20);
    private readonly double settleMaxSeconds = Number("VS_RTX_LIVE_TEST_SWING_SETTLE_MAX", 120);
    /// <summary>
    /// The clamp keeps the tick period between 1/8000 s and 1/60 s; 1000 Hz gives 1 ms.
    /// </summary>
    private readonly double hz = Math.Clamp(Number("VS_RTX_LIVE_TEST_SWING_HZ", 1000), 60, 8000);
    /// <summary>
    /// Hand caps this at one, so the key is pressed no later than the end of the turn.
    /// </summary>
    private readonly double menuAt = Number("VS_RTX_LIVE_TEST_SWING_MENU", -1);
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// The hand thread fills this list and WriteSends reads it, both under a lock on the list; the
    /// capacity avoids regrowth for the first 32768 moves.
    /// </summary>
    private readonly List<(long due, long woke, long before, long after, int counts)> sends = new(32768);

    /// <summary>
    /// Radians turned per count, one for each direction, learned from every turn the inventory did not interrupt.
    /// </summary>
    private readonly double[] yawPerCount = new double[2];
    /// <summary>
    /// A value of -1 marks each time as not reached or not active.
    /// </summary>
    private double readyAt = -1, steadySince = -1, swingStart = -1, pauseUntil = -1, inputEnd = -1, menuCloseAt = -1;
    private uint steadyChunks;
    private bool settled;
    private int swing, calibrations;
    private bool calibrating, clockwise;
    private long swingStartQpc;
    private float startYaw;
    private int swingFrames;
    private double longestFrame, turned;
    private float lastYaw;
    private bool quarterLogged, focusWaitLogged, finished;
    private int stillFrames;
    private Thread? hand;
    /// <summary>
    /// Hand writes handSent, handCounts, handSkipped and handEndQpc before this volatile write, so
    /// a frame that reads true also sees them complete.
    /// </summary>
    private volatile bool handDone;
    private long handEndQpc;
    private int handSent, handCounts, handSkipped, handOwed;
    private bool menuSwing;
    /// <summary>
    /// The hand thread writes this with Interlocked.Exchange and the frame side reads it with
    /// Interlocked.Read, so neither side sees a torn long.
    /// </summary>
    private long menuPressedQpc;
    private bool menuLogged;

    private LiveTestSwing(ICoreClientAPI api, Func<nint> live, int cycles)
    {
        this.api = api;
        this.live = live;
        this.cycles = cycles;
        // Both directions start from the same guess, scaled by the game's sensitivity; at 100 the
        // rate is 0.002 rad per count, so a full turn takes about 3142 counts.
        yawPerCount[0] = yawPerCount[1] = ClientSettings.MouseSensivity / 100d * YawPerSensitiveCount;
        // Creating the instance arms it; Dispose removes the registration.
        api.Event.RegisterRenderer(this, EnumRenderStage.Before, "vsrtx-test-swing");
        api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
            $"{LogPrefix}Test swing: armed, {cycles} cycles of a {swingMs:0} ms turn each way with " +
            $"{pauseSeconds:0.#} s still after each, by " +
            $"{(mouse ? $"the mouse at {hz:0} Hz" : "the yaw directly")}, once settled ({settleSeconds:0} s " +
            $"steady, {afterSeconds:0} to {settleMaxSeconds:0} s after the view is ready)"));
    }

    public static LiveTestSwing? IfWanted(ICoreClientAPI api, Func<nint> live)
    {
        // Returns null unless the variable parses as a positive integer; "0", "-2" and "1.5" all
        // leave the test off.
        return int.TryParse(Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_SWING"),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out int cycles) && cycles > 0
            ? new LiveTestSwing(api, live, cycles)
            : null;
    }

    public double RenderOrder => -0.5;
    public int RenderRange => 0;

    private string Label()
    {
        // Each direction counts as its own turn, so there are cycles * 2 turns; with 3 cycles a
        // turn is labelled like "4 of 6".
        return calibrating ? "calibration" : $"{swing} of {cycles * 2}";
    }

    /// <summary>Writes every move it sent: when each was due, when the thread actually woke, and when it went out.</summary>
    private void WriteSends()
    {
        (long due, long woke, long before, long after, int counts)[] all;
        // Copies under the lock so the hand thread can keep adding moves while the file is
        // written.
        lock (sends) all = [.. sends];
        if (all.Length == 0) return;
        // Ticks per millisecond: at 10,000,000 ticks per second, a gap of 25,000 ticks reads as
        // 2.5 ms.
        double ticksPerMs = Stopwatch.Frequency / 1000d;
        double Ms(long from, long to) => (to - from) / ticksPerMs;
        string path = Path.Combine(GamePaths.Logs,
            string.Create(CultureInfo.InvariantCulture, $"vspt-swing-sends-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.csv"));
        File.WriteAllLines(path, all.Select(r =>
                string.Create(CultureInfo.InvariantCulture, $"{r.due},{r.woke},{r.before},{r.after},{r.counts}"))
            .Prepend("due_qpc,woke_qpc,before_send_qpc,after_send_qpc,counts # qpc_frequency=" +
                     Stopwatch.Frequency));
        api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
            $"{LogPrefix}Test swing: {all.Length} moves sent; woke late by 10 ms or more {all.Count(r => Ms(r.due, r.woke) >= 10)} " +
            $"(longest {all.Max(r => Ms(r.due, r.woke)):0.0} ms), " +
            $"the focus check 10 ms or more {all.Count(r => Ms(r.woke, r.before) >= 10)} (longest {all.Max(r => Ms(r.woke, r.before)):0.0}), " +
            $"SendInput 10 ms or more {all.Count(r => Ms(r.before, r.after) >= 10)} (longest {all.Max(r => Ms(r.before, r.after)):0.0}); " +
            $"{path}"));
    }

    private void Swinging(EntityPlayer self, double now, float deltaTime)
    {
        float yaw = self.Pos.Yaw;
        // Wraps the frame's yaw change into [-π, π) so that crossing zero counts as a small step;
        // going from 6.2 to 0.1 rad gives about +0.18, not -6.1.
        double moved = GameMath.Mod(yaw - lastYaw + Math.PI, 2 * Math.PI) - Math.PI;
        // turned grows positive in the turn's own direction either way, so it can be compared with
        // 2π.
        turned += clockwise ? -moved : moved;
        lastYaw = yaw;

        // Only frames before input ends are counted, so the still frames that follow are left out.
        if (inputEnd < 0)
        {
            swingFrames++;
            longestFrame = Math.Max(longestFrame, deltaTime * 1000);
        }

        double fraction = (now - swingStart) * 1000 / swingMs;
        long pressed = Interlocked.Read(ref menuPressedQpc);

        // Logged once per turn, on the first frame after the hand thread records a press; whether
        // the mouse is still grabbed shows whether a menu opened.
        if (menuSwing && !menuLogged && pressed != 0)
        {
            menuLogged = true;
            ClientMain? game = api.World as ClientMain;
            api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                $"{LogPrefix}Test swing: {Label()} the inventory's key pressed at " +
                $"{(pressed - swingStartQpc) * 1000d / Stopwatch.Frequency:0} ms, turned {turned * 180 / Math.PI:0}° by then; " +
                $"the mouse {(game?.MouseGrabbed == true ? "STILL grabbed (no menu?)" : "let go")}, clock {pressed}"));
        }

        if (mouse)
        {
            if (inputEnd < 0 && handDone)
            {
                inputEnd = now;
            }

            // After input ends, the turn closes after three frames in a row within 1e-5 rad, or
            // after 0.3 s, so moves that land late are still counted in turned.
            stillFrames = Math.Abs(moved) < 1e-5 ? stillFrames + 1 : 0;
            if (inputEnd >= 0 && (stillFrames >= 3 || now - inputEnd > 0.3))
            {
                Finish(self, handEndQpc, inputEnd);
                return;
            }
        }
        else
        {
            // The last frame snaps back to the start yaw and records exactly one full turn,
            // because interpolation would stop just short of it.
            if (fraction >= 1)
            {
                SetYaw(self, startYaw);
                turned = 2 * Math.PI;
                Finish(self, Stopwatch.GetTimestamp(), now);
                return;
            }

            SetYaw(self, startYaw + (clockwise ? -1 : 1) * (float)(2 * Math.PI * fraction));
        }

        if (!quarterLogged && fraction >= 0.25)
        {
            quarterLogged = true;
            api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                $"{LogPrefix}Test swing: {Label()} a quarter in, heading {Heading(self):0}°"));
        }
    }

    private void Finish(EntityPlayer self, long endQpc, double endedAt)
    {
        // Milliseconds on the high-resolution clock; in mouse mode the end is when the hand thread
        // finished, not the frame that noticed it.
        double actual = (endQpc - swingStartQpc) * 1000d / Stopwatch.Frequency;
        string detail = "";
        if (mouse)
        {
            // Index 0 holds the clockwise rate and 1 the anticlockwise rate; a turn with no
            // counts, or one of half a radian or less, leaves the rate unchanged.
            int direction = clockwise ? 0 : 1;
            // Learned only from turns the inventory did not interrupt.
            if (handCounts != 0 && turned > 0.5 && !menuSwing)
                yawPerCount[direction] = turned / Math.Abs(handCounts);
            // The next turn's count is 2π over the rate; 3000 counts that turned 6.0 rad give
            // 0.002 rad per count, and so 3142 counts.
            detail = string.Create(CultureInfo.InvariantCulture,
                $", {handSent} moves sent ({Math.Abs(handCounts)} of {Math.Abs(handOwed)} counts), " +
                $"{handSkipped} ticks without the focus, next {Math.Round(2 * Math.PI / yawPerCount[direction]):0} counts");
        }

        api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
            $"{LogPrefix}Test swing: {Label()} {(clockwise ? "clockwise" : "anticlockwise")} done, {actual:0} ms, " +
            $"{swingFrames} game frames, longest {longestFrame:0.0} ms, " +
            $"heading {Heading(self):0}°, turned {turned * 180 / Math.PI:0}°{detail}, clock {endQpc}"));
        if (calibrating) calibrations++;
        swingStart = -1;
        hand = null;
        pauseUntil = endedAt + pauseSeconds;
        // The menu's close time is set only if the key was pressed: the smaller of 1 s and half
        // the pause, so 0.5 s for a 1 s pause; otherwise it is -1.
        menuCloseAt = menuSwing && menuPressedQpc != 0 ? endedAt + Math.Min(1, pauseSeconds / 2) : -1;
    }

    /// <summary>
    /// Sends the turn's counts as relative mouse moves at the set rate, spread evenly over the turn, skipping every tick
    /// the game's window does not have the focus, and presses the inventory's key on the way if asked.
    /// </summary>
    private void Hand(int counts)
    {
        // One input is reused for every move with only Dx changed; Dy stays zero, so each move is
        // horizontal only.
        Input[] move = [new Input { Type = InputMouse, Mouse = new MouseInput { Flags = MouseEventMove } }];
        int size = Marshal.SizeOf<Input>();
        long start = Stopwatch.GetTimestamp();
        // Length and period are in Stopwatch ticks; 500 ms at 1000 Hz makes about 500 loop ticks.
        long length = (long)(swingMs / 1000 * Stopwatch.Frequency);
        long period = (long)(Stopwatch.Frequency / hz);
        // With no menu press this turn, keyAt is out of reach.
        long keyAt = menuSwing ? start + (long)(length * Math.Min(menuAt, 1)) : long.MaxValue;
        int sent = 0, moves = 0, skipped = 0;

        // Spins with Sleep(0) until each due time. due advances by a fixed period even after a
        // late wake, so late ticks are not made up with extra ticks.
        for (long due = start + period; ; due += period)
        {
            while (Stopwatch.GetTimestamp() < due) Thread.Sleep(0);
            long woke = Stopwatch.GetTimestamp();
            if (woke >= keyAt)
            {
                // Cleared first so the press is tried only once, even when the window lacks the
                // focus.
                keyAt = long.MaxValue;
                if (OursHasFocus() && PressE())
                    Interlocked.Exchange(ref menuPressedQpc, Stopwatch.GetTimestamp());
            }

            long elapsed = Math.Min(woke - start, length);
            // Each tick sends what the straight line from zero to counts owes by now, minus what
            // has already gone out. Rounding and late wakes never add up, and moves skipped
            // without the focus are made up on the next focused tick. For 3142 counts over 500 ms,
            // 1571 are owed in total at 250 ms.
            int step = (int)Math.Round((double)counts * elapsed / length) - sent;
            if (step != 0)
            {
                bool focused = OursHasFocus();
                long before = Stopwatch.GetTimestamp();
                if (focused)
                {
                    move[0].Mouse.Dx = step;
                    // sent grows only when SendInput reports the move inserted.
                    if (SendInput(1, move, size) == 1)
                    {
                        sent += step;
                        moves++;
                    }

                    lock (sends) sends.Add((due, woke, before, Stopwatch.GetTimestamp(), step));
                }
                else
                {
                    skipped++;
                }
            }

            // The first tick at or past the end sends the remainder.
            if (elapsed >= length) break;
        }

        handSent = moves;
        handCounts = sent;
        handSkipped = skipped;
        handEndQpc = Stopwatch.GetTimestamp();
        handDone = true;
    }

    private unsafe bool Settled(double now)
    {
        nint view = live();
        LiveNative.Stats stats;
        if (view == 0 || LiveNative.GetStats(view, &stats) != 1 || stats.Ready == 0) return false;

        if (readyAt < 0)
        {
            readyAt = now;
            api.Logger.Notification($"{LogPrefix}Test swing: the view is ready; waiting for the scene to settle");
        }

        // Any pending chunk or change in the chunk count restarts the quiet period; steadySince
        // stays -1 while chunks are pending.
        if (stats.PendingChunks != 0 || stats.Chunks != steadyChunks || steadySince < 0)
        {
            steadyChunks = stats.Chunks;
            steadySince = stats.PendingChunks == 0 ? now : -1;
        }

        bool steady = steadySince >= 0 && now - steadySince >= settleSeconds;
        bool overdue = now - readyAt >= settleMaxSeconds;
        // Needs afterSeconds since the view was ready, then either settleSeconds of quiet or
        // settleMaxSeconds in all; with the defaults that is no sooner than 20 s and no later than
        // 120 s.
        if (now - readyAt < afterSeconds || !steady && !overdue) return false;

        api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
            $"{LogPrefix}Test swing: {(steady ? "settled" : "NOT settled, swinging anyway")} {now - readyAt:0} s after the view was ready: " +
            $"{stats.Chunks} chunk units, {stats.PendingChunks} pending, {stats.Vertices:N0} vertices, clock {Stopwatch.GetTimestamp()}"));
        SetCameraMode();
        return true;
    }

    private void SetCameraMode()
    {
        EnumCameraMode? mode = Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_SWING_CAMERA")?.ToLowerInvariant() switch
        {
            "third" => EnumCameraMode.ThirdPerson,
            "overhead" => EnumCameraMode.Overhead,
            _ => null
        };
        if (mode is null || api.World is not ClientMain game) return;

        // SetMode is looked up by reflection, public or not; if it is missing, the log says so and
        // no mode is set.
        MethodInfo? setMode = game.MainCamera.GetType().GetMethod("SetMode",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        setMode?.Invoke(game.MainCamera, [mode.Value]);
        api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
            $"{LogPrefix}Test swing: camera {mode.Value}{(setMode is null ? " NOT set (no SetMode)" : "")}"));
    }

    private void SetYaw(EntityPlayer self, float yaw)
    {
        // Normalised to [0, 2π) and written both to the entity and to the client's mouse yaw, so
        // the two stay in step.
        yaw = GameMath.Mod(yaw, GameMath.TWOPI);
        self.Pos.Yaw = yaw;
        if (api.World is ClientMain game) game.mouseYaw = yaw;
    }

    private static double Heading(EntityPlayer self)
    {
        Vec3f view = self.Pos.GetViewVector();
        // Compass heading in degrees: looking along -Z gives 0 and along +X gives 90.
        return GameMath.Mod(Math.Atan2(view.X, -view.Z) * 180 / Math.PI, 360d);
    }

    private static double Number(string variable, double fallback)
    {
        // The invariant culture makes "0.5" read the same on every locale.
        return double.TryParse(Environment.GetEnvironmentVariable(variable), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out double value) && value >= 0
            ? value
            : fallback;
    }

    private static bool OursHasFocus()
    {
        nint window = GetForegroundWindow();
        // A missing foreground window or a failed lookup counts as not focused.
        return window != 0 && GetWindowThreadProcessId(window, out uint processId) != 0 &&
               (int)processId == Environment.ProcessId;
    }

    private static bool PressE()
    {
        // Checks the focus again so no key is sent while another window is in front; the press and
        // release go out in one call.
        if (!OursHasFocus()) return false;
        KeyInput[] keys =
        [
            new KeyInput { Type = InputKeyboard, Scan = ScanCodeE, Flags = KeyEventScanCode },
            new KeyInput { Type = InputKeyboard, Scan = ScanCodeE, Flags = KeyEventScanCode | KeyEventKeyUp }
        ];
        // True only when both events were inserted.
        return SendKeys((uint)keys.Length, keys, Marshal.SizeOf<KeyInput>()) == keys.Length;
    }

    public void Dispose()
    {
        finished = true;
        // Waits up to one second for the hand thread before removing the renderer.
        hand?.Join(1000);
        api.Event.UnregisterRenderer(this, EnumRenderStage.Before);
    }

    private struct Input
    {
        public uint Type;
        public MouseInput Mouse;
    }

    /// <summary>
    /// Laid out by hand for 64-bit: the key fields start at offset 8, after Type and its padding,
    /// and 40 bytes is the size SendInput is told through Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct KeyInput
    {
        [FieldOffset(0)] public uint Type;
        /// <summary>
        /// Vk stays zero; the scan-code flag makes Scan the key sent.
        /// </summary>
        [FieldOffset(8)] public ushort Vk;
        [FieldOffset(10)] public ushort Scan;
        [FieldOffset(12)] public uint Flags;
        [FieldOffset(16)] public uint Time;
        [FieldOffset(24)] public nint ExtraInfo;
    }

    /// <summary>
    /// Only Dx and Flags are set, which makes a relative move with no button.
    /// </summary>
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }
}
