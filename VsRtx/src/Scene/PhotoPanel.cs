/*
 * Builds the photo mode side panel and keeps it in step with the owner's PhotoSettings. Its
 * sliders and switches write straight into those settings as they move. Compose runs on every
 * open: it lays rows out top to bottom with a running y, queues each slider's tooltip, attaches
 * the tooltips once the composer exists, and ends with Refresh. Refresh works the other way,
 * copying the current settings back into the controls. Several settings are stored in other units
 * than their sliders use, so each has a conversion for writing and a matching one in Refresh for
 * reading.
 */
using System;
using System.Globalization;
using VsRtx.Settings;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace VsRtx.Scene;

/// <summary>
/// The photo mode panel: sliders and switches for the camera, the time of day and the
/// render, with buttons to take the photo and to leave. The panel releases the pointer
/// while it is open.
/// </summary>
internal sealed class PhotoPanel(Vintagestory.API.Client.ICoreClientAPI capi, PhotoMode owner) : GuiDialog(capi)
{
    private const double LabelWidth = 150;
    private const double ControlWidth = 220;
    private const double RowHeight = 38;

    public override string ToggleKeyCombinationCode => null;
    public override bool PrefersUngrabbedMouse => true;

    public override void OnGuiOpened() => Compose();
    /// <summary>
    /// Any close of the panel, the title bar's close button included, is passed on to the owner.
    /// </summary>
    public override void OnGuiClosed() => owner.OnPanelClosed();

    /// <summary>
    /// Converts each setting to its slider's integer scale: exposure in thirds of a stop (1.4 stops
    /// becomes 4), the hour in quarter hours (13.5 becomes 54), settle frames in units of 30 with
    /// integer division (45 becomes 1), and focus through FocusStep. It returns early until Compose
    /// has set SingleComposer, so it can be called while the panel is shut.
    /// </summary>
    public void Refresh()
    {
        if (SingleComposer == null) return;
        PhotoSettings settings = owner.Settings;
        SingleComposer.GetSlider("fov").SetValues(settings.FieldOfView, 20, 150, 1);
        SingleComposer.GetSlider("aperture").SetValues(settings.ApertureCm, 0, 50, 1);
        SingleComposer.GetSlider("focus").SetValues(FocusStep(settings.FocusDistance), 0, FocusSteps, 1);
        SingleComposer.GetSlider("exposure").SetValues((int)float.Round(settings.ExposureStops * 3f), -15, 15, 1);
        SingleComposer.GetSwitch("worldtime").SetValue(settings.WorldTime);
        SingleComposer.GetSlider("hour").SetValues((int)float.Round(settings.HourOfDay * 4f), 0, 96, 1);
        SingleComposer.GetSwitch("hideplayer").SetValue(settings.HidePlayer);
        SingleComposer.GetSlider("paths").SetValues(settings.PathsPerPixel, 1, 16, 1);
        SingleComposer.GetSlider("settle").SetValues(settings.SettleFrames / 30, 1, 10, 1);
        SingleComposer.GetSwitch("compare").SetValue(settings.Compare);
        SingleComposer.GetDynamicText("status").SetNewText(owner.LastStatus);
    }

    // The tooltip of each slider, attached once the composer is built.
    private readonly System.Collections.Generic.List<(string key, System.Func<int, string> tip)> tooltips = [];

    /// <summary>
    /// The whole composer is rebuilt on every open, and tooltips is cleared first so that it holds
    /// only this build's sliders.
    /// </summary>
    private void Compose()
    {
        PhotoSettings settings = owner.Settings;
        ElementBounds dialog = ElementStdBounds.AutosizedMainDialog
            .WithAlignment(EnumDialogArea.RightMiddle)
            .WithFixedAlignmentOffset(-GuiStyle.DialogToScreenPadding, 0);
        ElementBounds bounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
        bounds.BothSizing = ElementSizing.FitToChildren;
        tooltips.Clear();

        GuiComposer composer = capi.Gui.CreateCompo("vsrtx-photo", dialog)
            .AddShadedDialogBG(bounds).AddDialogTitleBar(Tr.Get("Photo mode"), () => TryClose())
            .BeginChildElements(bounds);

        double y = 35;
        Slider(composer, Tr.Get("Field of view"), "fov", value => settings.FieldOfView = value, v => v.ToString(CultureInfo.InvariantCulture) + "°", ref y);
        Slider(composer, Tr.Get("Aperture"), "aperture", value => settings.ApertureCm = value,
            v => v == 0 ? Tr.Get("pinhole: everything sharp") : Tr.Format("{0} cm across", v), ref y);
        // The focus slider moves in logarithmic steps, so FocusOf turns step 24 into 0.5 × 2³ = 4
        // blocks.
        Slider(composer, Tr.Get("Focus"), "focus", value => settings.FocusDistance = FocusOf(value),
            v => Tr.Format("{0:0.0} blocks", FocusOf(v)), ref y);
        // The -15..15 range set in Refresh covers ±5 stops, and slider value 4 shows as +1.3
        // stops.
        Slider(composer, Tr.Get("Exposure"), "exposure", value => settings.ExposureStops = value / 3f,
            v => Tr.Format("{0:+0.0;-0.0;0} stops", v / 3f), ref y);
        Switch(composer, Tr.Get("World's own time"), "worldtime", on => settings.WorldTime = on, ref y);
        // The hour slider uses quarter-hour steps: value 54 is 13.5 hours and shows as 13:30.
        Slider(composer, Tr.Get("Time of day"), "hour", value => { settings.HourOfDay = value / 4f;
            // Choosing a time and still following the world's is a contradiction with one winner.
            if (settings.WorldTime) { settings.WorldTime = false; SingleComposer?.GetSwitch("worldtime").SetValue(false); }
        }, v => TimeSpan.FromHours(v / 4.0).ToString(@"hh\:mm", CultureInfo.InvariantCulture), ref y);
        Switch(composer, Tr.Get("Hide the player"), "hideplayer", owner.SetHidePlayer, ref y);
        Slider(composer, Tr.Get("Paths per pixel"), "paths", value => settings.PathsPerPixel = value, v => v.ToString(CultureInfo.InvariantCulture), ref y);
        // The 1..10 range stands for 30 to 300 settle frames.
        Slider(composer, Tr.Get("Settle"), "settle", value => settings.SettleFrames = value * 30, v => Tr.Format("{0:0} frames", v * 30), ref y);
        Switch(composer, Tr.Get("Vanilla comparison"), "compare", on => settings.Compare = on, ref y);

        // The buttons share one line under the last row, and Leave ends at 370, inside the 380
        // that a row's label, gap and control add up to (150 + 10 + 220).
        composer.AddSmallButton(Tr.Get("Take photo"), () => { owner.TakePhoto(); return true; },
            ElementBounds.Fixed(0, y + 6, 140, 30), EnumButtonStyle.Normal);
        composer.AddSmallButton(Tr.Get("Leave"), () => { owner.Toggle(); return true; },
            ElementBounds.Fixed(290, y + 6, 80, 30), EnumButtonStyle.Normal);
        y += 48;

        // The status line, filled in from the photo mode's last status.
        composer.AddDynamicText("", CairoFont.WhiteDetailText(), ElementBounds.Fixed(0, y, 380, 36), "status");
        y += 40;
        const string instructions = "The view is the one you had when photo mode opened: frame it with the game's own movement first. Click the picture to focus there: left click on the first thing, water and glass included, right click through them. With this panel hidden, a click focuses the middle. Tab hides this panel and the HUD. Enter or F12 takes the photo, Esc leaves. The vanilla comparison needs the world's own time.";
        // The text is measured at the scaled width, divided back by the GUI scale, rounded up with
        // 4 of slack and kept at least 96 high, so the box grows with longer translated text.
        double textHeight = Math.Max(96, Math.Ceiling(new TextDrawUtil().GetMultilineTextHeight(CairoFont.WhiteDetailText(), Tr.Get(instructions), GuiElement.scaled(380), EnumLinebreakBehavior.Default)
            / RuntimeEnv.GUIScale) + 4);
        composer.AddStaticText(Tr.Get(instructions), CairoFont.WhiteDetailText(), ElementBounds.Fixed(0, y, 380, textHeight));

        // SingleComposer is set only here, so the queued tooltips can only be attached and Refresh
        // run after this line.
        SingleComposer = composer.EndChildElements().Compose();
        foreach ((string key, System.Func<int, string> tip) in tooltips)
            SingleComposer.GetSlider(key).OnSliderTooltip = value => tip(value);
        Refresh();
    }

    // Focus distance on a logarithmic scale: eight steps per doubling from half a block,
    // 64 steps in all.
    private const int FocusStepsPerDoubling = 8;
    private const int FocusSteps = 64;
    private const float NearestFocus = 0.5f;

    /// <summary>
    /// Step 0 is 0.5 blocks, step 8 is 1 block and step 64 is 0.5 × 2⁸ = 128 blocks.
    /// </summary>
    private static float FocusOf(int step) => NearestFocus * float.Exp2(step / (float)FocusStepsPerDoubling);
    /// <summary>
    /// This inverts FocusOf to the nearest step: 10 blocks gives log2(20) × 8 ≈ 34.6, so step 35.
    /// Distances under half a block give step 0, and anything beyond 128 blocks is clamped to 64.
    /// </summary>
    private static int FocusStep(float distance) => int.Clamp((int)float.Round(float.Log2(Math.Max(distance, NearestFocus) / NearestFocus) * FocusStepsPerDoubling), 0, FocusSteps);

    /// <summary>
    /// The tooltip is queued rather than set here because the slider cannot be fetched until the
    /// composer is composed.
    /// </summary>
    private void Slider(GuiComposer composer, string label, string key, System.Action<int> changed, System.Func<int, string> tooltip, ref double y)
    {
        composer.AddStaticText(label, CairoFont.WhiteSmallishText(), ElementBounds.Fixed(0, y + 3, LabelWidth, 25));
        composer.AddSlider(value => { changed(value); return true; },
            ElementBounds.Fixed(LabelWidth + 10, y + 4, ControlWidth, 20), key);
        tooltips.Add((key, tooltip));
        y += RowHeight;
    }

    /// <summary>
    /// It uses the same row layout as Slider, but hands the handler to the switch directly and
    /// queues no tooltip.
    /// </summary>
    private static void Switch(GuiComposer composer, string label, string key, System.Action<bool> changed, ref double y)
    {
        composer.AddStaticText(label, CairoFont.WhiteSmallishText(), ElementBounds.Fixed(0, y + 3, LabelWidth, 25));
        composer.AddSwitch(changed, ElementBounds.Fixed(LabelWidth + 10, y, 30, 30), key);
        y += RowHeight;
    }
}
