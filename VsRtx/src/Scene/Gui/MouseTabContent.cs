/*
 * Adds a raw mouse input label, switch and hover tooltip below the rows a host panel has already
 * placed, then keeps that switch and the conflicting mouse controls in step with the settings.
 * AddRows must run before the host composes and Composed after it. Both store the composer so
 * OnSwitch can re-grey controls when the player toggles. A toggle hands a copy of the current
 * settings, with only RawMouseInput changed, to the apply callback.
 */
using System;
using VsRtx.Settings;
using Vintagestory.API.Client;

namespace VsRtx.Scene.Gui;

/// <summary>The settings UI's Mouse tab content.</summary>
internal sealed class MouseTabContent
{
    private readonly Func<RtxSettings> settings;
    private readonly Action<RtxSettings> apply;
    private readonly bool noMouseSmoothing;
    private GuiComposer? composer;
    private const string SwitchKey = "vsptRawMouseInputSwitch";
    /// <summary>
    /// Read once per process; on any other system the switch is shown off and cannot be changed.
    /// </summary>
    private static readonly bool Available = OperatingSystem.IsWindows();

    public MouseTabContent(Func<RtxSettings> settings, Action<RtxSettings> apply, bool noMouseSmoothing)
    {
        this.settings = settings;
        this.apply = apply;
        this.noMouseSmoothing = noMouseSmoothing;
    }

    /// <summary>
    /// Stacked below the given text and control bounds in the host panel.
    /// </summary>
    public GuiComposer AddRows(GuiComposer composer, ref ElementBounds text, ref ElementBounds control)
    {
        ArgumentNullException.ThrowIfNull(composer);
        this.composer = composer;
        // Text and control bounds move down by different amounts from their previous rows, and the
        // ref parameters return the new positions so the host can stack later rows below.
        text = text.BelowCopy(fixedDeltaY: 3);
        control = control.BelowCopy(fixedDeltaY: 21);
        return composer
            .AddStaticText(Tr.Get(SettingsText.RawMouseInput.Name), CairoFont.WhiteSmallishText(), text)
            .AddSwitch(OnSwitch, control, SwitchKey)
            .AddHoverText(
                Tr.Get(SettingsText.RawMouseInput.Tooltip), CairoFont.WhiteSmallText(), 250,
                text.FlatCopy().WithFixedHeight(25));
    }

    /// <summary>At Compose time. The switch is disabled where raw input is not available.</summary>
    public void Composed(GuiComposer composer)
    {
        ArgumentNullException.ThrowIfNull(composer);
        this.composer = composer;
        // A saved true still shows as off when raw input is unavailable.
        var on = Available && settings().RawMouseInput;
        var rawSwitch = composer.GetSwitch(SwitchKey);
        if (rawSwitch != null)
        {
            rawSwitch.SetValue(on);
            rawSwitch.Enabled = Available;
        }
        Grey(composer, on);
    }

    private void OnSwitch(bool on)
    {
        apply(settings() with { RawMouseInput = on });
        if (composer != null) Grey(composer, on);
    }

    private void Grey(GuiComposer composer, bool rawMouseInput)
    {
        var mode = composer.GetSwitch("directMouseModeSwitch");
        // Direct mouse mode can only be changed while raw input is off.
        if (mode != null) mode.Enabled = !rawMouseInput;
        // Once noMouseSmoothing is set, the smoothing slider is disabled whatever the switch says,
        // and nothing here enables it again.
        if (noMouseSmoothing)
        {
            var smoothing = composer.GetSlider("mouseSmoothingSlider");
            if (smoothing != null) smoothing.Enabled = false;
        }
    }
}
