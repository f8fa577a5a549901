/*
 * Keeps an hour of the day that other code sets while the escape menu is open and reads back as a
 * total day count or a sunlight colour. Every frame it looks for the escape menu dialog once and
 * caches it. It clears the hour whenever that menu is not open, so the preview cannot outlive the
 * menu.
 */
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Common;

namespace VsRtx.Scene;

/// <summary>
/// Holds a previewed time of day while the escape menu is open, and drops it once the menu closes.
/// </summary>
public sealed class TimePreview : IRenderer, IDisposable
{
    private readonly ICoreClientAPI api;
    private GuiDialog? escapeMenu;

    public TimePreview(ICoreClientAPI api) => this.api = api ?? throw new ArgumentNullException(nameof(api));

    /// <summary>
    /// The previewed hour of the day while a preview is on; <c>null</c> when there is none.
    /// </summary>
    public float? Hour { get; set; }

    public double RenderOrder => 1.0;

    public int RenderRange => 0;

    /// <summary>
    /// The calendar's whole days plus the previewed hour, or <c>null</c> when there is no preview.
    /// </summary>
    public double? TotalDays(IGameCalendar calendar)
    {
        if (this.Hour is not { } hour)
        {
            return null;
        }

        // Keeps the calendar's current day and replaces its time of day. For example, TotalDays
        // 12.7, HoursPerDay 24 and hour 6 give 12 + 0.25 = 12.25.
        return Math.Floor(calendar.TotalDays) + (hour / calendar.HoursPerDay);
    }

    /// <summary>
    /// The game's sunlight colour for the given sun direction, read from its time-of-day gradient.
    /// </summary>
    public static Vec3f SunColour(GameCalendar calendar, Vec3f sun)
    {
        // The sun height is mapped onto the gradient. For example, sun.Y 0.5 gives dotY 0.9 and x
        // = 0.95 + SunsetMod, which is then clamped to 0..1.
        float dotY = Math.Clamp((sun.Y * 1.4f) + 0.2f, -1f, 1f);
        float x = ((dotY + 1f) / 2f) + calendar.SunsetMod;
        var pixel = calendar.getSunlightPixelRel(Math.Clamp(x, 0f, 1f), 0.01f);

        return new Vec3f(pixel.R / 255f, pixel.G / 255f, pixel.B / 255f);
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (this.Hour is null)
        {
            return;
        }

        // The dialog is found once by its toggle code. If it is never found, the check below fails
        // every frame and the hour is cleared right away.
        this.escapeMenu ??= this.api.Gui.LoadedGuis.FirstOrDefault(dialog => dialog.ToggleKeyCombinationCode == "escapemenudialog");
        if (this.escapeMenu?.IsOpened() != true)
        {
            this.Hour = null;
        }
    }

    public void Dispose()
    {
    }
}
