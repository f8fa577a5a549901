/*
 * Draws a dialog background as one rounded-rectangle path, filled with the game's strong dialog
 * colour at the chosen opacity and then outlined opaquely along that same path.
 */
using Cairo;
using Vintagestory.API.Client;

namespace VsRtx.Scene.Gui;

/// <summary>
/// Filled rounded-rect dialog background whose fill alpha is a configurable opacity.
/// Uses the static <c>GuiElement.RoundRectangle</c>.
/// </summary>
/// <remarks>
/// <para>
/// The fill colour is <see cref="GuiStyle.DialogStrongBgColor"/> with its alpha replaced
/// by the given opacity; the outline is drawn fully opaque.
/// </para>
/// </remarks>
internal sealed class SeeThroughBackground : GuiElement {
    /// <summary>
    /// Used as the Cairo alpha of the fill, so 0 leaves the fill invisible and 1 makes it opaque.
    /// </summary>
    private readonly double opacity;

    public SeeThroughBackground(ICoreClientAPI capi, ElementBounds bounds, double opacity) : base(capi, bounds) {
        this.opacity = opacity;
    }

    public override void ComposeElements(Context ctx, ImageSurface surface) {
        // Refreshes the world bounds before the draw coordinates below are read.
        Bounds.CalcWorldBounds();
        RoundRectangle(
            ctx,
            Bounds.bgDrawX,
            Bounds.bgDrawY,
            Bounds.OuterWidth,
            Bounds.OuterHeight - 1,
            GuiStyle.DialogBGRadius);

        var bg = GuiStyle.DialogStrongBgColor;
        ctx.SetSourceRGBA(bg[0], bg[1], bg[2], opacity);
        // Keeps the path after filling so the following Stroke outlines the same shape.
        ctx.FillPreserve();

        ctx.SetSourceRGBA(45d / 255, 35d / 255, 33d / 255, 1);
        // Scales the line width with the GUI scale.
        ctx.LineWidth = scaled(2.0);
        ctx.Stroke();
    }
}
