/*
 * Keeps one texture showing a line of text up to date while requests arrive faster than it can be
 * drawn. Set starts a draw through Start when none is in flight; otherwise it keeps only the
 * newest text in waiting. Start measures the text on the calling thread and queues the drawing.
 * Finish uploads the result on the main thread and then passes any waiting text back to Set.
 */
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VsRtx.Scene;

/// <summary>
/// Text drawn with Cairo into a texture, for a screen that changes faster than
/// it needs to, without the screen standing still to wait for it.
///
/// The text is measured on the calling thread, drawn into an image surface on
/// the game's thread pool with a font instance of its own, and uploaded on the
/// main thread.
///
/// The last text is kept apart from the one being drawn: while one is being
/// drawn a new request is remembered, and drawn after it rather than beside it.
/// </summary>
internal sealed class AsyncTextTexture : IDisposable
{
    private readonly ICoreClientAPI api;
    private readonly CairoFont font;
    /// <summary>
    /// A second instance used on the pool thread, so measuring the next request with font never
    /// shares an instance with a draw in progress.
    /// </summary>
    private readonly CairoFont drawFont;
    private LoadedTexture? texture;
    private string? drawn;
    private string? drawing;
    private string? waiting;
    private bool disposed;

    public AsyncTextTexture(ICoreClientAPI api, Func<CairoFont> makeFont)
    {
        this.api = api;
        font = makeFont();
        drawFont = makeFont();
        texture = new LoadedTexture(api);
    }

    public int Height => texture?.Height ?? 0;
    public int Width => texture?.Width ?? 0;

    public void Set(string text)
    {
        // Text equal to what is in flight, or to what is shown when nothing is in flight, needs no
        // draw. Any older waiting text is dropped so it cannot replace it afterwards: with "A"
        // drawing and "B" waiting, Set("A") leaves only "A".
        if (disposed || text == (drawing ?? drawn))
        {
            waiting = null;
            return;
        }
        // Only the newest text waits; anything that was waiting before is overwritten.
        if (drawing != null) { waiting = text; return; }
        Start(text);
    }

    public void Render(float x, float y)
    {
        // Nothing is drawn until a first upload has succeeded, or while the shown text is blank.
        if (texture is null || texture.TextureId == 0 || string.IsNullOrWhiteSpace(drawn)) return;
        api.Render.Render2DTexturePremultipliedAlpha(texture.TextureId, x, y, texture.Width, texture.Height, 50);
    }

    public void Dispose()
    {
        disposed = true;
        texture?.Dispose();
        texture = null;
    }

    private void Start(string text)
    {
        drawing = text;
        // The stroke widens the text on every side, so its width is rounded up to give the
        // padding: a stroke of 1.5 gives pad 2.
        int pad = font.StrokeWidth > 0 ? (int)Math.Ceiling(font.StrokeWidth) : 0;
        var textExtents = font.GetTextExtents(text.Length == 0 ? " " : text);
        var fontExtents = font.GetFontExtents();
        // Text 100.3 wide with pad 2 gives 101 + 4 + 2 = 107 pixels; a font 17.2 high gives 18 + 4
        // + 1 = 23. Neither size falls below 1.
        int width = Math.Max(1, (int)Math.Ceiling(textExtents.Width) + 2 * pad + 2);
        int height = Math.Max(1, (int)Math.Ceiling(fontExtents.Height) + 2 * pad + 1);
        TyronThreadPool.QueueTask(() =>
        {
            ImageSurface? surface = null;
            try
            {
                surface = new ImageSurface(Format.Argb32, width, height);
                using (var context = new Context(surface))
                {
                    drawFont.SetupContext(context);
                    new TextDrawUtil().DrawTextLine(context, drawFont, text, pad, pad, false);
                }
            }
            catch (Exception exception)
            {
                // A failed draw passes a null surface on, so Finish still clears drawing and the
                // next request can start.
                surface?.Dispose();
                surface = null;
                api.Logger.Warning("[vspt] Debug screen text not drawn: " + exception.Message);
            }
            var done = surface;
            api.Event.EnqueueMainThreadTask(() => Finish(text, done), "vsrtx-debug-text");
        }, "vsrtx-debug-text");
    }

    private void Finish(string text, ImageSurface? surface)
    {
        if (surface is not null)
        {
            // LoadOrUpdateCairoTexture reuses and updates the texture when it
            // already has one of that size, rather than disposing and remaking
            // it every time.
            if (!disposed)
            {
                api.Gui.LoadOrUpdateCairoTexture(surface, false, ref texture!);
                drawn = text;
            }
            // The surface is disposed either way; after Dispose, nothing is uploaded or recorded.
            surface.Dispose();
        }
        drawing = null;
        // The waiting text goes back through Set, so it is skipped if it matches what was just
        // drawn.
        if (!disposed && waiting is not null) { var next = waiting; waiting = null; Set(next); }
    }
}
