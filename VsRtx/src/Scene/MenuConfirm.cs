/*
 * Puts a yes/no question over the game's menu by reaching the client's private screen manager and
 * its internal confirm screen through reflection, since neither is exposed by the client API. Show
 * finds the current screen to return to, optionally insists that it is the main menu, builds the
 * confirm screen with a callback that routes the answer to the caller's actions, and loads it. An
 * environment switch can press yes on its own after a delay.
 */
using System;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.Client;

namespace VsRtx.Scene;

internal static class MenuConfirm
{
    private const string LogPrefix = "[vspt] ";

    /// <summary>
    /// Shows a yes/no question on top of the main menu through the game's own confirm screen
    /// (<c>GuiScreenConfirmAction</c>). It calls <paramref name="confirmed"/> when the player picks "yes"
    /// and <paramref name="cancelled"/> otherwise. The confirm screen is internal to the game's client,
    /// so it is found and built by reflection.
    /// </summary>
    /// <returns>False when the window could not be shown at all - the caller must then describe the
    /// problem another way rather than wait for an answer that will never come.</returns>
    public static bool Show(ICoreClientAPI api, string title, string text, string cancel, string confirm,
        Action confirmed, bool onlyOnMainScreen = false, bool backAfterConfirm = false,
        Action? cancelled = null)
    {
        // The screen manager is read from a private field of the concrete client API object; if
        // the field is gone or holds something else, screens is null and nothing is shown.
        ScreenManager? screens = api.GetType()
            .GetField("screenManager", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(api) as ScreenManager;
        if (screens == null)
        {
            api.Logger.Warning(LogPrefix + "Main menu question: the main menu has no screen manager to show it with.");
            return false;
        }

        // The confirm screen is told which screen to return to.
        GuiScreen? parentScreen = typeof(ScreenManager).GetField("CurrentScreen", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(screens) as GuiScreen;
        if (onlyOnMainScreen)
        {
            FieldInfo? mainMenuField = typeof(ScreenManager).GetField("mainScreen", BindingFlags.NonPublic | BindingFlags.Instance);
            // The screens are compared by reference. With onlyOnMainScreen set, any other open
            // screen, or no known screen at all, returns false without logging anything.
            if (parentScreen == null || parentScreen != mainMenuField?.GetValue(screens)) { return false; }
        }

        Type? confirmationType = typeof(ScreenManager).Assembly.GetType("Vintagestory.Client.GuiScreenConfirmAction");
        // The lookup matches the exact nine parameter types in this order, so a change to the
        // game's constructor signature leaves constructor null and makes Show return false.
        ConstructorInfo? constructor = confirmationType?.GetConstructor(
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null,
                new[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(Action<bool>), typeof(ScreenManager), typeof(GuiScreen), typeof(string), typeof(bool) }, null);
        if (constructor == null || parentScreen == null)
        {
            api.Logger.Warning(LogPrefix + "Main menu question: the game's confirm screen is not where it was.");
            return false;
        }
        Action<bool> pressed = pressedYes =>
        {
            if (pressedYes) { confirmed(); } else { cancelled?.Invoke(); }
            // Cancel always returns to the screen that asked; a yes does so only when backAfterConfirm is set.
            if (!pressedYes || backAfterConfirm) { screens.LoadScreen(parentScreen); }
        };
        GuiScreen screen = (GuiScreen)constructor.Invoke(new object[] { title, text, cancel, confirm,
            pressed, screens, parentScreen, "vspt", false });
        screens.LoadScreen(screen);

        // Automated runs answer the question themselves after a short delay. Absent, the player answers.
        if (System.Environment.GetEnvironmentVariable("VSPT_SETUP_AUTO") == "1")
        {
            api.Logger.Notification(LogPrefix + "Main menu question: VSPT_SETUP_AUTO is set; pressing " + confirm + ".");
            // The delay runs on a thread-pool thread, so the press is queued back onto the game's
            // main thread, where the screen change and the caller's actions run just as they would
            // for a real click.
            _ = System.Threading.Tasks.Task.Delay(3000).ContinueWith(_ =>
                api.Event.EnqueueMainThreadTask(() => pressed(true), "vspt-menu-confirm-auto"),
                System.Threading.Tasks.TaskScheduler.Default);
        }
        // True only means the window is up; the answer arrives later through the callbacks, and
        // possibly never if the player leaves it open.
        return true;
    }
}
