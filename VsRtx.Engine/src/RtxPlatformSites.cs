/*
 * Client render-loop hooks that read RtxWorldDraws flags and RtxRecorder's sink. RunRenderer
 * filters each renderer per stage, and EntityLive, FlushInsteadOfSwap and RunGuiStage change
 * entity, swap and GUI handling while the skip holds; the rest forward draw and profiling events.
 * RtxWorldDraws.Silent is set around each renderer call and always reset afterward. heldGuiSeconds
 * carries GUI time from frames where the stage is held to the next frame that runs it.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;
using OpenTK.Graphics.OpenGL;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;

namespace VsRtx.Engine;

/// <summary>
/// The client-side sites reached once the draw-skip has been confirmed: every
/// one of them tests it first and does nothing else until it holds, which is
/// where a running game spends its frames, so each addition costs one flag
/// read per renderer frame and nothing more.
/// </summary>
internal static class RtxPlatformSites
{
    /// <summary>
    /// Seconds of GUI stage held back; always zero right after the stage runs.
    /// </summary>
    static float heldGuiSeconds;

    /// <summary>
    /// The call the renderers' own stage loop walks. While the draw-skip holds,
    /// the mode delegate decides for the world stages whether a renderer runs,
    /// runs silently or is skipped.
    /// </summary>
    internal static void RunRenderer(RenderHandler handler, float dt, EnumRenderStage stage, bool profile)
    {
        // Outside the listed stages, or with no mode delegate, every renderer runs.
        var mode = RtxRendererMode.Run;
        if (RtxWorldDraws.Skip)
        {
            // The GUI stage is only offered while measuring without GL.
            if (stage is EnumRenderStage.Opaque
                or EnumRenderStage.OIT or EnumRenderStage.AfterOIT
                or EnumRenderStage.AfterPostProcessing
                or EnumRenderStage.AfterFinalComposition
                || (stage == EnumRenderStage.Ortho && RtxWorldDraws.MeasureWithoutGl))
            {
                if (RtxWorldDraws.RendererMode is { } renderers)
                    mode = renderers(handler.Renderer, handler.ProfilingName, stage);
            }
        }
        // A skipped renderer gets no profiler mark either.
        if (mode == RtxRendererMode.Skip) return;
        RtxWorldDraws.Silent = mode == RtxRendererMode.Silent;
        if (RtxWorldDraws.Silent && RtxRecorder.Sink is not null)
        {
            RtxRecorder.Sink.Renderer(handler.Renderer, handler.ProfilingName, stage);
        }
        // The finally clears Silent even if the renderer throws, so one failure cannot silence the
        // renderers after it.
        try { handler.Renderer.OnRenderFrame(dt, stage); }
        finally { RtxWorldDraws.Silent = false; }
        if (profile && ScreenManager.FrameProfiler.Enabled) ScreenManager.FrameProfiler.Mark(handler.ProfilingName);
    }

    /// <summary>
    /// Whether an entity counts as live while the draw-skip holds: in the
    /// player's dimension and within the entity radius of the player.
    /// </summary>
    internal static bool EntityLive(Entity entity, Vintagestory.API.MathTools.Vec3d plrPos, int plrDim)
    {
        // Comparing squared distances avoids a square root: an EntityRadius of 10 admits entities
        // whose squared distance is below 100.
        return RtxWorldDraws.Skip && entity.Pos.Dimension == plrDim
            && plrPos.SquareDistanceTo(entity.Pos.X, entity.Pos.Y, entity.Pos.Z)
                < RtxWorldDraws.EntityRadius * RtxWorldDraws.EntityRadius;
    }

    /// <summary>
    /// The buffer swap seam: while the draw-skip holds and the window is
    /// covered or GL is not measured, a flush stands in for the swap.
    /// </summary>
    /// <returns>Whether the Flush stood in.</returns>
    internal static bool FlushInsteadOfSwap()
    {
        if (RtxWorldDraws.Skip && (RtxWorldDraws.CoveredWindow || RtxWorldDraws.MeasureWithoutGl))
        {
            // Returning true tells the caller that the flush took the place of the swap.
            GL.Flush();
            return true;
        }
        return false;
    }

    /// <summary>
    /// The held GUI stage, bounded: it is held at most 0.1 seconds, and the
    /// held time is added to the delta of the stage that runs next.
    /// </summary>
    internal static void RunGuiStage(Vintagestory.Client.NoObf.ClientMain game, float dt)
    {
        // The test comes before the add, so at dt 0.016 the stage is held 7 times, reaching 0.112,
        // and the eighth call runs it with 0.128 seconds; a null HoldGui never holds.
        if (RtxWorldDraws.Skip && heldGuiSeconds < 0.1f
            && (RtxWorldDraws.HoldGui?.Invoke() ?? false))
        {
            heldGuiSeconds += dt;
            return;
        }
        float seconds = dt + heldGuiSeconds;
        heldGuiSeconds = 0;
        game.TriggerRenderStage(EnumRenderStage.Ortho, seconds);
    }

    /// <summary>
    /// Reports the finished frame's profile and tells the pacer the frame is
    /// done.
    /// </summary>
    internal static void FrameEnded()
    {
        RtxProfile.Profiled?.Invoke(ScreenManager.FrameProfiler.PrevRootEntry, true);
        RtxPacing.FrameDone?.Invoke();
    }

    /// <summary>
    /// Runs once the window's events have been polled.
    /// </summary>
    internal static void OnEventsPolled(FrameEventArgs args)
    {
        RtxProfile.EventsPolled?.Invoke();
    }

    /// <summary>
    /// The renderer's one draw call, carrying the element's own numbers.
    /// </summary>
    internal static void RecordDraw(MeshRef? mesh, int instances, int[]? starts, int[]? sizes, int groups)
    {
        RtxRecorder.Sink?.Draw(mesh, instances, starts, sizes, groups);
    }

    /// <summary>
    /// The renderer's only line width call, made once per line pass.
    /// </summary>
    internal static void RecordLineWidth(float width)
    {
        RtxRecorder.Sink?.LineWidth(width);
    }

    /// <summary>
    /// A frame buffer the replay never samples is created at 16x16 while small
    /// frame buffers are asked for.
    /// </summary>
    internal static void ShrinkFrameBuffers(ref int width, ref int height)
    {
        // Zero or negative sizes are left alone, while shadow maps below are shrunk whatever their
        // size.
        if (RtxWorldDraws.SmallFrameBuffers && width > 0 && height > 0) (width, height) = (16, 16);
    }

    internal static void ShrinkShadowMaps(ref int width, ref int height)
    {
        if (RtxWorldDraws.SmallFrameBuffers) (width, height) = (16, 16);
    }

    /// <summary>
    /// The canvases' GUI layer blend function, with separate alpha factors so
    /// the window's own destination alpha survives the blends that would
    /// otherwise carry it away.
    /// </summary>
    internal static void GuiLayerBlendFunc()
    {
        if (RtxSeams.GuiLayerBlend)
        {
            // Color blends as usual, but alpha uses One for the source: source alpha 0.5 over
            // destination alpha 1 keeps 1, where SrcAlpha would give 0.25 + 0.5 = 0.75.
            GL.BlendFuncSeparate(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha,
                BlendingFactorSrc.One, BlendingFactorDest.OneMinusSrcAlpha);
        }
    }
}
