/*
 * Keeps a frozen camera for the path traced view, takes a high-quality still through the native
 * engine and writes the extra files that go with it. The pose is captured once on entry and sent
 * to the engine every frame from a Before-stage renderer, and Step polls the capture while it
 * runs. Once a capture reports saved, a background task writes the gain map JPEG. With the
 * comparison on, a small state machine turns the live view off, waits for chunk meshing to go
 * quiet and grabs the game's own frame in an AfterFinalComposition renderer. It then writes the
 * vanilla and side-by-side files on another task. Status text flows back to the panel through
 * lastStatus, and background results return on the main thread.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;

using VsRtx.Engine;
using VsRtx.Settings;

namespace VsRtx.Scene
{
    /// <summary>
    /// Photo mode: a still of the path traced view.
    ///
    /// It opens only while the path traced view is on, pauses a single player game and holds the
    /// camera where it was. It has its own keys: Tab toggles the panel, Enter takes the photo and
    /// Esc leaves. A click focuses on what lies under the mouse.
    ///
    /// The camera is sent to the engine every frame. Taking the photo has the engine render that
    /// view and write the file. A gain map JPEG follows, and with the comparison on, the same
    /// view drawn by the vanilla renderer.
    /// </summary>
    internal sealed class PhotoMode : IDisposable
    {
        private const string LogPrefix = "[vspt] ";
        /// <summary>
        /// After entering, or after the player's visibility changes, the engine gets this many
        /// frames with Hold off before the view is held, so the held frame shows the current scene.
        /// </summary>
        private const int HoldAfterFrames = 10;
        /// <summary>
        /// The vanilla frame is grabbed once no chunk has been meshed for this long and at least
        /// VanillaLeastSeconds have passed, or in any case after VanillaMostSeconds.
        /// </summary>
        private const double VanillaQuietSeconds = 0.75;
        private const double VanillaLeastSeconds = 1.5;
        private const double VanillaMostSeconds = 20d;
        private readonly PhotoSettings settings = new PhotoSettings();
        private readonly ICoreClientAPI api;
        /// <summary>
        /// Supplies the native handle of the live view; zero means there is none, and Step then
        /// leaves photo mode.
        /// </summary>
        private readonly Func<nint> liveHandle;
        private readonly Func<bool> liveVisible;
        /// <summary>
        /// Turns the live path traced view on or off; the comparison turns it off so the game draws
        /// its own frame.
        /// </summary>
        private readonly Action<bool> setLiveVisible;
        /// <summary>
        /// Supplies the eye position that Enter copies into x, y, z.
        /// </summary>
        private readonly Func<Vec3d> eye;
        Frame frameRenderer;
        Frame grabRenderer;
        PhotoPanel panel;
        /// <summary>
        /// The held camera pose, copied once in Enter and sent unchanged every frame; FocusAt also
        /// casts its ray from it.
        /// </summary>
        double x, y, z;
        float yaw, pitch;
        int holdIn = 0; // frames to wait before the view is held
        bool pausedByUs;
        bool panelOpen;
        bool capturing;
        bool overlaysBefore = true;
        /// <summary>
        /// Serial of the capture that TakePhoto started; status reports with any other serial are
        /// ignored.
        /// </summary>
        uint captureSerial;
        string lastStatus = "";
        readonly Stopwatch captureClock = new Stopwatch();
        // Set when the comparison has a status of its own, so the gain map's does not overwrite it.
        bool comparisonSaid;

        /// <summary>
        /// Frame count at the first progress report, so the time-left estimate leaves out the time
        /// spent before rendering began.
        /// </summary>
        uint firstProgress;
        bool photoFinished;
        long framesOpen;          // Game frames for the photo mode; the log says it again when the mode is closed.
        readonly Stopwatch frameCost = new Stopwatch();
        string vanillaBase = "";

        enum Vanilla
        {
            None,
            Waiting,
            Grab
        }
        /// <summary>
        /// None when no comparison is under way, Waiting while the game's world settles, and Grab
        /// for the one frame in which the screenshot is read.
        /// </summary>
        Vanilla vanilla = Vanilla.None;
        readonly Stopwatch vanillaClock = new Stopwatch();

        /// <summary>
        /// Size of the saved photo; the vanilla screenshot is scaled to it so both halves of the
        /// comparison match.
        /// </summary>
        int vanillaWidth, vanillaHeight;
        /// <summary>
        /// The player's own field of view, kept only while the comparison has replaced it with the
        /// photo's; null otherwise.
        /// </summary>
        int? gameFieldOfView;
        /// <summary>
        /// Seconds on vanillaClock when the last chunk was meshed during Waiting; zero when none
        /// has been.
        /// </summary>
        double lastChunkMeshed;

        /// <summary>True while photo mode is open. Main thread only.</summary>
        public static bool Active { get; private set; }

        /// <summary>
        /// Whether the player is hidden from the path traced frame while photo mode is open.
        /// </summary>
        public static bool PlayerHidden { get; private set; }

        public PhotoMode(ICoreClientAPI api, Func<nint> liveHandle, Func<bool> liveVisible, Action<bool> setLiveVisible, Func<Vec3d> eye)
        {
            this.api = api;
            this.liveHandle = liveHandle;
            this.liveVisible = liveVisible;
            this.setLiveVisible = setLiveVisible;
            this.eye = eye;
            // Both renderers wrap a method of this instance; Frame only forwards each render call
            // to its action.
            frameRenderer = new Frame(OnFrame);
            grabRenderer = new Frame(OnAfterFinalComposition);
            // The view is sent before the frame is rendered; the vanilla frame is grabbed after the final composition.
            api.Event.RegisterRenderer(frameRenderer, EnumRenderStage.Before, "vsrtx-photo");
            api.Event.RegisterRenderer(grabRenderer, EnumRenderStage.AfterFinalComposition, "vsrtx-photo-grab");
            // While photo mode is open the keys and the mouse are handled here.
            api.Event.KeyDown += OnKeyDown;
            api.Event.KeyUp += OnKeyUp;
            api.Event.MouseMove += OnMouseMove;
            api.Event.MouseDown += OnMouseDown;
            api.Event.MouseUp += OnMouseButton;
            RtxSeams.ChunkMeshes += OnChunkMeshes;

            // A positive number of seconds in VS_RTX_PHOTO_TEST opens photo mode that long after
            // start and runs the scripted test in StepTest; a missing, unparsable or non-positive
            // value leaves the test off.
            if (float.TryParse(Environment.GetEnvironmentVariable("VS_RTX_PHOTO_TEST"), NumberStyles.Float, CultureInfo.InvariantCulture, out float testAfter) && testAfter > 0)
            {
                // When a second world is wanted for the live test, the test is scheduled only once
                // two worlds have started.
                if (!LiveTestSecondWorld.Wanted || LiveTestSecondWorld.WorldsStarted == 2)
                {
                    settings.Compare = Environment.GetEnvironmentVariable("VS_RTX_PHOTO_TEST_COMPARE") == "1";
                    api.Event.RegisterCallback(_ =>
                    {
                        TextCommandResult at = Enter();
                        api.Logger.Notification(string.Concat(LogPrefix, "Photo test: ", at.StatusMessage));
                        // The script runs only if Enter opened photo mode; otherwise testStep
                        // stays -1 and StepTest is never called.
                        testStep = Active ? 0 : -1;
                        testClock.Restart();
                    }, (int)(testAfter * 1000));
                }
            }
        }

        internal PhotoSettings Settings => settings;
        internal string LastStatus => lastStatus;

        /// <summary>
        /// True while the native capture runs or the vanilla comparison is pending; TakePhoto and
        /// SetHidePlayer do nothing while it holds.
        /// </summary>
        internal bool Busy => capturing || vanilla != Vanilla.None;

        public TextCommandResult Toggle()
        {
            if (Active)
            {
                Leave();
                return TextCommandResult.Success(Tr.Get("Photo mode closed."));
            }
            return Enter();
        }

        TextCommandResult Enter()
        {
            nint live = liveHandle();
            // Photo mode needs a live handle and a visible path traced view; otherwise nothing is
            // changed and an error is returned.
            if (live == 0 || !liveVisible())
            {
                return TextCommandResult.Error(Tr.Get("Photo mode needs the path traced view on (F8)."));
            }
            Vec3d position = eye();
            x = position.X; y = position.Y; z = position.Z;
            yaw = api.World.Player.CameraYaw; pitch = api.World.Player.CameraPitch;
            // The photo's field of view starts from the game's own setting each time photo mode
            // opens.
            settings.FieldOfView = api.Settings.Int["fieldOfView"];
            try
            {
                // The first Send runs before Active is set, so a native core without the photo
                // entry points leaves photo mode closed and nothing else changed.
                Send(live, active: true, hold: false);
            }
            catch (EntryPointNotFoundException)
            {
                return TextCommandResult.Error(Tr.Get("The native core has no photo mode; deploy it again (scripts/deploy.ps1)."));
            }
            Active = true;
            // PlayerHidden reflects the saved setting only while Active; Leave clears it.
            PlayerHidden = settings.HidePlayer;
            if (settings.WorldTime)
            {
                // With the world's time in use, the hour shown in the panel starts at the
                // calendar's current hour.
                settings.HourOfDay = api.World.Calendar.HourOfDay;
            }
            holdIn = HoldAfterFrames;
            // The game's overlays come off while photo mode is open, and go back on when it shuts.
            // Remembered here and put back last in Leave, after ShowPanel has forced the overlays
            // on.
            overlaysBefore = ((ClientMain)api.World).ShouldRender2DOverlays;
            // Pause single player (if not already) so the world is still
            if (api.IsSinglePlayer && !api.IsGamePaused)
            {
                api.PauseGame(true);
                // pausedByUs makes Leave unpause only a game that this method paused.
                pausedByUs = true;
            }
            ShowPanel(true);
            api.Logger.Notification(string.Concat(LogPrefix, "Photo mode opened."));
            return TextCommandResult.Success(Tr.Get("Photo mode: the view is held as it is. Tab: settings. Enter: take the photo. Esc: leave."));
        }

        void Leave()
        {
            if (!Active)
            {
                return;
            }
            // With no live handle there is nothing to cancel or tell; the rest of the game state
            // is still restored.
            nint live = liveHandle();
            if (live != 0)
            {
                if (capturing)
                {
                    // A running capture is cancelled before the engine is told photo mode is off.
                    PhotoNative.Cancel(live);
                }
                Send(live, active: false, hold: false);
            }
            if (vanilla != Vanilla.None)
            {
                vanilla = Vanilla.None;
                // The comparison was waiting or about to grab with the live view off, so it is
                // turned back on here; the field of view follows on the next line.
                setLiveVisible(true); // the live view comes back
            }
            RestoreGameFieldOfView();
            capturing = false;
            Active = false;
            PlayerHidden = false;
            ShowPanel(false);
            ((ClientMain)api.World).ShouldRender2DOverlays = overlaysBefore;
            if (pausedByUs)
            {
                api.PauseGame(false);
                pausedByUs = false;
            }
            // The average cost of OnFrame on the main thread; Math.Max keeps the division valid
            // when no frame ran, for example 0 frames gives 0 ms.
            api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}Photo mode closed: {framesOpen} game frames, {frameCost.Elapsed.TotalMilliseconds / Math.Max(framesOpen, 1):F3} ms a frame on the main thread."));
            frameCost.Reset();
            framesOpen = 0;
        }

        internal void ShowPanel(bool open)
        {
            // The panel can only be open inside photo mode; asking to open it while inactive
            // closes it.
            panelOpen = open && Active;
            // Photo mode hides the game's own 2D overlays while it is open; the panel needs them,
            // so they are on while it is.
            ((ClientMain)api.World).ShouldRender2DOverlays = !Active || panelOpen;
            if (panelOpen)
            {
                if (panel == null)
                {
                    // The panel is built on first use and reused after that, even across closing
                    // and reopening photo mode.
                    panel = new PhotoPanel(api, this);
                }
                if (!panel.IsOpened())
                {
                    panel.TryOpen();
                }
                panel.Refresh();
            }
            else if (panel?.IsOpened() == true)
            {
                panel.TryClose();
            }
        }

        /// <summary>Called by the panel when the player closes it with its own button.</summary>
        internal void OnPanelClosed()
        {
            // Only a panel that this class thought open changes the overlays, so a second close
            // does nothing.
            if (panelOpen)
            {
                panelOpen = false;
                ((ClientMain)api.World).ShouldRender2DOverlays = !Active;
            }
        }

        /// <summary>
        /// Hides or shows the player in the path traced frame. Ignored, and the panel is only
        /// refreshed, while a photo is being taken or the vanilla comparison is under way.
        /// </summary>
        internal void SetHidePlayer(bool hide)
        {
            if (Busy)
            {
                panel?.Refresh();
                return;
            }
            // The setting is kept even outside photo mode, but PlayerHidden changes only while
            // Active.
            settings.HidePlayer = hide;
            PlayerHidden = hide && Active;
            // Restarting the count un-holds the view for a few frames so the engine redraws it
            // with or without the player.
            holdIn = HoldAfterFrames;
        }

        /// <summary>
        /// Takes the photo: the engine renders the held view and writes it under the data path
        /// (vspt/photos). Ignored while a photo is being made.
        /// </summary>
        internal unsafe void TakePhoto()
        {
            nint live = liveHandle();
            if (!Active || Busy || live == 0)
            {
                return;
            }
            string folder = api.GetOrCreateDataPath(Path.Combine("vspt", "photos"));
            const string clockFormat = "yyyy-MM-dd_HH-mm-ss";
            // Files are named by local time to the second in that folder; the engine adds the
            // extensions.
            string basePath = Path.Combine(folder, DateTime.Now.ToString(clockFormat, CultureInfo.InvariantCulture));
            int begun;
            // The path goes to native code as UTF-8 with a trailing zero byte; fixed pins the
            // bytes only for the Take call.
            fixed (byte* path = Encoding.UTF8.GetBytes(basePath + '\0'))
            {
                PhotoNative.Capture take = new PhotoNative.Capture
                {
                    StructSize = (uint)sizeof(PhotoNative.Capture),
                    PathsPerPixel = (uint)settings.PathsPerPixel,
                    SettleFrames = (uint)settings.SettleFrames,
                    BasePath = path
                };
                // Take returns 1 when the capture began; any other value means it did not start,
                // and photo mode stays idle.
                begun = PhotoNative.Take(live, &take);
            }
            if (begun != 1)
            {
                lastStatus = Tr.Get("The photo could not be started; see the log.");
                panel?.Refresh();
                return;
            }
            PhotoNative.Status status;
            // The serial is read right after starting, so PollCapture can tell this capture's
            // reports from older ones.
            PhotoNative.GetStatus(live, &status);
            captureSerial = status.Serial;
            capturing = true;
            firstProgress = 0;
            // The clock is reset but not started; PollCapture starts it at the first frame of
            // progress.
            captureClock.Reset();
            lastStatus = Tr.Get("Taking the photo: switching to DLAA...");
            comparisonSaid = false;
            photoFinished = false;
            // The panel is opened, or refreshed if it already is, so the progress can be seen.
            ShowPanel(true);
        }

        void OnFrame()
        {
            if (!Active)
            {
                return;
            }
            // frameCost is paused between frames, so its total is main-thread time spent in Step
            // only.
            frameCost.Start();
            framesOpen++;
            try { Step(); } finally { frameCost.Stop(); }
        }

        void Step()
        {
            nint live = liveHandle();
            if (live == 0)
            {
                Leave();
                return;
            }
            // Worked example: holdIn is 10 after Enter, so Hold stays off for ten frames while the
            // count runs down and is on from the eleventh frame onward.
            bool renderedNow = holdIn <= 0;
            if (holdIn > 0)
            {
                holdIn--;
            }
            // The view is sent every frame, not only on change, so the engine keeps rendering the
            // held pose.
            Send(live, active: true, hold: renderedNow);
            if (capturing)
            {
                PollCapture(live);
            }
            if (vanilla == Vanilla.Waiting)
            {
                double now = vanillaClock.Elapsed.TotalSeconds;
                // Worked example: with the last mesh at 2.0 s and now at 2.8 s, 0.8 exceeds 0.75
                // and 2.8 exceeds 1.5, so Grab is set. If no chunk was meshed, lastChunkMeshed
                // stays 0 and the grab comes just after 1.5 s.
                if ((now - lastChunkMeshed > VanillaQuietSeconds && now > VanillaLeastSeconds) || now > VanillaMostSeconds)
                {
                    // The grab itself happens in OnAfterFinalComposition, which on this frame
                    // already sees Grab.
                    vanilla = Vanilla.Grab;
                }
            }
            if (testStep >= 0) StepTest();
        }

        // The scripted photo test driven by VS_RTX_PHOTO_TEST.
        int testStep = -1;
        readonly Stopwatch testClock = new Stopwatch();

        void StepTest()
        {
            // The extra wait in VS_RTX_PHOTO_TEST_WAIT is read every step; without a valid number
            // it is 0.
            double wait = double.TryParse(Environment.GetEnvironmentVariable("VS_RTX_PHOTO_TEST_WAIT"), NumberStyles.Float, CultureInfo.InvariantCulture, out double waited) ? waited : 0;
            double testT = testClock.Elapsed.TotalSeconds;
            // Step 0: the lens, as "aperture,focus" where the focus is a distance, "click" or "rightclick".
            if (testStep == 0 && testT > 1 + wait)
            {
                // Worked example: "8,click" sets an aperture of 8 and focuses on the screen
                // centre; "8,12.5" sets a focus distance of 12.5. Anything without exactly two
                // parts and a whole-number aperture leaves the lens as it was.
                string[] lens = (Environment.GetEnvironmentVariable("VS_RTX_PHOTO_TEST_LENS") ?? "").Split(',');
                if (lens.Length == 2 && int.TryParse(lens[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int aperture))
                {
                    settings.ApertureCm = aperture;
                    if (lens[1] is "click" or "rightclick")
                    {
                        FocusAt(api.Render.FrameWidth / 2d, api.Render.FrameHeight / 2d, lens[1] == "rightclick");
                        api.Logger.Notification(string.Concat(LogPrefix, "Photo test: ", lastStatus));
                    }
                    else if (float.TryParse(lens[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float focus))
                    {
                        settings.FocusDistance = focus;
                    }
                }
                ShowPanel(false);
                testStep = 1;
                return;
            }
            // With no extra wait the photo is started 3 s after entering, 2 s after the lens step.
            if (testStep == 1 && testT > 3 + 2 * wait)
            {
                TakePhoto();
                testStep = 2;
                return;
            }
            // The test ends once nothing is busy and photoFinished is set, which happens after the
            // save, or after the comparison when there is one.
            if (testStep == 2 && !Busy && photoFinished)
            {
                api.Logger.Notification(string.Concat(LogPrefix, "Photo test: ", lastStatus));
                Leave();
                testStep = -1;
                return;
            }
            // 240 s after entering, a photo that has not finished is given up on and photo mode is
            // closed anyway.
            if (testStep == 2 && testT > 240)
            {
                api.Logger.Notification(string.Concat(LogPrefix, "Photo test: gave up waiting, last status: ", lastStatus));
                Leave();
                testStep = -1;
            }
        }

        unsafe void Send(nint live, bool active, bool hold)
        {
            PhotoNative.View view = new PhotoNative.View
            {
                StructSize = (uint)sizeof(PhotoNative.View),
                Active = active ? 1 : 0,
                Hold = hold ? 1 : 0,
                CameraX = x, CameraY = y, CameraZ = z,
                Yaw = yaw, Pitch = pitch,
                VerticalFovDegrees = settings.FieldOfView,
                ExposureStops = settings.ExposureStops,
                ApertureRadius = settings.ApertureCm / 200.0f,
                FocusDistance = settings.FocusDistance
            };
            // When the world's own time is used, SunGiven stays 0 and no sun or moon directions
            // are sent.
            if (active && !settings.WorldTime)
            {
                // The sun and the moon where the game would put them at the chosen hour.
                IGameCalendar calendar = api.World.Calendar;
                // The chosen hour is placed on the current day. Worked example: TotalDays 12.8,
                // hour 6 and 24 hours a day give t = 12 + 0.25 = 12.25.
                double t = Math.Floor(calendar.TotalDays) + settings.HourOfDay / calendar.HoursPerDay;
                Vec3d eye = new Vec3d(x, y, z);
                Vec3f sun = calendar.GetSunPosition(eye, t);
                Vec3f moon = calendar.GetMoonPosition(eye, t);
                sun.Normalize();
                moon.Normalize();
                view.SunGiven = 1;
                view.SunX = sun.X; view.SunY = sun.Y; view.SunZ = sun.Z;
                view.MoonX = moon.X; view.MoonY = moon.Y; view.MoonZ = moon.Z;
            }
            PhotoNative.SetView(live, &view);
        }

        unsafe void PollCapture(nint live)
        {
            PhotoNative.Status status;
            // A failed status read, or a report from another capture, leaves everything as it is
            // until the next frame.
            if (PhotoNative.GetStatus(live, &status) != 1 || status.Serial != captureSerial)
            {
                return;
            }
            switch (status.State)
            {
                case 1: // running
                    // Zero frames means rendering has not begun yet, so the "switching to DLAA"
                    // message stays.
                    if (status.Frames == 0)
                    {
                        return;
                    }
                    if (!captureClock.IsRunning)
                    {
                        captureClock.Start();
                        firstProgress = status.Frames;
                    }
                    string progress = Tr.Format("Taking the photo: {0} of {1} frames.", status.Frames, status.Target);
                    // The estimate needs at least two frames since the first report. Worked
                    // example: first report at 2 frames, 12 frames after 5 s gives 0.5 s a frame,
                    // and with a target of 64 that is 52 × 0.5 = 26 s left.
                    if (status.Frames > firstProgress + 1)
                    {
                        double spent = captureClock.Elapsed.TotalSeconds;
                        double perFrame = spent / (status.Frames - firstProgress);
                        progress = Tr.Format("Taking the photo: {0} of {1} frames, about {2:0} s left.", status.Frames, status.Target, Math.Ceiling(perFrame * (status.Target - status.Frames)));
                    }
                    // The panel is refreshed only when the text changes.
                    if (progress == lastStatus)
                    {
                        return;
                    }
                    lastStatus = progress;
                    break;
                case 2: // saved
                    capturing = false;
                    string path = status.MessageText();
                    // The engine reports the file it wrote; dropping the extension gives the base
                    // path that the .hdr, .jpg and comparison files share.
                    string basePath = Path.ChangeExtension(path, null);
                    api.Logger.Notification(string.Concat(LogPrefix, "Photo saved: ", path));
                    api.Gui.PlaySound("tick");
                    // The gain map starts for every saved photo, and alongside the comparison when
                    // there is one.
                    WriteGainMap(basePath);
                    // Vanilla cannot move the sun, so a comparison needs the world's own time.
                    if (settings.Compare && !settings.WorldTime)
                    {
                        // comparisonSaid keeps the gain map's later message from replacing this
                        // explanation.
                        lastStatus = Tr.Format("Saved {0}; no vanilla comparison: vanilla cannot move the sun, so it needs the world's own time.", Path.GetFileName(path));
                        comparisonSaid = true;
                        photoFinished = true;
                    }
                    else if (settings.Compare)
                    {
                        StartVanilla(basePath, (int)status.Width, (int)status.Height);
                    }
                    else
                    {
                        lastStatus = Tr.Format("Saved {0} and .hdr; making the gain map .jpg...", Path.GetFileName(path));
                        photoFinished = true;
                    }
                    break;
                default:
                    // Any state other than running or saved ends the capture and shows the
                    // engine's message in the panel and the chat.
                    capturing = false;
                    lastStatus = Tr.Format("No photo: {0}", status.MessageText());
                    api.ShowChatMessage(string.Concat("vspt: ", lastStatus));
                    break;
            }
            panel?.Refresh();
        }

        // The gain map JPEG of the photo just written, beside its .hdr and .png, made off the main thread.
        void WriteGainMap(string basePath)
        {
            // Runs off the main thread so encoding does not stall rendering. Only the listed file
            // and format errors become a failure message; the photo itself is already on disk.
            _ = Task.Run(() =>
            {
                string done;
                try
                {
                    Stopwatch took = Stopwatch.StartNew();
                    GainMapJpeg.Write(basePath, 90);
                    api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}Photo: gain map JPEG written in {took.ElapsedMilliseconds} ms: {basePath}.jpg"));
                    done = Tr.Format("Saved {0}.png, .hdr and .jpg (gain map HDR) in vspt/photos.", Path.GetFileName(basePath));
                }
                catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or DllNotFoundException or TypeInitializationException)
                {
                    api.Logger.Warning(string.Concat(LogPrefix, "Photo: no gain map JPEG: ", e.Message));
                    done = Tr.Format("Saved {0}.png and .hdr; the gain map .jpg failed (see the log).", Path.GetFileName(basePath));
                }
                // The status line is left to the comparison when there is one.
                api.Event.EnqueueMainThreadTask(() =>
                {
                    // The status line is replaced only when no comparison is pending and none has
                    // set its own status; the chat message is sent either way.
                    if (vanilla == Vanilla.None && !comparisonSaid)
                    {
                        lastStatus = done;
                        panel?.Refresh();
                    }
                    api.ShowChatMessage(string.Concat("vspt: ", done));
                }, "vsrtx-photo-gainmap");
            });
        }

        void StartVanilla(string basePath, int width, int height)
        {
            vanillaBase = basePath;
            vanillaWidth = width;
            vanillaHeight = height;
            // Step moves Waiting to Grab once the world has settled; see the timing constants.
            vanilla = Vanilla.Waiting;
            vanillaClock.Restart();
            lastChunkMeshed = 0;
            // The game's field of view is changed only if it differs from the photo's, and
            // remembered so RestoreGameFieldOfView can put it back.
            if (api.Settings.Int["fieldOfView"] != settings.FieldOfView)
            {
                gameFieldOfView = api.Settings.Int["fieldOfView"];
                api.Settings.Int["fieldOfView"] = settings.FieldOfView;
            }
            // The live view goes off so the game draws its own world for the comparison.
            setLiveVisible(false);
            lastStatus = Tr.Get("Saved the path traced photo; now the same view in vanilla...");
            comparisonSaid = true;
            api.Logger.Notification(string.Concat(LogPrefix, "Photo: vanilla view for the comparison."));
        }

        void OnChunkMeshes(int originX, int originY, int originZ, int dimension, bool edge, ushort[] rainHeights, ReadOnlySpan<RtxChunkPart> parts)
        {
            // The vanilla frame waits until the chunk meshes have gone quiet.
            if (vanilla == Vanilla.Waiting)
            {
                // Only the time is kept; the chunk data itself is not used here.
                lastChunkMeshed = vanillaClock.Elapsed.TotalSeconds;
            }
        }

        void OnAfterFinalComposition()
        {
            if (vanilla != Vanilla.Grab)
            {
                return;
            }
            // Reset before reading, so exactly one frame is grabbed even if the read fails.
            vanilla = Vanilla.None;
            byte[] vanillaPixels = null;
            string vanillaProblem = null;
            Vintagestory.Client.NoObf.ClientPlatformAbstract platform = ScreenManager.Platform;
            // The screenshot is read from the primary frame buffer; the finally block rebinds the
            // default one even when the grab throws.
            platform.LoadFrameBuffer(EnumFrameBuffer.Primary);
            BitmapRef grabbed;
            try
            {
                grabbed = platform.GrabScreenshot(false, false);
                vanillaPixels = ToRgba(grabbed, vanillaWidth, vanillaHeight);
                grabbed.Dispose();
            }
            catch (Exception e) when (e is InvalidOperationException or InvalidDataException or ArgumentException)
            {
                vanillaProblem = e.Message;
            }
            finally
            {
                platform.UnloadFrameBuffer(EnumFrameBuffer.Default);
            }
            // Whether or not the grab worked, the player's field of view and the live path traced
            // view come back here.
            RestoreGameFieldOfView();
            setLiveVisible(true);
            api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}Photo: vanilla frame kept after {vanillaClock.Elapsed.TotalSeconds:F1} s; path tracing on again."));
            if (vanillaPixels == null)
            {
                lastStatus = Tr.Format("No vanilla comparison: the frame could not be read ({0}).", vanillaProblem);
                panel?.Refresh();
                return;
            }
            lastStatus = Tr.Get("Composing the vanilla / path traced comparison...");
            panel?.Refresh();
            // Copies into locals, so the background task keeps these values even if a later
            // comparison changes the fields.
            byte[] vanillaRead = vanillaPixels;
            string beside = vanillaBase;
            int compareWidth = vanillaWidth, compareHeight = vanillaHeight;
            _ = Task.Run(() =>
            {
                string done;
                try
                {
                    Stopwatch took = Stopwatch.StartNew();
                    WritePng(vanillaRead, compareWidth, compareHeight, beside + "-vanilla.png");
                    // The -vanilla.png is written first, then the comparison is composed from the
                    // same pixels beside the photo's base path.
                    ComparisonShot.Write(beside, vanillaRead, 90);
                    api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}Photo: comparison written in {took.ElapsedMilliseconds} ms: {beside}-compare.png and .jpg"));
                    done = Tr.Format("Saved {0} with -vanilla.png and the vanilla / path traced -compare.png and -compare.jpg.", Path.GetFileName(beside));
                }
                catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) // the photo itself is already on disk
                {
                    api.Logger.Warning(string.Concat(LogPrefix, "Photo: no comparison: ", e.Message));
                    done = Tr.Get("Saved the path traced photo; the comparison failed (see the log).");
                }
                api.Event.EnqueueMainThreadTask(() =>
                {
                    lastStatus = done;
                    // photoFinished is set only here on this path, after the comparison has
                    // finished or failed.
                    photoFinished = true;
                    api.ShowChatMessage(string.Concat("vspt: ", done));
                    panel?.Refresh();
                }, "vsrtx-photo-compare");
            });
        }

        // Puts the player's field of view back if the vanilla frame changed it.
        void RestoreGameFieldOfView()
        {
            if (gameFieldOfView is int restore)
            {
                api.Settings.Int["fieldOfView"] = restore;
                gameFieldOfView = null;
            }
        }

        // The game's screenshot as RGBA at the photo's size, its rows flipped top to bottom.
        static byte[] ToRgba(BitmapRef grabbed, int width, int height)
        {
            // Only a Skia-backed screenshot can be read; anything else becomes an
            // InvalidDataException, which the caller turns into a status message.
            if (grabbed is not BitmapExternal external || external.bmp == null)
            {
                throw new InvalidDataException("the game's screenshot is not a Skia bitmap");
            }
            using SkiaSharp.SKBitmap bitmap = external.bmp.Copy(SkiaSharp.SKColorType.Rgba8888)
                ?? throw new InvalidDataException("the frame could not be converted");
            byte[] pixels;
            // If the screenshot's size differs from the photo's, it is resampled with a Mitchell
            // cubic filter to the photo's size.
            if (bitmap.Width == width && bitmap.Height == height)
            {
                pixels = bitmap.Bytes;
            }
            else
            {
                using SkiaSharp.SKBitmap resized = bitmap.Resize(new SkiaSharp.SKImageInfo(width, height, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Opaque), new SkiaSharp.SKSamplingOptions(SkiaSharp.SKCubicResampler.Mitchell))
                    ?? throw new InvalidDataException("the frame could not be resized");
                pixels = resized.Bytes;
            }
            int rowBytes = width * 4;
            byte[] row = new byte[rowBytes];
            // Rows are swapped in pairs from the outside in. Worked example: with height 5, rows 0
            // and 4 swap, then 1 and 3, and row 2 stays in place.
            for (int top = 0, bottom = height - 1; top < bottom; top++, bottom--)
            {
                Buffer.BlockCopy(pixels, top * rowBytes, row, 0, rowBytes);
                Buffer.BlockCopy(pixels, bottom * rowBytes, pixels, top * rowBytes, rowBytes);
                Buffer.BlockCopy(row, 0, pixels, bottom * rowBytes, rowBytes);
            }
            return pixels;
        }

        static void WritePng(byte[] rgba, int width, int height, string path)
        {
            SkiaSharp.SKImageInfo info = new SkiaSharp.SKImageInfo(width, height, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Opaque, SkiaSharp.SKColorSpace.CreateSrgb());
            // The array is pinned so Skia can read it through a raw pointer; rgba must hold at
            // least width × height × 4 bytes.
            GCHandle pinned = GCHandle.Alloc(rgba, GCHandleType.Pinned);
            try
            {
                using SkiaSharp.SKPixmap pixmap = new SkiaSharp.SKPixmap(info, pinned.AddrOfPinnedObject(), width * 4);
                using SkiaSharp.SKData data = pixmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100) ?? throw new InvalidDataException("Skia could not encode a PNG.");
                File.WriteAllBytes(path, data.ToArray());
            }
            finally
            {
                pinned.Free();
            }
        }

        void OnKeyDown(KeyEvent e)
        {
            if (!Active)
            {
                return;
            }
            // Every key is marked handled while photo mode is open, so the game does not act on
            // it.
            e.Handled = true;
            // The photo hotkey counts only with exactly its mapped Shift, Ctrl and Alt state.
            if (api.Input.GetHotKeyByCode("vsptphoto")?.CurrentMapping is { } photo
                && e.KeyCode == photo.KeyCode && e.ShiftPressed == photo.Shift && e.CtrlPressed == photo.Ctrl && e.AltPressed == photo.Alt)
            {
                TakePhoto();
                return;
            }
            switch ((GlKeys)e.KeyCode)
            {
                // This case has to precede the plain Escape case: during a capture Esc cancels the
                // photo and photo mode stays open.
                case GlKeys.Escape when capturing:
                    PhotoNative.Cancel(liveHandle());
                    break;

                // Esc closes the panel first if it is open; a second Esc leaves photo mode.
                case GlKeys.Escape:
                    if (panelOpen)
                    {
                        ShowPanel(false);
                    }
                    else
                    {
                        Leave();
                    }
                    break;

                case GlKeys.Tab:
                    ShowPanel(!panelOpen);
                    break;

                case GlKeys.Enter or GlKeys.KeypadEnter:
                    TakePhoto();
                    break;

                case GlKeys.Space:
                    break;
            }
        }

        void OnKeyUp(KeyEvent e)
        {
            if (Active)
            {
                e.Handled = true;
            }
        }

        void OnMouseMove(MouseEvent e)
        {
            // While the panel is open the mouse goes through to it; otherwise the game does not
            // see it.
            if (Active && !panelOpen)
            {
                e.Handled = true;
            }
        }

        void OnMouseButton(MouseEvent e)
        {
            if (Active && !panelOpen)
            {
                e.Handled = true;
            }
        }

        void OnMouseDown(MouseEvent e)
        {
            if (!Active)
            {
                return;
            }
            // Clicks inside the panel's bounds are left to the panel and do not move the focus.
            if (panelOpen && panel?.SingleComposer?.Bounds.PointInside(e.X, e.Y) == true)
            {
                return;
            }
            if (e.Button is EnumMouseButton.Left or EnumMouseButton.Right)
            {
                bool grabbed = api.Input.MouseGrabbed;
                // With the mouse grabbed there is no cursor, so the focus goes to the screen
                // centre; the right button focuses through water, glass and ice.
                FocusAt(grabbed ? api.Render.FrameWidth / 2.0 : e.X, grabbed ? api.Render.FrameHeight / 2.0 : e.Y, e.Button == EnumMouseButton.Right);
                e.Handled = true;
                return;
            }
            // Other buttons get the same treatment as a button release.
            OnMouseButton(e);
        }

        // Focuses on what lies under a point of the screen; through water, glass and ice with throughClear.
        void FocusAt(double screenX, double screenY, bool throughClear)
        {
            // The capture keeps the focus it began with, so a click only explains that.
            if (capturing)
            {
                lastStatus = Tr.Get("The photo is being taken: its focus is the one it began with.");
                panel?.Refresh();
                return;
            }
            double frameWidth = Math.Max(api.Render.FrameWidth, 1);
            double frameHeight = Math.Max(api.Render.FrameHeight, 1);
            // Pixel centres map to -1..1. Worked example: on a screen 1920 wide, x 0 gives (0.5 /
            // 1920) × 2 - 1 ≈ -0.9995, the left edge.
            double ndcX = (screenX + 0.5) / frameWidth * 2.0 - 1.0;
            double ndcY = (screenY + 0.5) / frameHeight * 2.0 - 1.0;
            double tanY = Math.Tan(settings.FieldOfView * 0.5 * Math.PI / 180.0);
            // tanX scales tanY by the aspect ratio; the field of view applies vertically.
            double tanX = tanY * frameWidth / frameHeight;
            (double bx, double by, double bz) = Unit((-Math.Cos(pitch) * Math.Sin(yaw), Math.Sin(pitch), -Math.Cos(pitch) * Math.Cos(yaw)));
            (double rx, double ry, double rz) = Unit((-bz, 0, bx)); // the view's right
            (double ux, double uy, double uz) = (ry * bz - rz * by, rz * bx - rx * bz, rx * by - ry * bx); // the view's up
            double sideways = ndcX * tanX, upwards = ndcY * tanY;
            (double dx, double dy, double dz) = Unit((bx + rx * sideways - ux * upwards, by + ry * sideways - uy * upwards, bz + rz * sideways - uz * upwards));
            // The ray is as long as the view distance, clamped to 32..1024 blocks; that length is
            // also the focus distance when nothing is hit.
            double reach = Math.Clamp(api.Settings.Int["viewDistance"], 32, 1024);
            Vec3d from = new Vec3d(x, y, z);
            Vec3d to = new Vec3d(x + dx * reach, y + dy * reach, z + dz * reach);
            Entity self = api.World.Player.Entity;
            // The player's own body can be hit only when it is not hidden and the photo eye is
            // more than one block, squared distance over 1, from the player's eye.
            bool selfInView = !PlayerHidden && self.Pos.XYZ.Add(self.LocalEyePos).SquareDistanceTo(from) > 1.0f;
            BlockSelection block = null;
            EntitySelection entity = null;
            IClientWorldAccessor world = api.World;
            bool liquids = world.ForceLiquidSelectable;
            try
            {
                // A plain click can stop on liquid; focusing through clear blocks makes liquid
                // unselectable and turns away see-through blocks with the filter. The old setting
                // is put back in finally.
                world.ForceLiquidSelectable = !throughClear;
                world.RayTraceForSelection(from, to, ref block, ref entity, throughClear ? (BlockPos _, Block b) => !SeeThrough(b) : null, (Entity e) => e.EntityId != self.EntityId || selfInView);
            }
            finally
            {
                world.ForceLiquidSelectable = liquids;
            }
            (double x, double y, double z)? hit = null;
            string what = "";
            if (entity is not null)
            {
                hit = (entity.Position.X + entity.HitPosition.X, entity.Position.Y + entity.HitPosition.Y, entity.Position.Z + entity.HitPosition.Z);
                what = entity.Entity.GetName();
            }
            else if (block is not null)
            {
                hit = (block.Position.X + block.HitPosition.X, block.Position.InternalY + block.HitPosition.Y, block.Position.Z + block.HitPosition.Z);
                what = (block.Block ?? api.World.BlockAccessor.GetBlock(block.Position)).GetPlacedBlockName(api.World, block.Position);
            }
            // The focus distance is measured along the view direction.
            double distance = hit is { } point ? Math.Max((point.x - x) * bx + (point.y - y) * by + (point.z - z) * bz, 0.1) : reach;
            settings.FocusDistance = (float)distance;
            lastStatus = hit is null
                ? Tr.Format(throughClear ? "Nothing within {0:0} blocks there through water, glass and ice: focused at {0:0} blocks." : "Nothing within {0:0} blocks there: focused at {0:0} blocks.", reach)
                : Tr.Format(throughClear ? "Focused at {0:0.0} blocks, on {1} through water, glass and ice." : "Focused at {0:0.0} blocks, on {1}.", distance, what);
            // With an aperture of 0 the focus has no visible effect, so the status says so.
            if (settings.ApertureCm == 0)
            {
                lastStatus = string.Concat(lastStatus, " ", Tr.Get("Open the aperture to see it."));
            }
            panel?.Refresh();
        }

        /// <summary>
        /// Liquids, blocks in the transparent render pass and ice or glass materials count as
        /// see-through.
        /// </summary>
        static bool SeeThrough(Block block) =>
            block.IsLiquid() || block.RenderPass == EnumChunkRenderPass.Transparent
            || block.BlockMaterial is EnumBlockMaterial.Ice or EnumBlockMaterial.Glass;

        static (double, double, double) Unit((double x, double y, double z) v)
        {
            double length = Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
            // A zero vector is returned as it is, not divided by zero.
            return length > 0 ? (v.x / length, v.y / length, v.z / length) : v;
        }

        public void Dispose()
        {
            // Leave runs first so the game state is restored while the handlers are still
            // registered.
            Leave();
            api.Event.UnregisterRenderer(frameRenderer, EnumRenderStage.Before);
            api.Event.UnregisterRenderer(grabRenderer, EnumRenderStage.AfterFinalComposition);
            api.Event.KeyDown -= OnKeyDown;
            api.Event.KeyUp -= OnKeyUp;
            api.Event.MouseMove -= OnMouseMove;
            api.Event.MouseDown -= OnMouseDown;
            api.Event.MouseUp -= OnMouseButton;
            RtxSeams.ChunkMeshes -= OnChunkMeshes;
            panel?.Dispose();
        }

        sealed class Frame : IRenderer
        {
            readonly Action onFrame;

            public Frame(Action onFrame)
            {
                this.onFrame = onFrame;
            }

            /// <summary>
            /// Both the render order and the render range are 0.
            /// </summary>
            public double RenderOrder => 0;
            public int RenderRange => 0;

            public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
            {
                onFrame();
            }

            public void Dispose()
            {
            }
        }
    }
}
