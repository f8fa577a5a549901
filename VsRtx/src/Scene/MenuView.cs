/*
 * Runs an HDR main-menu overlay through a native menu handle. Static hooks on RtxMenu send
 * background, GUI begin and GUI end calls to the single current instance. That instance captures
 * the menu GUI through MenuGuiLayer and sends each frame's sizes, visibility and tone settings to
 * the native side. When a world starts, HoldForWorld keeps the overlay raised, and a WorldWatch
 * renderer on the world calls WorldFrame every frame until a stop condition holds. Stop is the one
 * teardown path. Changes to HDR output start or stop the overlay on the main thread.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using VsRtx.Engine;
using VsRtx.Settings;

namespace VsRtx.Scene;

/// <summary>
/// The HDR menu overlay. It starts when the main menu opens and stops when the path traced world
/// has the screen. While it is up, it captures the menu GUI and draws it over the traced background.
/// </summary>
internal sealed partial class MenuView : IDisposable
{
    private const string LogPrefix = "[vspt] ";

    /// <summary>
    /// The native status state that counts as running.
    /// </summary>
    private const int StateRunning = 1;

    /// <summary>
    /// Makes sure the hooks and event handlers are added only once, however often Install is
    /// called.
    /// </summary>
    private static bool installed;
    /// <summary>
    /// The one live overlay, or null. Every hook and handler checks it before doing anything.
    /// </summary>
    private static MenuView? current;
    private static ICoreClientAPI? menuApi;
    private static ILogger? nativeLog;
    private readonly ICoreClientAPI api;
    private readonly nint menu;
    private readonly MenuGuiLayer layer;
    /// <summary>
    /// Started on the first background and never reset, so the three-second grace period counts
    /// from the first background this instance saw.
    /// </summary>
    private readonly Stopwatch sinceFirstBackground = new();
    /// <summary>
    /// True only between a Begin whose layer capture started and the End that follows it.
    /// </summary>
    private bool capturing;
    private int backgroundTexture;
    private float backgroundX;
    private float backgroundY;
    private float backgroundWidth;
    private float backgroundHeight;
    private bool haveBackground;

    private bool announced;
    private long frames;
    private long skippedCaptures;
    private long hiddenAfterShown;
    /// <summary>
    /// Once true, it stays true for this instance, because End only ORs into it.
    /// </summary>
    private bool shown;

    /// <summary>The world is taking over, and the overlay holds its last picture until the path traced view has the screen.</summary>
    private static bool holding;

    /// <summary>Frames drawn while the path traced view had the screen; the first of them is the only one in question.</summary>
    private static int tracedFrames;

    /// <summary>
    /// At most one watch exists at a time. AttachWorld disposes the old one before making a new
    /// one.
    /// </summary>
    private static WorldWatch? watch;

    /// <summary>Counts from the handover.</summary>
    private static readonly Stopwatch holdingFor = new();

    /// <summary>Counts from the level's last finalize, so loading the higher detail textures does not end this.</summary>
    private static readonly Stopwatch sinceLevelFinalized = new();
    private MenuView(ICoreClientAPI api, nint menu)
    {
        this.api = api;
        this.menu = menu;
        layer = new MenuGuiLayer(api.Logger, menu);
    }

    public static void Install()
    {
        if (installed)
        {
            return;
        }

        installed = true;
        RtxMenu.GameStarting += OnGameStarting;
        RtxMenu.MainMenuStarted += OnMainMenuStarted;
        // With no overlay, the background is reported as not taken.
        RtxMenu.Background = (texture, x, y, width, height) => current?.OnBackground(texture, x, y, width, height) ?? false;
        RtxMenu.GuiBegin = () => current?.Begin();
        RtxMenu.GuiEnd = () => current?.End();
        RtxLoading.HandingOver += HoldForWorld;
        MenuSettings.Changed += OnSettingsChanged;
    }

    private static void OnGameStarting(ICoreClientAPI api)
    {
        menuApi = api;
        MenuSettings.Attach(api);
        AssetPrefetch.Start(api.Logger);
        Start(api);
    }

    private static void OnSettingsChanged(RtxSettings before, RtxSettings after)
    {
        ICoreClientAPI? api = menuApi;
        // Only a change to HdrOutput matters here. All other setting changes are picked up frame
        // by frame in End.
        if (before.HdrOutput == after.HdrOutput || api is null)
        {
            return;
        }

        // Change it on the main thread: the overlay's window may be owned by another thread.
        api.Event.EnqueueMainThreadTask(
            () =>
            {
                if (after.HdrOutput == HdrOutput.ForceSdr && current is not null)
                {
                    api.Logger.Notification("[vspt] HDR menu: off (HDR output is set to off).");
                    Stop();

                    return;
                }

                // No overlay is started during a hold, because a world is taking the screen.
                if (after.HdrOutput != HdrOutput.ForceSdr && current is null && !holding)
                {
                    Start(api);
                }
            },
            "vsrtx-menu-hdr-output");
    }

    private static void OnMainMenuStarted(ICoreClientAPI api, bool modEnabled)
    {
        // A disabled mod stops the overlay.
        if (!modEnabled)
        {
            Stop();

            return;
        }

        menuApi = api;
        MenuSettings.Attach(api);
        AssetPrefetch.Start(api.Logger);
        LiveTestSecondWorld.MainMenuStarted(api);
        UpdateCheck.MainMenuStarted(api);
        OverlayCheck.MainMenuStarted(api);
        IncompatibleModCheck.MainMenuStarted(api);
        // If holding is still set, a world ended by returning to the menu. Stop clears it so that
        // a fresh overlay is started below.
        if (holding)
        {
            // A Quit Game sequence the API does not report any other way.
            Stop();
        }

        // An existing overlay is kept rather than a second one being made.
        if (current is not null)
        {
            return;
        }

        Start(api);
    }

    private static void Start(ICoreClientAPI api)
    {
        // If one of the listed exceptions occurs, the assignment never happens and current keeps
        // its earlier value. Any other exception propagates.
        try
        {
            current = TryStart(api);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or IOException or UnauthorizedAccessException)
        {
            // The native library was not found or the overlay could not be created.
            api.Logger.Notification("[vspt] HDR menu: off (" + exception.Message + ").");
        }
    }

    private static string? ChoosePicture(string modFolder)
    {
        string folder = Path.Combine(modFolder, "menu");
        if (!Directory.Exists(folder))
        {
            return null;
        }

        // Sorting file names ordinally gives the same order on every machine. JPEG pictures take
        // priority over Radiance pictures.
        string[] pictures = Directory.GetFiles(folder, "*.jpg")
            .OrderBy(path => Path.GetFileName(path), StringComparer.Ordinal)
            .ToArray();
        if (pictures.Length == 0)
        {
            // Radiance pictures are used when no JPEG picture is present.
            pictures = Directory.GetFiles(folder, "*.hdr")
                .OrderBy(path => Path.GetFileName(path), StringComparer.Ordinal)
                .ToArray();
        }

        if (pictures.Length == 0)
        {
            return null;
        }

        // A new one is chosen each week. The picture chosen is constant within a week.
        long week = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 604_800L;

        // For example, with week number 2818 and three pictures, 2818 % 3 = 1, so the second
        // picture in sorted order is chosen.
        return pictures[week % pictures.Length];
    }

    /// <summary>
    /// A background arrived, clean or not; the settled test counts from here. Returns true while the
    /// overlay captures or has shown, and for the first three seconds after the first background.
    /// </summary>
    private bool OnBackground(int texture, float x, float y, float width, float height)
    {
        // The position and size are kept for End, which draws the background again and passes the
        // same geometry to the native frame.
        backgroundTexture = texture;
        backgroundX = x;
        backgroundY = y;
        backgroundWidth = width;
        backgroundHeight = height;
        haveBackground = true;
        sinceFirstBackground.Start();

        return capturing || shown || sinceFirstBackground.Elapsed.TotalSeconds < 3.0;
    }

    private unsafe void Begin()
    {
        MenuNative.Status s = default;
        // Anything other than status 1, or a state of 2 or 3, ends the overlay and logs the reason
        // the native side reported.
        int status = MenuNative.GetStatus(menu, &s);
        if (status != 1 || s.State is 2 or 3)
        {
            api.Logger.Notification("[vspt] HDR menu: off (" + s.ReasonText() + ").");
            Stop();

            return;
        }

        // The display peak is stored in Capabilities only once, on the first running frame, and
        // only if it is positive.
        if (s.State == StateRunning && !announced)
        {
            announced = true;
            api.Logger.Notification("[vspt] HDR menu: running.");
            if (s.DisplayPeakNits > 0)
            {
                MenuSettings.Capabilities = MenuSettings.Capabilities with { DisplayPeakNits = s.DisplayPeakNits };
            }
        }

        // Capturing starts only when the native state is running and the layer accepts a frame of
        // the current size.
        capturing = s.State == StateRunning && layer.Begin(api.Render.FrameWidth, api.Render.FrameHeight);
    }

    private unsafe void End()
    {
        int width = api.Render.FrameWidth;
        int height = api.Render.FrameHeight;
        bool wasCapturing = capturing;
        // Cleared before anything else so that a frame which was not captured is never treated as
        // captured in a later End.
        capturing = false;
        if (wasCapturing)
        {
            int image = layer.End();
            // Once the overlay has shown, the menu background is drawn again before the captured
            // GUI texture is drawn over the window.
            if (haveBackground && shown)
            {
                api.Render.Render2DTexture(
                    backgroundTexture,
                    backgroundX,
                    backgroundY,
                    backgroundWidth,
                    backgroundHeight,
                    10f);
            }

            layer.DrawOverWindow(image, width, height);
        }

        // If the layer has failed, the overlay is torn down for good.
        if (layer.Failed)
        {
            Stop();

            return;
        }

        // Before the first GUI image exists, the launcher's own sky is left on the screen.
        bool visible = haveBackground && (layer.Latest >= 0 || shown);

        frames++;
        skippedCaptures += wasCapturing ? 0 : 1;
        if (shown && !visible)
        {
            // Only the first hide after the overlay has shown is logged, because the
            // post-increment compares the old count with zero. The total count goes to the log in
            // Dispose.
            if (hiddenAfterShown++ == 0)
            {
                api.Logger.Notification(
                    string.Create(
                        CultureInfo.InvariantCulture,
                        $"{LogPrefix}HDR menu: overlay hidden at frame {frames} (background known {haveBackground}, latest GUI image {layer.Latest}, captured {wasCapturing})."));
            }
        }

        shown |= visible;
        RtxSettings settings = MenuSettings.Current;
        (int logicalWidth, int logicalHeight) = WaylandOverlay.LogicalSize();
        // The frame is sent every End, even when hidden, so the native side always has the current
        // sizes and the live tone settings.
        MenuNative.Frame frame = new()
        {
            ClientWidth = width,
            ClientHeight = height,
            LogicalWidth = logicalWidth,
            LogicalHeight = logicalHeight,
            BackgroundX = backgroundX,
            BackgroundY = backgroundY,
            BackgroundWidth = backgroundWidth,
            BackgroundHeight = backgroundHeight,
            Visible = visible ? 1 : 0,
            PeakNits = settings.PeakNits,
            PaperWhiteNits = settings.PaperWhiteNits,
            UiWhiteNits = settings.UiWhiteNits,
            ExposureStops = settings.ExposureBiasStops
        };
        MenuNative.SetFrame(menu, &frame);
    }

    /// <summary>Called from the loader's cover when the player starts a world.</summary>
    /// <remarks>
    /// Nothing is removed at this moment. The overlay keeps presenting the last traced picture,
    /// and <see cref="WorldFrame"/> removes it once the path traced view has the screen.
    /// </remarks>
    private static void HoldForWorld()
    {
        // If the overlay never showed, it is stopped at once. Otherwise it is raised and the hold
        // starts, with the traced-frame count and the hold timer reset.
        MenuView? view = current;
        if (view is null)
        {
            return;
        }

        if (!view.shown)
        {
            // Nothing has been presented, so nothing can show a gap.
            view.api.Logger.Notification("[vspt] HDR menu: stopped, a world has the screen.");
            Stop();

            return;
        }

        MenuNative.Raise(view.menu);
        holding = true;
        tracedFrames = 0;
        holdingFor.Restart();
    }

    /// <summary>
    /// Watches the world's frames while the overlay holds the last menu picture, and removes the
    /// overlay once the path traced view has the screen.
    /// </summary>
    public static void AttachWorld(
        ICoreClientAPI world,
        Func<nint> liveHandle,
        Func<bool> viewWanted,
        Func<bool> viewHasScreen)
    {
        // Disposing the previous watch first keeps only one renderer and one LevelFinalize handler
        // registered.
        watch?.Dispose();
        watch = new WorldWatch(world, liveHandle, viewWanted, viewHasScreen);
    }

    public static void DetachWorld()
    {
        watch?.Dispose();
        watch = null;
        if (holding)
        {
            // The world was left before the hold ended; there is nothing to hand over to, so the
            // overlay comes down rather than holding for ever.
            Stop();
        }
    }

    /// <summary>
    /// The checks are tried in order and the first one that matches ends the hold. When none
    /// matches, the overlay is raised again for this frame.
    /// </summary>
    private static unsafe void WorldFrame(nint live, bool wanted, bool viewHasScreen)
    {
        MenuView? view = current;
        if (!holding || view is null)
        {
            return;
        }

        string? stop = null;
        LiveNative.Stats stats = default;
        uint elapsedMs = 0;
        uint compiled = 0;
        uint total = 0;
        if (live == 0 || !wanted)
        {
            stop = "the path traced view is off";
        }
        else if (LiveNative.GetStats(live, &stats) != 1 || stats.Failed != 0)
        {
            stop = "the live view failed";
        }
        else if (viewHasScreen && ++tracedFrames > 1)
        {
            // The first frame with the screen is not trusted; from the second on, the path traced
            // level is up.
            stop = "the live view has the screen";
        }
        else if (LiveNative.PipelineProgress(live, &elapsedMs, &compiled, &total) == 1
            && elapsedMs >= 2000
            && sinceLevelFinalized.Elapsed.TotalSeconds >= 2.0)
        {
            // The shaders have been compiling for at least two seconds, so the loading cover shows
            // them, and the level finalized at least two seconds ago.
            stop = "the path traced view is compiling its shaders, and the loading cover shows it";
        }
        else if (holdingFor.Elapsed.TotalSeconds > 60.0)
        {
            stop = "a minute passed without a traced picture";
        }
        else
        {
            // Keep a frame in flight while the level's first one is being built.
            MenuNative.Raise(view.menu);

            return;
        }

        view.api.Logger.Notification(
            string.Create(
                CultureInfo.InvariantCulture,
                $"{LogPrefix}HDR menu: stopped {holdingFor.Elapsed.TotalMilliseconds:F0} ms after the handover, {stop}."));
        Stop();
    }

    private static void Stop()
    {
        // The statics are cleared before Dispose, so hooks that fire during teardown see no
        // overlay. Calling Stop again does nothing.
        MenuView? view = current;
        current = null;
        holding = false;
        if (view is null)
        {
            return;
        }

        view.Dispose();
    }

    public void Dispose()
    {
        api.Logger.Notification(
            string.Create(
                CultureInfo.InvariantCulture,
                $"{LogPrefix}HDR menu: {frames} frames, {skippedCaptures} without a GUI capture (the last GUI stayed up), overlay hidden {hiddenAfterShown} times after it first showed."));
        // Resets the framebuffer and GUI-blend seams to 0 and false. The layer is disposed before
        // the native menu it was created with is destroyed.
        RtxSeams.DefaultFramebuffer = 0;
        RtxSeams.GuiLayerBlend = false;
        layer.Dispose();
        MenuNative.Destroy(menu);
    }

    /// <summary>
    /// Walks the indexed extension list and compares each name with ordinal string equality. It
    /// needs a current GL context.
    /// </summary>
    private static bool HasExtension(string name)
    {
        int count = GL.GetInteger(GetPName.NumExtensions);
        for (int i = 0; i < count; i++)
        {
            if (GL.GetString(StringNameIndexed.Extensions, i) == name)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Marked cdecl and callable from unmanaged code, so native code can call it through a function
    /// pointer.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static unsafe void OnNativeLog(int level, byte* text, void* user)
    {
        // The logger is read into a local once. If there is no logger or the text is null, the
        // message is dropped.
        ILogger? log = nativeLog;
        if (log is null || text == null)
        {
            return;
        }

        string message = "[vspt] native: " + Marshal.PtrToStringUTF8((nint)text);

        // Level 2 and above are logged as errors and level 1 as a warning. Every other level,
        // including negative ones, is logged as a notification.
        if (level >= 2)
        {
            log.Error(message);

            return;
        }

        if (level == 1)
        {
            log.Warning(message);

            return;
        }

        log.Notification(message);
    }

    /// <summary>The handover's own renderer, registered on the world.</summary>
    private sealed class WorldWatch : IRenderer
    {
        /// <summary>
        /// Removes the overlay once the path traced view has the screen.
        /// </summary>
        private readonly ICoreClientAPI world;
        private readonly Func<nint> liveHandle;
        private readonly Func<bool> viewWanted;
        private readonly Func<bool> viewHasScreen;

        public WorldWatch(
            ICoreClientAPI world,
            Func<nint> liveHandle,
            Func<bool> viewWanted,
            Func<bool> viewHasScreen)
        {
            this.world = world;
            this.liveHandle = liveHandle;
            this.viewWanted = viewWanted;
            this.viewHasScreen = viewHasScreen;
            // Resetting here makes the finalize timer count only finalizes of this world.
            sinceLevelFinalized.Reset();
            world.Event.LevelFinalize += OnLevelFinalize;
            world.Event.RegisterRenderer(this, EnumRenderStage.Before, "vsrtx-menu-hold");
        }

        public double RenderOrder => 0.0;

        public int RenderRange => 0;

        /// <summary>
        /// The delegates are called again every frame, so WorldFrame always gets the current handle
        /// and flags.
        /// </summary>
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            WorldFrame(liveHandle(), viewWanted(), viewHasScreen());
        }

        /// <summary>
        /// Unsubscribes and unregisters exactly what the constructor added, then resets the
        /// finalize timer.
        /// </summary>
        public void Dispose()
        {
            world.Event.LevelFinalize -= OnLevelFinalize;
            world.Event.UnregisterRenderer(this, EnumRenderStage.Before);
            sinceLevelFinalized.Reset();
        }

        private static void OnLevelFinalize() => sinceLevelFinalized.Restart();
    }
}
