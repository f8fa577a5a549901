/*
 * Places labelled controls in a settings composer with fixed bounds, tracking a cursor (x, y) in
 * the current column and the lowest point reached in any column in bottom. Callers pick a column,
 * add rows that each move y down by their height plus any extra height from a wrapped label, and
 * then add full-width notes under the taller column. FitPanel should come last, so the panel grows
 * to reach bottom. Text is measured in scaled pixels and divided by the GUI scale back to layout
 * units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using VsRtx.Settings;

namespace VsRtx.Scene.Gui;

/// <summary>
/// Two-column row layout for the settings UI tabs: a 215px label and a 195px control per row,
/// declared left to right. Two columns sit 40px apart, their tops aligned.
/// </summary>
internal sealed class RowLayout
{
    public const double LabelWidth = 215;
    public const double ControlWidth = 195;
    /// <summary>
    /// 215 + 195 + 10 = 420 per column, so FullWidth is 880 and the second column starts at x =
    /// 460.
    /// </summary>
    public const double ColumnWidth = LabelWidth + ControlWidth + 10;
    public const double ColumnGap = 40;
    public const double FullWidth = 2 * ColumnWidth + ColumnGap;
    public const double RowHeight = 34;

    private static readonly TextDrawUtil Measure = new();

    private readonly GuiComposer composer;
    private readonly double top;
    /// <summary>
    /// bottom is never reset by Column, so it keeps the taller column's extent.
    /// </summary>
    private double x, y, bottom;

    public RowLayout(GuiComposer composer, double top)
    {
        this.composer = composer ?? throw new ArgumentNullException(nameof(composer));
        this.top = top;
        y = top;
        bottom = top;
    }

    public void Column(int index)
    {
        x = index * (ColumnWidth + ColumnGap);
        y = top;
    }

    public void Heading(string text, (string? code, Action onClick)? reset = null)
    {
        // Headings get an extra 8px gap above them.
        y += 8;
        var title = Tr.Get(text);
        var font = CairoFont.WhiteMediumText().WithFontSize((float)GuiStyle.SubNormalFontSize);
        var width = ColumnWidth;
        // The reset button is added only when a tuple with a non-null code is passed.
        if (reset is { } pair && pair.code is { } code && pair.onClick is { } onClick)
        {
            var label = Tr.Get("Reset");
            // Button width is the label's width converted back from scaled pixels, rounded up,
            // plus 20px padding; e.g. a 60px label at scale 1.5 gives 40 + 20 = 60, leaving the
            // title 420 − 70 = 350 wide, with the button right-aligned in the column.
            var buttonWidth = Math.Ceiling(CairoFont.SmallButtonText().GetTextExtents(label).Width / RuntimeEnv.GUIScale) + 20;
            width -= buttonWidth + 10;
            composer.AddSmallButton(
                label, () => { onClick(); return true; }, ElementBounds.Fixed(x + ColumnWidth - buttonWidth, y, buttonWidth, 26),
                key: code);
        }
        var extra = ExtraLines(font, title, width);
        composer.AddStaticText(title, font, ElementBounds.Fixed(x, y, width, 28 + extra));
        // 28px of text plus a 10px gap, plus any wrapped lines.
        Advance(38 + extra);
    }

    public void Switch((string English, string Tooltip) text, string key, Action<bool> changed)
    {
        var extra = Label(text);
        composer.AddSwitch(
            changed, ElementBounds.Fixed(x + LabelWidth + 10, y, 30, 30), key: key);
        Advance(RowHeight + extra);
    }

    public void Slider((string English, string Tooltip) text, string key, Action<int> changed)
    {
        var extra = Label(text);
        // Drawn 4px lower so the 20px slider sits level with the label.
        composer.AddSlider(value => { changed(value); return true; }, ElementBounds.Fixed(x + LabelWidth + 10, y + 4, ControlWidth, 20), key);
        Advance(RowHeight + extra);
    }

    public void DropDown<T>(
        (string English, string Tooltip) text, string key, T selected, IReadOnlyList<(T Value, string Name)> names,
        Action<T> changed) where T : struct, Enum
    {
        // Codes are the enum member names, and the callback turns the chosen code back into T with
        // Enum.Parse.
        var codes = names.Select(n => n.Value.ToString()).ToArray();
        var labels = names.Select(n => n.Name).ToArray();
        DropDown(text, key, codes, labels, IndexOf(names, selected), code => changed(Enum.Parse<T>(code!)));
    }

    public void DropDown(
        (string English, string Tooltip) text, string key, string[] codes, string[] labels, int selected,
        Action<string?> changed)
    {
        var extra = Label(text);
        composer.AddDropDown(
            codes, labels.Select(Tr.Get).ToArray(), selected, (code, _) => changed(code),
            ElementBounds.Fixed(x + LabelWidth + 10, y, ControlWidth, 28), key);
        Advance(RowHeight + extra);
    }

    public void Buttons(params (string Text, Action OnClick)[] buttons)
    {
        // Buttons split the column equally; with two, each slot is 210 wide and each button 202,
        // leaving 8px between them.
        var width = ColumnWidth / buttons.Length;
        for (var i = 0; i < buttons.Length; i++)
        {
            var (label, onClick) = buttons[i];
            composer.AddSmallButton(
                Tr.Get(label), () => { onClick(); return true; },
                ElementBounds.Fixed(x + i * width, y, width - (buttons.Length > 1 ? 8 : 0), 30));
        }
        Advance(RowHeight);
    }

    public void Note(string text, int lines)
    {
        var t = Tr.Get(text);
        var font = CairoFont.WhiteDetailText();
        // At least 18px for each requested line, or taller if the measured wrapped text needs
        // more.
        var height = Math.Max(18 * lines, Height(font, t, ColumnWidth));
        composer.AddStaticText(t, font, ElementBounds.Fixed(x, y, ColumnWidth, height));
        Advance(height + 4);
    }

    /// <summary>Full-width note below both columns.</summary>
    public void Notes(string text, int lines)
    {
        var t = Tr.Get(text);
        var font = CairoFont.WhiteDetailText();
        var height = Math.Max(18 * lines, Height(font, t, FullWidth));
        // Placed at x = 0, 10px below the lowest row of either column; only bottom moves, so
        // repeated calls stack notes under one another.
        composer.AddStaticText(t, font, ElementBounds.Fixed(0, bottom + 10, FullWidth, height));
        bottom += 10 + height;
    }

    /// <summary>Grow the fixed-height panel and its fixed-height parents by any overflow, then shift the next parent by half of it.</summary>
    public void FitPanel()
    {
        var bounds = composer.CurParentBounds;
        // E.g. bottom 500 in a 440-high panel gives an overflow of 60: every fixed-height ancestor
        // grows by 60 and the first ancestor that is not fixed-height moves down 30.
        var overflow = bottom - bounds.fixedHeight;
        if (bounds.verticalSizing != ElementSizing.Fixed || overflow <= 0) return;
        while (bounds != null && bounds.verticalSizing == ElementSizing.Fixed)
        {
            bounds.fixedHeight += overflow;
            bounds = bounds.ParentBounds;
        }
        if (bounds != null) bounds.fixedOffsetY += overflow / 2;
    }

    public static int IndexOf<T>(IReadOnlyList<(T Value, string Name)> names, T value) where T : struct, Enum
    {
        for (var i = 0; i < names.Count; i++)
        {
            if (EqualityComparer<T>.Default.Equals(names[i].Value, value)) return i;
        }
        // A value missing from the list selects the first entry.
        return 0;
    }

    private double Label((string English, string Tooltip) label)
    {
        var shown = Tr.Get(label.English);
        var tooltip = Tr.Get(label.Tooltip);
        var font = CairoFont.WhiteSmallishText();
        var extra = ExtraLines(font, shown, LabelWidth);
        // The label sits 3px below the row top, and its bounds are also used as the hover area for
        // the tooltip.
        var bounds = ElementBounds.Fixed(x, y + 3, LabelWidth, 25 + extra);
        composer.AddStaticText(shown, font, bounds);
        if (!string.IsNullOrEmpty(tooltip))
        {
            composer.AddHoverText(tooltip, CairoFont.WhiteSmallText(), 320, bounds.FlatCopy());
        }
        return extra;
    }

    /// <summary>
    /// The text is measured at the scaled width, and the result is divided by GUIScale to match the
    /// layout's unscaled units.
    /// </summary>
    private static double Height(CairoFont font, string text, double width) =>
        Measure.GetMultilineTextHeight(font, text, GuiElement.scaled(width), EnumLinebreakBehavior.Default) /
        RuntimeEnv.GUIScale;

    /// <summary>Lines past the first, when <paramref name="text"/> wraps to more than one.</summary>
    private static double ExtraLines(CairoFont font, string text, double width)
    {
        var single = Height(font, "A", width);
        // The height of "A" gives one line; e.g. a single line of 20 and a text height of 61 round
        // to 3 lines, so 40 is added. A zero line height returns 0 instead of dividing by it.
        return single <= 0 ? 0 : Math.Max(0, Math.Round(Height(font, text, width) / single) - 1) * single;
    }

    private void Advance(double height)
    {
        y += height;
        bottom = Math.Max(bottom, y);
    }
}
