/*
 * Shows a centred modal with the given paragraphs stacked above a row of buttons, and makes sure
 * exactly one button action runs. A click goes through Answer, which marks the dialog answered
 * before closing it. Any other close reaches OnGuiClosed unanswered and runs the last button's
 * action instead.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace VsRtx.Scene;

/// <summary>
/// A modal question with a row of named answers. Closing the dialog any other way
/// than by a button counts as the last answer.
/// </summary>
internal sealed class PromptDialog : GuiDialog
{
    private const double Width = 560;
    private const double ButtonHeight = 32;
    private const double ButtonGap = 12;

    private readonly string title;
    private readonly IReadOnlyList<string> paragraphs;
    private readonly IReadOnlyList<(string Label, System.Action OnClick)> buttons;
    /// <summary>
    /// The flag is set before the first action runs and is never cleared, so later closes of this
    /// instance run nothing.
    /// </summary>
    private bool answered;

    public PromptDialog(ICoreClientAPI capi, string title, IReadOnlyList<string> paragraphs,
        IReadOnlyList<(string Label, System.Action OnClick)> buttons) : base(capi)
    {
        this.title = title;
        this.paragraphs = paragraphs;
        this.buttons = buttons;
    }

    public override string ToggleKeyCombinationCode => null;
    public override bool PrefersUngrabbedMouse => true;

    public override void OnGuiOpened() => Compose();

    // A close that was not a button is the last choice.
    public override void OnGuiClosed()
    {
        // buttons must not be empty, since an unanswered close indexes its last entry.
        if (answered) return;
        answered = true;
        buttons[^1].OnClick();
    }

    private void Compose()
    {
        ElementBounds dialog = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
        ElementBounds bounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
        bounds.BothSizing = ElementSizing.FitToChildren;
        CairoFont font = CairoFont.WhiteSmallishText();
        TextDrawUtil measure = new();

        GuiComposer composer = capi.Gui.CreateCompo("vspt-prompt", dialog)
            .AddShadedDialogBG(bounds)
            .AddDialogTitleBar(title, Dismiss)
            .BeginChildElements(bounds);

        double y = 40;
        foreach (string paragraph in paragraphs)
        {
            // Each paragraph's measured height is divided by the GUI scale, padded by 4 and
            // followed by a 10 gap.
            double height = measure.GetMultilineTextHeight(font, paragraph, Width, EnumLinebreakBehavior.Default) / RuntimeEnv.GUIScale + 4;
            composer.AddStaticText(paragraph, font, ElementBounds.Fixed(0, y, Width, height));
            y += height + 10;
        }

        y += 8;
        double x = 0;
        for (int i = 0; i < buttons.Count; i++)
        {
            (string label, System.Action onClick) = buttons[i];
            // The width grows with the label: "OK" gives 56, so the minimum of 110 applies, and a
            // 13-character label gives 166.
            double width = System.Math.Max(110, label.Length * 10 + 36);
            composer.AddSmallButton(label, () => { Answer(onClick); return true; },
                ElementBounds.Fixed(x, y, width, ButtonHeight), EnumButtonStyle.Normal);
            x += width + ButtonGap;
        }

        SingleComposer = composer.EndChildElements().Compose();
    }

    private void Dismiss() => TryClose();

    /// <summary>
    /// The flag is set before TryClose because closing calls OnGuiClosed, which would otherwise
    /// also run the last button. The chosen action runs after TryClose returns.
    /// </summary>
    private void Answer(System.Action onClick)
    {
        answered = true;
        TryClose();
        onClick();
    }
}
