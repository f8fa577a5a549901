/*
 * Stand-in for the game engine's settings dialog (Vintagestory.Client.NoObf.GuiCompositeSettings):
 * a row of tab toggles above one page per tab, composed into the handler that shows it (the
 * escape menu in game, a screen on the main menu). Patch.cs adds a tab and a window mode here, so
 * the constructor, header, tab layout and window mode code keep the shapes it checks.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using OpenTK.Windowing.Common;

namespace Vintagestory.Client.NoObf;

/// <summary>Who shows the settings pages: it takes each composed page.</summary>
public partial interface IGameSettingsHandler
{
    bool IsIngame { get; }
    void LoadComposer(GuiComposer composer);
}

public partial class GuiCompositeSettings
{
    IGameSettingsHandler handler;
    GuiComposer composer;
    readonly CairoFont font = CairoFont.WhiteSmallishText();
    ElementBounds gButtonBounds, mButtonBounds, cButtonBounds, aButtonBounds, sButtonBounds, iButtonBounds, dButtonBounds;

    public GuiCompositeSettings(IGameSettingsHandler handler)
    {
        this.handler = handler;
        gButtonBounds = ElementBounds.Fixed(0, 0, 110, 40);
        mButtonBounds = ElementBounds.Fixed(0, 0, 90, 40);
        cButtonBounds = ElementBounds.Fixed(0, 0, 100, 40);
        aButtonBounds = ElementBounds.Fixed(0, 0, 130, 40);
        sButtonBounds = ElementBounds.Fixed(0, 0, 90, 40);
        iButtonBounds = ElementBounds.Fixed(0, 0, 110, 40);
        dButtonBounds = ElementBounds.Fixed(0, 0, 120, 40);
    }

    public GuiComposer Composer => composer;

    /// <summary>Places the tabs left to right, 5 apart.</summary>
    void updateButtonBounds()
    {
        mButtonBounds.FixedRightOf(gButtonBounds, 5);
        cButtonBounds.FixedRightOf(mButtonBounds, 5);
        aButtonBounds.FixedRightOf(cButtonBounds, 5);
        sButtonBounds.FixedRightOf(aButtonBounds, 5);
        iButtonBounds.FixedRightOf(sButtonBounds, 5);
        dButtonBounds.fixedX = iButtonBounds.fixedX + iButtonBounds.fixedWidth + 5;
        dButtonBounds.fixedY = gButtonBounds.fixedY;
    }

    /// <summary>A page's composer with the tab row on top, the current tab's toggle on.</summary>
    GuiComposer ComposerHeader(string dialogKey, string currentTab)
    {
        GuiComposer composer = new GuiComposer(dialogKey);
        CairoFont font = this.font;
        ElementBounds bgBounds = ElementBounds.Fixed(0, 0, 900, 600);
        // The page's rows are placed in, and fitted to, the dialog's background.
        composer.Bounds = bgBounds;
        updateButtonBounds();
        if (handler.IsIngame)
        {
            dButtonBounds.ParentBounds = bgBounds;
            composer.AddShadedDialogBG(bgBounds, false, 5, 0.75f)
                .AddToggleButton(Lang.Get("setting-graphics"), font, OnGraphicsOptions, gButtonBounds, "graphics")
                .AddToggleButton(Lang.Get("setting-mouse"), font, OnMouseOptions, mButtonBounds, "mouse")
                .AddToggleButton(Lang.Get("setting-controls"), font, OnControlOptions, cButtonBounds, "controls")
                .AddToggleButton(Lang.Get("setting-accessibility"), font, OnAccessibilityOptions, aButtonBounds, "accessibility")
                .AddToggleButton(Lang.Get("setting-sound"), font, OnSoundOptions, sButtonBounds, "sounds")
                .AddToggleButton(Lang.Get("setting-interface"), font, OnInterfaceOptions, iButtonBounds, "interface")
                .AddIf(ClientSettings.DeveloperMode)
                    .AddToggleButton(Lang.Get("setting-developer"), font, OnDeveloperOptions, dButtonBounds, "developer")
                .EndIf();
        }
        else
        {
            dButtonBounds.ParentBounds = bgBounds;
            composer.AddStaticText(Lang.Get("Settings"), font, ElementBounds.Fixed(0, -40, 300, 30))
                .AddToggleButton(Lang.Get("setting-graphics"), font, OnGraphicsOptions, gButtonBounds, "graphics")
                .AddToggleButton(Lang.Get("setting-mouse"), font, OnMouseOptions, mButtonBounds, "mouse")
                .AddToggleButton(Lang.Get("setting-controls"), font, OnControlOptions, cButtonBounds, "controls")
                .AddToggleButton(Lang.Get("setting-accessibility"), font, OnAccessibilityOptions, aButtonBounds, "accessibility")
                .AddToggleButton(Lang.Get("setting-sound"), font, OnSoundOptions, sButtonBounds, "sounds")
                .AddToggleButton(Lang.Get("setting-interface"), font, OnInterfaceOptions, iButtonBounds, "interface")
                .AddIf(ClientSettings.DeveloperMode)
                    .AddToggleButton(Lang.Get("setting-developer"), font, OnDeveloperOptions, dButtonBounds, "developer")
                .EndIf();
        }
        foreach (string tab in new[] { "graphics", "mouse", "controls", "accessibility", "sounds", "interface" })
            composer.GetToggleButton(tab)?.SetValue(currentTab == tab);
        composer.GetToggleButton("developer")?.SetValue(currentTab == "developer");
        return composer;
    }

    void Show(GuiComposer page)
    {
        composer = page.Compose();
        handler.LoadComposer(composer);
    }

    void OnGraphicsOptions(bool on)
    {
        GuiComposer page = ComposerHeader("gamesettings-graphics", "graphics");
        string[] values = new string[] { "0", "1", "2", "3" };
        string[] names = new string[] { Lang.Get("windowmode-normal"), Lang.Get("windowmode-fullscreen"), Lang.Get("windowmode-maxborderless"), Lang.Get("windowmode-fullscreen-ontop") };
        // This graphics page has only a window mode list and a view distance slider, while the
        // game's graphics page holds many more settings.
        page.AddStaticText(Lang.Get("Window mode"), font, ElementBounds.Fixed(0, 42, 360, 42))
            .AddDropDown(values, names, GetWindowModeIndex(), (value, selected) => SetWindowMode(int.Parse(value)), ElementBounds.Fixed(490, 38, 330, 30), "windowModeSwitch")
            .AddStaticText(Lang.Get("View distance"), font, ElementBounds.Fixed(0, 84, 360, 42))
            .AddSlider(distance => { ClientSettings.ViewDistance = distance; return true; }, ElementBounds.Fixed(490, 80, 330, 20), "viewDistanceSlider");
        Show(page);
    }

    void OnMouseOptions(bool on)
    {
        ElementBounds leftText = ElementBounds.Fixed(0, 0, 360, 42);
        ElementBounds rightSlider = ElementBounds.Fixed(490, -4, 330, 20);
        GuiComposer page = ComposerHeader("gamesettings-mouse", "mouse");
        page.AddStaticText(Lang.Get("Mouse sensitivity"), font, leftText = leftText.BelowCopy())
            .AddSlider(value => { ClientSettings.MouseSensivity = value; return true; }, rightSlider = rightSlider.BelowCopy(0, 22), "mouseSensivitySlider")
            .AddStaticText(Lang.Get("Mouse wheel sensitivity"), font, leftText = leftText.BelowCopy())
            .AddSlider(value => { ClientSettings.MouseWheelSensivity = value; return true; }, rightSlider = rightSlider.BelowCopy(0, 22), "mouseWheelSensivitySlider")
            .AddStaticText(Lang.Get("Mouse smoothing"), font, leftText = leftText.BelowCopy())
            .AddSlider(value => { ClientSettings.MouseSmoothing = value; return true; }, rightSlider = rightSlider.BelowCopy(0, 22), "mouseSmoothingSlider");
        Show(page);
    }

    /// <summary>
    /// These five tabs show only the tab row in this stub, while in the game each of these pages
    /// also lists its own settings below the row.
    /// </summary>
    void OnControlOptions(bool on) => Show(ComposerHeader("gamesettings-controls", "controls"));
    void OnAccessibilityOptions(bool on) => Show(ComposerHeader("gamesettings-accessibility", "accessibility"));
    void OnSoundOptions(bool on) => Show(ComposerHeader("gamesettings-sounds", "sounds"));
    void OnInterfaceOptions(bool on) => Show(ComposerHeader("gamesettings-interface", "interface"));
    void OnDeveloperOptions(bool on) => Show(ComposerHeader("gamesettings-developer", "developer"));

    static int GetWindowModeIndex() => ClientSettings.GameWindowMode;

    /// <summary>Applies a window mode: 0 windowed, 1 fullscreen, 2 maximised borderless, else fullscreen on top.</summary>
    static void SetWindowMode(int mode)
    {
        ClientSettings.GameWindowMode = mode;
        if (ScreenManager.Platform is not ClientPlatformWindows { window: var window }) return;
        switch (mode)
        {
            case 0:
                window.WindowBorder = WindowBorder.Resizable;
                window.WindowState = WindowState.Normal;
                break;
            case 1:
                window.WindowState = WindowState.Fullscreen;
                break;
            case 2:
                window.WindowBorder = WindowBorder.Hidden;
                window.WindowState = WindowState.Maximized;
                break;
            default:
                window.WindowBorder = WindowBorder.Hidden;
                window.WindowState = WindowState.Fullscreen;
                break;
        }
    }
}
