/*
 * Keeps the system's input method (IME) away from the game window while the live view runs. An
 * active IME swallows key presses into its composition window, so movement keys stop reaching the
 * game with an East Asian keyboard layout selected. On Windows the window is detached from every
 * input context; elsewhere the game's own text input is left to the IME, which only composes while
 * a text field asks for it.
 */
using System.Runtime.InteropServices;
using Vintagestory.API.Client;

namespace VsRtx.Scene;

/// <summary>Takes the game window out of the input method's reach.</summary>
internal static partial class InputMethodBypass
{
    /// <summary>ImmAssociateContextEx flag: the window and its children.</summary>
    const uint IaceChildren = 1;

    static bool applied;

    public static void Apply(ICoreClientAPI api)
    {
        if (applied || !OperatingSystem.IsWindows()) return;
        try
        {
            var window = GetActiveWindow();
            if (window == 0) return;
            // A null context detaches the window from any input method context.
            applied = ImmAssociateContextEx(window, 0, IaceChildren) != 0;
            if (applied) api.Logger.Notification("[vspt] Input method: kept away from the game window, so keys reach the game.");
        }
        catch (DllNotFoundException) { }
    }

    [LibraryImport("user32")]
    private static partial nint GetActiveWindow();

    [LibraryImport("imm32")]
    private static partial int ImmAssociateContextEx(nint window, nint context, uint flags);
}
