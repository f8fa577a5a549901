/*
 * Reads the ten break-stage crack images from the game's assets, packs them into one square RGBA
 * page and hands that page to the native tracer through Follow, called once a frame with the
 * tracer handle. Build runs at most once per instance, on the first Follow with a live tracer. If
 * any image is missing, unreadable, differently sized or not square, Width stays zero, Usable
 * stays false and nothing is sent. After SetAtlas succeeds, the page index is asked for every
 * frame. Stop and a zero handle both clear the sent flag, so a remade tracer receives the page
 * again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Vintagestory.API.Client;
using VsRtx.Capture;

namespace VsRtx.Scene;

/// <summary>
///     The cracks the game puts on a block being broken, collected into one texture.
///     <para>
///         The game keeps ten of them, <c>textures/decal/destroy_stage_0.png</c> through
///         <c>destroy_stage_9.png</c>. They are laid out in a square grid of equal cells.
///     </para>
///     <para>
///         Read through <c>IAssetManager</c>. If one is missing or unreadable the cracks are not
///         drawn and a warning is logged.
///     </para>
/// </summary>
internal sealed class DecalAtlas
{
    /// <summary>
    ///     The game has this many.
    /// </summary>
    public const int Stages = 10;

    private const string LogPrefix = "[vspt] ";

    private readonly ICoreClientAPI api;

    /// <summary>
    /// Set before building starts, so a failed build is not retried on later frames.
    /// </summary>
    private bool built;
    private bool landedLogged;
    /// <summary>
    /// RGBA bytes of the packed page, four per pixel, filled by Build.
    /// </summary>
    private byte[] page = [];
    private bool sent;

    /// <summary>
    ///     The page the native core reports for the texture. -1 while there is none.
    /// </summary>
    public int Page { get; private set; } = -1;

    public DecalAtlas(ICoreClientAPI api)
    {
        this.api = api;
    }

    public int Width { get; private set; }
    public int Height { get; private set; }

    public int Columns { get; private set; }

    /// <summary>
    ///     Built, and built with a texture to hand over.
    /// </summary>
    public bool Usable => this.built && this.Width > 0;

    /// <summary>
    ///     Every frame: hands the texture over once, then keeps the page it got.
    /// </summary>
    /// <param name="live">The tracer.</param>
    /// <returns>Whether the page is there.</returns>
    public unsafe bool Follow(nint live)
    {
        // No tracer: forget the page and the hand-over, so the next live tracer is given the page
        // anew.
        if (live == 0)
        {
            this.Page = -1;
            this.sent = false;
            return false;
        }

        if (!this.built)
        {
            this.Build();
        }

        if (!this.Usable)
        {
            return false;
        }

        if (!this.sent)
        {
            // The page is pinned only inside the fixed block, so SetAtlas must be called there. It
            // gets the address of a single page pointer together with the count 1, and a result of
            // 1 counts as accepted.
            byte* pixels;
            fixed (byte* bytes = this.page)
            {
                pixels = bytes;
                this.sent = DecalNative.SetAtlas(live, this.Width, this.Height, 1, &pixels) == 1;
            }

            // A refused hand-over leaves sent false, so the next frame tries again.
            if (!this.sent)
            {
                return false;
            }

            this.api.Logger.Notification(string.Create(
                CultureInfo.InvariantCulture,
                $"{LogPrefix}Decal atlas handed to the native core: {this.Width}x{this.Height}, " +
                $"{Stages} break stages."));
        }

        int page;
        // GetAtlasPage writes the page through the pointer and returns 1 when it has one.
        this.Page = DecalNative.GetAtlasPage(live, &page) == 1 ? page : -1;

        // Logged only the first time a page is reported, even across Stop and a remade tracer.
        if (this.Page >= 0 && !this.landedLogged)
        {
            this.landedLogged = true;
            this.api.Logger.Notification(string.Create(
                CultureInfo.InvariantCulture,
                $"{LogPrefix}Decal atlas held by the tracer, as a texture of its own."));
        }

        // -1 while the core does not have it to hand. Next frame tries again.
        return this.Page >= 0;
    }

    /// <summary>
    ///     Called whenever the tracer is dropped and may be made again: it hands its textures
    ///     over again when it comes back.
    /// </summary>
    public void Stop()
    {
        this.sent = false;
        this.Page = -1;
    }

    private void Build()
    {
        this.built = true;

        List<RgbaImage> stages = [];
        for (int stage = 0; stage < Stages; stage++)
        {
            RgbaImage? image = this.TryRead($"textures/decal/destroy_stage_{stage.ToString(CultureInfo.InvariantCulture)}.png");
            if (image is null)
            {
                this.api.Logger.Warning(string.Create(
                    CultureInfo.InvariantCulture,
                    $"{LogPrefix}The game has no decal texture for break stage {stage}, so the cracks are not ray traced."));
                return;
            }

            // Every stage is compared with stage 0, so one odd size stops the whole build.
            if (stages.Count > 0 && (image.Width != stages[0].Width || image.Height != stages[0].Height))
            {
                this.api.Logger.Warning(
                    $"{LogPrefix}The decal textures are not all the same size, so the cracks are not ray traced.");
                return;
            }

            stages.Add(image);
        }

        int size = stages[0].Width;
        if (size <= 0 || stages[0].Height != size)
        {
            this.api.Logger.Warning(
                $"{LogPrefix}The decal textures are not square, so the cracks are not ray traced.");
            return;
        }

        // For ten stages this is ceil(sqrt(10)) = 4 columns. With 32-pixel images the page is 128
        // by 128 and holds 65,536 bytes. The six unused cells of the 4 by 4 grid stay all zero.
        this.Columns = (int)Math.Ceiling(Math.Sqrt(stages.Count));
        this.Width = this.Height = this.Columns * size;
        this.page = new byte[(long)this.Width * this.Height * 4];

        for (int index = 0; index < stages.Count; index++)
        {
            // Cells fill left to right, then down. Stage 5 sits at column 1, row 1, so x0 = y0 =
            // 32 with 32-pixel images.
            int x0 = (index % this.Columns) * size;
            int y0 = (index / this.Columns) * size;
            RgbaImage image = stages[index];

            // Rows are copied bottom row first, flipping each image vertically into its cell.
            for (int row = 0; row < size; row++)
            {
                // Row 0 of the cell takes the image's last row, and row size-1 takes its first.
                int source = (size - 1 - row) * size * 4;
                int destination = ((y0 + row) * this.Width + x0) * 4;
                Array.Copy(image.Pixels, source, this.page, destination, size * 4);
            }
        }
    }

    private RgbaImage? TryRead(string path)
    {
        try
        {
            // A missing asset gives null data and so null, which Build reports as a missing stage.
            byte[]? data = this.api.Assets.TryGet(new Vintagestory.API.Common.AssetLocation("game", path), true)?.Data;
            if (data is null)
            {
                return null;
            }

            using MemoryStream stream = new(data);
            return PngReader.Read(stream);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or NotSupportedException)
        {
            this.api.Logger.Warning($"{LogPrefix}Could not read {path}: {error.Message}");
            return null;
        }
    }
}
