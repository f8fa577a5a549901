/*
 * The game's window modes as the add-on's Graphics page offers them: the game's four and the
 * patched engine's borderless fullscreen (mode 4). Reading and setting one go through the game's
 * own GuiCompositeSettings.GetWindowModeIndex and SetWindowMode, which the patcher makes public for
 * this page (it has no settings dialog of its own) and teaches mode 4. While path
 * tracing owns the page, its picture is drawn over the game window, which an exclusive fullscreen
 * window (modes 1 and 3) does not let it do; TakeOver then moves such a window to borderless
 * fullscreen, and moves it back to the player's mode once path tracing lets the page go.
 */
using Vintagestory.API.Config;
using Vintagestory.Client.NoObf;
using VsRtx.Settings;

namespace VsRtx.Scene;

/// <summary>The window mode drop-down of the add-on's Graphics page.</summary>
internal static class WindowModes
{
    /// <summary>The mode numbers, as drop-down codes; a mode's index is its number.</summary>
    public static string[] Codes { get; } = ["0", "1", "2", "3", "4"];

    /// <summary>Decides whether path tracing owns the Graphics page.</summary>
    private static Func<bool>? owns;

    /// <summary>The exclusive fullscreen mode TakeOver replaced, to be put back.</summary>
    private static int? replaced;

    /// <summary>The game's own names for its modes, and the patched engine's for borderless fullscreen.</summary>
    public static string[] Names() =>
    [
        Lang.Get("windowmode-normal"), Lang.Get("windowmode-fullscreen"), Lang.Get("windowmode-maxborderless"),
        Lang.Get("windowmode-fullscreen-ontop"), Tr.Get("Borderless fullscreen"),
    ];

    public static int Index() => GuiCompositeSettings.GetWindowModeIndex();

    /// <summary>Puts the window in <paramref name="mode"/>, as the game's own page would; the player's choice replaces any TakeOver made.</summary>
    public static void Set(int mode)
    {
        replaced = null;
        GuiCompositeSettings.SetWindowMode(mode);
    }

    /// <summary>Follows <paramref name="owner"/> from now on, and applies it to the window at once.</summary>
    public static void Use(Func<bool> owner)
    {
        owns = owner;
        TakeOver();
    }

    /// <summary>Moves exclusive fullscreen to borderless while path tracing owns the page, and back once it doesn't.</summary>
    public static void TakeOver()
    {
        if (owns is null) return;
        int mode = ClientSettings.GameWindowMode;
        if (owns())
        {
            if (mode is 1 or 3)
            {
                GuiCompositeSettings.SetWindowMode(4);
                replaced = mode;
            }
        }
        else if (replaced is { } earlier)
        {
            replaced = null;
            if (mode == 4) GuiCompositeSettings.SetWindowMode(earlier);
        }
    }
}
