/*
 * Draws the game's orthographic-stage screens into one of three OpenGL textures backed by memory
 * imported from the native core, and tells the core which image to show over the traced view.
 * Three renderers drive each frame in order. Watch, in the Before stage, refreshes the hide and
 * stop state and whether world draws are skipped. Begin, first in Ortho, picks a free image and
 * binds the layer framebuffer. End, last in Ortho, draws the loading cover when needed, puts a
 * fence behind the written image and unbinds. PollFences turns finished fences into the shown
 * image; HoldGui, installed in RtxWorldDraws, answers whether the GUI is held this frame. Import
 * rebuilds every GL object whenever the core's generation changes.
 */
using System;
using System.Linq;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;
using VsRtx.Engine;

namespace VsRtx.Scene;

/// <summary>
/// The dialogs, HUD and status line ride on top of the path traced view.
///
/// The vanilla game draws its screens on our framebuffer (a bracket around the orthographic stage), into images shared
/// with the native core, which shows them over the traced view. Where no screen drew, the traced scene shows through.
/// </summary>
internal sealed class GuiCapture : IDisposable
{
    private const string LogPrefix = "[vspt] ";

    // The image just written, the image the core has been shown last, and one in the core's hands.
    private const int ImageCount = 3;

    private readonly ICoreClientAPI api;
    /// <summary>
    /// Invoked afresh at each use rather than cached; a zero handle means there is no live core,
    /// and every path then stops capturing.
    /// </summary>
    private readonly Func<nint> liveHandle;
    private readonly int[] memoryObjects = new int[ImageCount];
    private readonly int[] textures = new int[ImageCount];
    /// <summary>
    /// A nonzero entry is a sync object for an image whose writes the GPU may not have finished;
    /// PollFences and DeleteGlObjects delete it and set it back to zero.
    /// </summary>
    private readonly nint[] fences = new nint[ImageCount];
    /// <summary>
    /// Stamped from order when the fence is made, so that when several fences signal in one poll
    /// the most recently written image wins.
    /// </summary>
    private readonly long[] fenceOrder = new long[ImageCount];
    private readonly Bracket begin, end, watch;
    /// <summary>
    /// On unless the variable is exactly "0", so an unset variable means skip; the two flags below
    /// need exactly "1".
    /// </summary>
    private readonly bool skipWorldDraws = Environment.GetEnvironmentVariable("VS_RTX_LIVE_SKIP_VANILLA") != "0";
    private readonly bool measureWithoutGl = Environment.GetEnvironmentVariable("VS_RTX_TEST_NO_GL") == "1";
    private readonly bool keepGlChunks = Environment.GetEnvironmentVariable("VS_RTX_KEEP_GL_CHUNKS") == "1";
    private readonly VanillaDraws vanillaDraws;
    private readonly LoadingCover cover;
    private readonly VanillaMemory vanillaMemory;
    private readonly bool captureGui;

    /// <summary>
    /// Set by tests so that the GUI is never held and every frame is drawn.
    /// </summary>
    internal static bool TestEveryFrame;
    /// <summary>
    /// Stopwatch timestamp at which the current counting window began; zero until the first answer.
    /// </summary>
    private long holdCountsSince;
    private long lastWatch;
    /// <summary>
    /// One slot per Answer member, indexed by its integer value, so the length must match the seven
    /// members.
    /// </summary>
    private readonly int[] holdCounts = new int[7];
    private enum Answer { Taken, HeldOnFence, HeldUntaken, EveryFrame, NotCapturing, NoneNamed, Unknown }
    private readonly Func<bool> hold;
    /// <summary>
    /// Once set, DecideHold answers NotCapturing for the rest of the session, so the missing entry
    /// point throws only once.
    /// </summary>
    private bool readingMissing;

    /// <summary>
    /// Zero means not created; Import creates these and DeleteGlObjects zeroes them.
    /// </summary>
    private int framebuffer, scratch, depthBuffer;
    /// <summary>
    /// Starts at -1, which is never a real target (0 or framebuffer), so the first Begin always
    /// rewraps.
    /// </summary>
    private int libGuiTarget = -1;
    private readonly LibGuiSurface? libGui;
    /// <summary>
    /// True from a successful Capture until End unbinds, telling End there is state to restore.
    /// </summary>
    private bool bound;
    private int latest = -1;           // the image the core is sampling; -1 until one has been written
    private int writing = -1;          // the image this frame's pixels are going into
    private int layerWidth, layerHeight;
    private LoadedTexture? coverText;
    private string? coverTextMade;
    private LoadedTexture? coverNote;
    private string? coverNoteMade;
    /// <summary>
    /// The core's generation whose memory is currently imported; a mismatch in Capture triggers a
    /// new Import.
    /// </summary>
    private uint generation;
    private long order;
    /// <summary>
    /// failed is never cleared once Import fails; stopped and hiddenByGame are refreshed on every
    /// Watch.
    /// </summary>
    private bool failed, hiddenByGame, stopped;

    /// <summary>
    /// Capturing is wanted.
    /// </summary>
    public bool Wanted { get; set; }

    /// <summary>
    /// A full screen loading cover is standing in for the whole frame.
    /// </summary>
    public bool Covering { get; set; }

    /// <summary>
    /// Text drawn centred near the bottom of the cover, for a step that is composing its picture behind the
    /// cover. Null when the current step has nothing to report.
    /// </summary>
    public string? CoverText { get; set; }

    /// <summary>
    /// A second line drawn under <see cref="CoverText"/>. Null when there is none.
    /// </summary>
    public string? CoverNote { get; set; }

    public bool OverlayShowing { get; set; }

    /// <summary>
    /// Keeps the loading cover held; the cover comes down once neither this nor <see cref="Covering"/> is set.
    /// </summary>
    public bool LoadingHeld { get; set; }

    /// <summary>
    /// Whether the traced view is to take over; the loading screen is held at a handover only when this answers true.
    /// </summary>
    public Func<bool>? ViewWanted { get; set; }

    /// <summary>
    /// The GL driver can share images with the native core.
    /// </summary>
    public bool Supported { get; }

    /// <summary>
    /// At a handover, captures the loading screen and holds it as a cover until the traced scene has the world.
    /// </summary>
    private void OnHandingOver()
    {
        // A null ViewWanted counts the same as false, so no cover is held unless something
        // explicitly asks for the view.
        if (!Supported || failed || ViewWanted?.Invoke() != true)
        {
            return;
        }
        cover.CaptureWindow();
        // Only when the cover reports a held picture are the flags raised; otherwise the handover
        // passes with no cover.
        if (cover.Held)
        {
            // Both flags are set, and End releases the cover only after both have been cleared.
            LoadingHeld = true;
            Covering = true;
            api.Logger.Notification("[vspt] Handover: holding the loading screen until the traced scene has the world.");
        }
    }

    public GuiCapture(ICoreClientAPI api, Func<nint> liveHandle, bool captureGui = true)
    {
        this.api = api;
        this.liveHandle = liveHandle;
        this.captureGui = captureGui;
        // The cover exists before the handover handler is subscribed, since that handler uses it.
        cover = new LoadingCover(api);
        RtxLoading.HandingOver += OnHandingOver;
        vanillaDraws = new VanillaDraws(api.Logger);
        vanillaMemory = new VanillaMemory(api);
        vanillaDraws.Install();

        Supported = HasExtension(SharedMemory.Extension);
        if (!Supported)
        {
            api.Logger.Warning(LogPrefix + "The GL driver has no " + SharedMemory.Extension + ", so the GUI cannot be shown over the ray traced view. " +
                "The view steps aside while a dialog is open instead.");
        }

        libGui = LibGuiSurface.For(api);

        // Extreme render orders put begin before, and end after, every other Ortho renderer, so
        // all GUI draws land between them.
        begin = new Bracket(this, double.MinValue, Role.Begin);
        end = new Bracket(this, double.MaxValue, Role.End);
        api.Event.RegisterRenderer(begin, EnumRenderStage.Ortho, "vsrtx-gui-begin");
        api.Event.RegisterRenderer(end, EnumRenderStage.Ortho, "vsrtx-gui-end");

        // Registered in the Before stage, so it runs ahead of both Ortho brackets each frame.
        watch = new Bracket(this, 0.0, Role.Watch);
        api.Event.RegisterRenderer(watch, EnumRenderStage.Before, "vsrtx-gui-watch");

        // Kept as one delegate instance so Dispose can tell whether RtxWorldDraws still holds this
        // one; without captureGui it is never installed.
        hold = HoldGui;
        if (captureGui)
        {
            RtxWorldDraws.HoldGui = hold;
        }
    }

    /// <summary>
    /// Whether the GUI is held this frame. Every answer is counted, and the counts are logged every 30 seconds.
    /// </summary>
    private bool HoldGui()
    {
        Answer answer = DecideHold();
        // Every answer is counted. With a Stopwatch frequency of 10,000,000, the log is written
        // once 300,000,000 ticks have passed since the window began; the first call only starts
        // the window.
        holdCounts[(int)answer]++;
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        if (holdCountsSince == 0)
        {
            holdCountsSince = now;
        }
        else if (now - holdCountsSince >= System.Diagnostics.Stopwatch.Frequency * 30)
        {
            SayHoldCounts((now - holdCountsSince) / (double)System.Diagnostics.Stopwatch.Frequency);
            holdCountsSince = now;
        }
        // Only the two held answers return true; every other reason lets the GUI draw.
        return answer switch
        {
            Answer.HeldOnFence or Answer.HeldUntaken => true,
            _ => false,
        };
    }

    private Answer DecideHold()
    {
        // Read before the every-frame check, so the handle is taken even when the answer does not
        // depend on it.
        nint live = liveHandle.Invoke();
        if (GuiEveryFrame || TestEveryFrame)
        {
            return Answer.EveryFrame;
        }
        // Any of these means no layer is being fed this frame, so holding would leave the GUI
        // stale.
        if (readingMissing || !captureGui || !Supported || failed || stopped || !Wanted || Covering || !OverlayShowing || live == 0)
        {
            return Answer.NotCapturing;
        }
        // No image has reached the core yet, so the frame must be drawn to produce one.
        if (latest < 0)
        {
            return Answer.NoneNamed;
        }
        // Polling first lets images that finished since the last frame become latest; a fence
        // still pending means a written image has not reached the core, so the GUI is held.
        PollFences(live);
        foreach (nint fence in fences)
        {
            if (fence != 0)
            {
                return Answer.HeldOnFence;
            }
        }
        int taken;
        try
        {
            // The core reports which image it is reading. With latest 2, a reading of 1 (or -1)
            // gives HeldUntaken and holds; a reading of 2 gives Taken and draws. Readings below -1
            // count as Unknown and do not hold.
            taken = LiveNative.GetGuiReading(live);
        }
        catch (EntryPointNotFoundException)
        {
            readingMissing = true;
            return Answer.NotCapturing;
        }
        if (taken < -1)
        {
            return Answer.Unknown;
        }
        return taken != latest ? Answer.HeldUntaken : Answer.Taken;
    }

    private void SayHoldCounts(double seconds)
    {
        // Drawn is total minus held. For example, 1,800 answers with 1,200 held logs 600 stages
        // drawn.
        int held = holdCounts[(int)Answer.HeldOnFence] + holdCounts[(int)Answer.HeldUntaken];
        int total = holdCounts.Sum();
        api.Logger.Notification(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{LogPrefix}GUI under the traced view, last {seconds:0} s: {total - held} stages drawn, {held} held " +
            $"({holdCounts[(int)Answer.HeldOnFence]} waiting on a fence, {holdCounts[(int)Answer.HeldUntaken]} not yet taken by the view); " +
            $"drawn because the view had taken the last {holdCounts[(int)Answer.Taken]}, every frame asked {holdCounts[(int)Answer.EveryFrame]}, " +
            $"not capturing {holdCounts[(int)Answer.NotCapturing]}, none named yet {holdCounts[(int)Answer.NoneNamed]}, unknown {holdCounts[(int)Answer.Unknown]}"));
        // Empties the counts for the next window; the caller resets holdCountsSince.
        Array.Clear(holdCounts);
    }

    /// <summary>
    /// The GUI can be shown over the traced view: the layer is supported and working, and an image has been written or
    /// the game is hiding its GUIs.
    /// </summary>
    public bool Showing => Supported && !failed && (!captureGui || latest >= 0 || hiddenByGame);

    private unsafe void Begin()
    {
        // The target is the layer framebuffer when Capture succeeded, otherwise the default
        // framebuffer; wrapped menus are rewrapped only when that target changes.
        int target = Capture() ? framebuffer : 0;
        if (target != libGuiTarget)
        {
            // The wrapped menus have to draw where the layer is.
            libGuiTarget = target;
            libGui?.Rewrap();
        }
    }

    private unsafe bool Capture()
    {
        // Returns true only when the layer is bound and cleared for this frame; every false return
        // leaves the game drawing to its own framebuffer.
        nint live = liveHandle.Invoke();
        if (!captureGui || !Supported || failed || live == 0)
        {
            return false;
        }
        // Telling the core -1 withdraws the image, and latest is reset so it is not offered again.
        if (!Wanted || stopped)
        {
            // Nothing may be drawn over a view that is not its own: retract a layer the core may still be sampling.
            if (latest >= 0)
            {
                latest = -1;
                LiveNative.SetGuiImage(live, generation, -1);
            }
            return false;
        }
        LiveNative.GuiTarget target;
        // Any result other than 1 means the core has no target this frame.
        if (LiveNative.GetGuiTarget(live, api.Render.FrameWidth, api.Render.FrameHeight, &target) != 1)
        {
            return false;
        }
        // Import resets latest and the fences, so nothing from the old memory is offered to the
        // core again.
        if (target.Generation != generation)
        {
            if (!Import(live, target))
            {
                return false;
            }
        }

        // Fences first, so an image the GPU has finished with can be picked.
        PollFences(live);
        // A set bit i marks image i as taken by the core. The chosen image must not be latest,
        // must have no pending fence, and must have its busy bit clear. For example, with latest 0
        // and busy 0b010, image 2 is chosen.
        uint busy = LiveNative.GetGuiBusy(live);   // images already owned by a dispatch that may not have launched
        int chosen = -1;
        for (int i = 0; i < ImageCount; i++)
        {
            if (i != latest && fences[i] == 0 && (busy & (1 << i)) == 0)
            {
                chosen = i;
                break;
            }
        }
        // When nothing is free, writing stays -1: the GUI still draws, into the 1x1 scratch
        // texture, and End sets no fence.
        writing = chosen;

        // Set before any binding so End always undoes what follows.
        bound = true;

        // Code that binds the default framebuffer is pointed at the layer while it is bound.
        RtxSeams.DefaultFramebuffer = framebuffer;
        RtxSeams.GuiLayerBlend = true;
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer);
        // Attached every frame because the chosen image changes; the blend that follows adds alpha
        // as coverage, so two 50% draws give 0.5 and then 0.5 + 0.5 × 0.5 = 0.75.
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, writing >= 0 ? textures[writing] : scratch, 0);
        // Alpha accumulates as coverage, so the core can tell where the GUI drew.
        GL.BlendFuncSeparate(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha, BlendingFactorSrc.One, BlendingFactorDest.OneMinusSrcAlpha);

        // Clear the whole layer, whatever scissor and depth mask the game left set.
        bool scissor = GL.IsEnabled(EnableCap.ScissorTest);
        bool depthMask = GL.GetBoolean(GetPName.DepthWritemask);
        // Clear obeys scissor and depth mask, so both are lifted for the clear and put back
        // afterwards; otherwise old pixels would survive outside the scissor box.
        GL.Disable(EnableCap.ScissorTest);
        GL.DepthMask(true);
        // Zero alpha marks places where no screen drew, so the traced scene shows through there.
        GL.ClearColor(0, 0, 0, 0);
        GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit | ClearBufferMask.StencilBufferBit);
        GL.DepthMask(depthMask);
        if (scissor)
        {
            GL.Enable(EnableCap.ScissorTest);
        }
        return true;
    }

    private unsafe void Watch()
    {
        hiddenByGame = api.HideGuis;

        nint live = liveHandle.Invoke();
        LiveNative.Stats stats;
        // Only a live handle whose stats are read successfully and report Failed sets stopped; a
        // zero handle or a failed read counts as running.
        stopped = live != 0 && LiveNative.GetStats(live, &stats) == 1 && stats.Failed != 0;

        RtxWorldDraws.Skip = (Wanted || Covering) && skipWorldDraws && Supported && !failed && !stopped;
        // Fed the skip flag every frame, so vanilla memory follows it on and off.
        vanillaMemory.Update(RtxWorldDraws.Skip);
        RtxWorldDraws.MeasureWithoutGl = measureWithoutGl;
        RtxWorldDraws.SkipChunkUploads = !keepGlChunks;
        // The flag is cleared before remeshing, so the redraw of all blocks is asked for only once
        // per return to vanilla drawing.
        if (!RtxWorldDraws.Skip && RtxWorldDraws.ChunkUploadsSkipped)
        {
            RtxWorldDraws.ChunkUploadsSkipped = false;
            // The meshes only came off the queue for the batches; put them back or the vanilla renderer has nothing when it
            // draws the world again.
            ((ClientMain)api.World).RedrawAllBlocks();
            api.Logger.Notification(LogPrefix + "The vanilla renderer is drawing the world again: every chunk is being meshed for it.");
        }

        if (measureWithoutGl && RtxWorldDraws.Skip)
        {
            // The GL draws are gone too, so nothing waits for the GPU and this wall clock is the renderer's own. Held to
            // 240 frames a second.
            long due = lastWatch + System.Diagnostics.Stopwatch.Frequency / 240;
            long left = due - System.Diagnostics.Stopwatch.GetTimestamp();
            while (left > 0)
            {
                // Sleeps 1 ms while more than 2 ms are left, and otherwise yields with Sleep(0)
                // until due.
                System.Threading.Thread.Sleep(left * 1000 > 2 * System.Diagnostics.Stopwatch.Frequency ? 1 : 0);
                left = due - System.Diagnostics.Stopwatch.GetTimestamp();
            }
            lastWatch = System.Diagnostics.Stopwatch.GetTimestamp();
        }

        // Re-read rather than reusing the handle from before.
        nint liveNow = liveHandle.Invoke();
        // While the game hides its GUIs, the image is withdrawn so the core stops showing an old
        // GUI.
        if (hiddenByGame && latest >= 0 && liveNow != 0)
        {
            latest = -1;
            LiveNative.SetGuiImage(liveNow, generation, -1);
        }
    }

    private void End()
    {
        if (bound)
        {
            // While covering, the cover and its text go onto the layer this frame is writing.
            if (writing >= 0 && Covering)
            {
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer);
                cover.Draw(layerWidth, layerHeight);
                DrawCoverText(layerWidth, layerHeight);
            }

            RtxSeams.DefaultFramebuffer = 0;
            RtxSeams.GuiLayerBlend = false;
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            // Restores the plain blend and the default framebuffer that Capture replaced, so later
            // stages draw normally.
            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            bound = false;
        }

        if (writing >= 0)
        {
            // The fence follows every draw for the image, the cover included, so once it signals
            // the whole image is complete.
            fences[writing] = GL.FenceSync(SyncCondition.SyncGpuCommandsComplete, WaitSyncFlags.None);
            // The counter rises with every fence, letting PollFences pick the newest of several
            // finished images.
            fenceOrder[writing] = ++order;
            // Flush so the fence is submitted and can signal.
            GL.Flush();
            writing = -1;
        }

        // With no overlay showing, or no capture at all, the cover is drawn straight onto the
        // frame at full size.
        if (Covering && (!OverlayShowing || !captureGui))
        {
            cover.Draw(api.Render.FrameWidth, api.Render.FrameHeight);
            DrawCoverText(api.Render.FrameWidth, api.Render.FrameHeight);
        }

        // The cover comes down once nothing holds it.
        if (!Covering && !LoadingHeld && cover.Held)
        {
            cover.Release();
        }
    }

    private void DrawCoverText(int width, int height)
    {
        // Text is drawn only over a held cover, and the note only when there is text.
        if (CoverText == null || !cover.Held)
        {
            return;
        }
        // The text texture is rebuilt and logged only when the string changes, not every frame.
        if (coverText == null || coverTextMade != CoverText)
        {
            coverText?.Dispose();
            coverText = api.Gui.TextTexture.GenTextTexture(CoverText, CairoFont.WhiteSmallishText());
            // One line per step so the log shows how far the background work got before the hand-off.
            api.Logger.Notification(LogPrefix + "Loading cover: " + CoverText);
            coverTextMade = CoverText;
        }
        // With a height of 1,080, the text sits at 918 and is centred across the width; the note
        // sits directly below it.
        float y = height * 0.85f;
        api.Render.Render2DTexturePremultipliedAlpha(coverText.TextureId, (width - coverText.Width) / 2f, y, coverText.Width, coverText.Height);
        if (CoverNote == null)
        {
            return;
        }
        if (coverNote == null || coverNoteMade != CoverNote)
        {
            coverNote?.Dispose();
            coverNote = api.Gui.TextTexture.GenTextTexture(CoverNote, CairoFont.WhiteSmallishText());
            coverNoteMade = CoverNote;
        }
        api.Render.Render2DTexturePremultipliedAlpha(coverNote.TextureId, (width - coverNote.Width) / 2f, y + coverText.Height, coverNote.Width, coverNote.Height);
    }

    private unsafe void PollFences(nint live)
    {
        // Checks every fence with a zero timeout, so it never blocks. For example, if fence 0
        // (stamp 7) and fence 2 (stamp 8) have both signalled, both are deleted and image 2
        // becomes latest, leaving image 0 free.
        int newest = -1;
        for (int i = 0; i < ImageCount; i++)
        {
            if (fences[i] == 0)
            {
                continue;
            }
            WaitSyncStatus status = GL.ClientWaitSync(fences[i], ClientWaitSyncFlags.None, 0);
            if (status is WaitSyncStatus.AlreadySignaled or WaitSyncStatus.ConditionSatisfied)
            {
                GL.DeleteSync(fences[i]);
                fences[i] = 0;
                if (newest < 0 || fenceOrder[i] > fenceOrder[newest])
                {
                    newest = i;
                }
            }
        }
        // The core is told only when something finished, so latest never moves to an image still
        // being written.
        if (newest >= 0)
        {
            latest = newest;
            LiveNative.SetGuiImage(live, generation, latest);
        }
    }

    private bool Import(nint live, LiveNative.GuiTarget target)
    {
        // Clears the old objects first, which also resets latest and every fence.
        DeleteGlObjects();

        // The game state this has to leave behind.
        int prevTexture = GL.GetInteger(GetPName.TextureBinding2D);
        int prevFramebuffer = GL.GetInteger(GetPName.FramebufferBinding);
        int prevRenderbuffer = GL.GetInteger(GetPName.RenderbufferBinding);
        // Drains earlier errors, so the check at the end reflects only this import.
        while (GL.GetError() != ErrorCode.NoError) { }

        depthBuffer = GL.GenRenderbuffer();
        GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, depthBuffer);
        GL.RenderbufferStorage(RenderbufferTarget.Renderbuffer, RenderbufferStorage.Depth24Stencil8, target.Width, target.Height);

        // A 1x1 colour target that Capture falls back on when no shared image is free.
        scratch = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, scratch);
        GL.TexStorage2D(TextureTarget2d.Texture2D, 1, SizedInternalFormat.Rgba8, 1, 1);

        framebuffer = GL.GenFramebuffer();
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer);
        GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthStencilAttachment, RenderbufferTarget.Renderbuffer, depthBuffer);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, scratch, 0);
        bool complete = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer) == FramebufferErrorCode.FramebufferComplete;

        // Each image's memory object is marked dedicated before its memory is imported, then
        // attached in turn, and any incomplete framebuffer clears the complete flag.
        for (int i = 0; i < ImageCount; i++)
        {
            GL.Ext.CreateMemoryObjects(1, out memoryObjects[i]);
            int dedicated = 1;
            GL.Ext.MemoryObjectParameter(memoryObjects[i], MemoryObjectParameterName.DedicatedMemoryObjectExt, ref dedicated);
            SharedMemory.Import(memoryObjects[i], (long)target.MemorySize(i), target.MemoryHandle(i));

            textures[i] = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, textures[i]);
            GL.Ext.TexStorageMem2D(TextureTarget.Texture2D, 1, SizedInternalFormat.Rgba8, target.Width, target.Height, memoryObjects[i], 0);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, textures[i], 0);
            complete &= GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer) == FramebufferErrorCode.FramebufferComplete;
        }

        // The game's bindings are restored before the error check, so they come back on both
        // success and failure.
        GL.BindTexture(TextureTarget.Texture2D, prevTexture);
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, prevFramebuffer);
        GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, prevRenderbuffer);

        ErrorCode error = GL.GetError();
        // On failure the layer is given up for good: failed stays set and every object is deleted.
        if (error != ErrorCode.NoError || !complete)
        {
            failed = true;
            DeleteGlObjects();
            api.Logger.Warning(LogPrefix + "Importing the GUI layer into OpenGL failed (" + error + (complete ? "" : ", framebuffer incomplete") +
                "). The ray traced view steps aside while a dialog is open instead.");
            return false;
        }

        // The generation is taken only after success, and the core is told that no image is
        // written yet.
        generation = target.Generation;
        layerWidth = target.Width;
        layerHeight = target.Height;
        latest = -1;
        LiveNative.SetGuiImage(live, generation, -1);
        api.Logger.Notification(LogPrefix + "GUI layer " + target.Width + "x" + target.Height + " shared with the native core.");
        return true;
    }

    /// <summary>
    /// Each name is deleted only when nonzero and then zeroed, so a second call deletes nothing.
    /// </summary>
    private void DeleteGlObjects()
    {
        for (int i = 0; i < ImageCount; i++)
        {
            if (fences[i] != 0)
            {
                GL.DeleteSync(fences[i]);
                fences[i] = 0;
            }
            if (textures[i] != 0)
            {
                GL.DeleteTexture(textures[i]);
                textures[i] = 0;
            }
            if (memoryObjects[i] != 0)
            {
                GL.Ext.DeleteMemoryObject(memoryObjects[i]);
                memoryObjects[i] = 0;
            }
        }
        if (framebuffer != 0)
        {
            GL.DeleteFramebuffer(framebuffer);
            framebuffer = 0;
        }
        if (scratch != 0)
        {
            GL.DeleteTexture(scratch);
            scratch = 0;
        }
        if (depthBuffer != 0)
        {
            GL.DeleteRenderbuffer(depthBuffer);
            depthBuffer = 0;
        }
        latest = -1;
        writing = -1;
        layerWidth = layerHeight = 0;
    }

    private static bool HasExtension(string name)
    {
        // Walks the indexed extension list and needs an exact name match.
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

    public void Dispose()
    {
        api.Event.UnregisterRenderer(begin, EnumRenderStage.Ortho);
        api.Event.UnregisterRenderer(end, EnumRenderStage.Ortho);
        api.Event.UnregisterRenderer(watch, EnumRenderStage.Before);
        // Cleared only when RtxWorldDraws still holds this instance's delegate, so a newer owner's
        // hook is left in place.
        if (RtxWorldDraws.HoldGui == hold)
        {
            RtxWorldDraws.HoldGui = null;
        }
        RtxLoading.HandingOver -= OnHandingOver;
        RtxSeams.DefaultFramebuffer = 0;
        RtxSeams.GuiLayerBlend = false;
        vanillaMemory.Restore();
        coverText?.Dispose();
        coverText = null;
        coverNote?.Dispose();
        coverNote = null;
        vanillaDraws.Uninstall();
        // GL objects go before the rewrap, which the check below limits to when the last target
        // was this framebuffer.
        DeleteGlObjects();
        // Give the 2D context back a framebuffer that is not ours to delete.
        if (libGuiTarget > 0)
        {
            libGui?.Rewrap();
        }
        cover.Dispose();
    }

    /// <summary>
    /// Read once for the whole process; when set to "1", DecideHold never holds.
    /// </summary>
    private static readonly bool GuiEveryFrame = Environment.GetEnvironmentVariable("VS_RTX_GUI_EVERY_FRAME") == "1";

    private enum Role { Begin, End, Watch }

    /// <summary>
    /// Adapts one GuiCapture to the renderer interface: the render order places it within its
    /// stage, and the role chooses which method it calls.
    /// </summary>
    private sealed class Bracket(GuiCapture owner, double renderOrder, Role role) : IRenderer
    {
        public double RenderOrder => renderOrder;
        public int RenderRange => 0;

        /// <summary>
        /// Any role other than Begin or End runs Watch.
        /// </summary>
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            switch (role)
            {
                case Role.Begin: owner.Begin(); break;
                case Role.End: owner.End(); break;
                default: owner.Watch(); break;
            }
        }

        /// <summary>
        /// Empty because the owner's Dispose unregisters the brackets and frees everything they
        /// touch.
        /// </summary>
        public void Dispose() { }
    }
}
