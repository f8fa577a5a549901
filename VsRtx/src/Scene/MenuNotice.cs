/*
 * Once per session, at the first main-menu start while the mod is on, logs the stored reason and
 * asks SetupPlan whether a fix needs the player's answer. Only then does it show a confirm window,
 * whose yes hands the plan to SetupLauncher. Install may run again to replace the reason, but it
 * subscribes to the menu event only once.
 */
using System;
using System.IO;
using Vintagestory.API.Client;
using VsRtx.Engine;
using VsRtx.Settings;

namespace VsRtx.Scene;

/// <summary>
/// A window that asks, once per session, about a problem the player needs to fix, when the main menu appears.
/// </summary>
/// <remarks>
/// The decision is SetupPlan's and the work is SetupLauncher's. Nothing changes until the player presses the
/// button, so declining is free, and the question is not asked twice in one session.
/// </remarks>
internal static class MenuNotice
{
    private const string LogPrefix = "[vspt] ";
    private static string? reason;
    private static Func<string>? shownReason;
    private static bool installed;
    private static bool shown;

    public static void Install(string why, Func<string> windowReason)
    {
        reason = why;
        // Kept as a function so the text shown in the window is built when the window opens.
        shownReason = windowReason;
        if (installed) { return; }
        installed = true;
        RtxMenu.MainMenuStarted += OnMainMenuStarted;
    }

    private static void OnMainMenuStarted(ICoreClientAPI api, bool modEnabled)
    {
        // Only once per session, and only while the mod is on.
        if (shown || !modEnabled) { return; }
        // Marked before the offer runs, so a later menu start is skipped even when Offer finds
        // nothing to ask.
        shown = true;
        api.Logger.Notification(LogPrefix + reason + ".");
        // Enqueued rather than called: this fires while the main menu is still being built.
        api.Event.EnqueueMainThreadTask(() => Offer(api), "vspt-menu-notice");
    }

    private static void Offer(ICoreClientAPI api)
    {
        string? executableFolder = Path.GetDirectoryName(typeof(MenuNotice).Assembly.Location);
        if (executableFolder == null) { return; }
        // Only a plan that needs the player's answer is offered; anything else is logged.
        SetupPlan plan = SetupPlan.Decide(EngineState.Kind, ModInventory.OnDisk(),
            VsRtx.Settings.Companions.Required, SetupModSystem.ReadMachine(api), false,
            SetupPlan.SupportedGameVersion, true,
            SetupLauncher.Host());
        if (plan.Action != SetupAction.Dialog)
        {
            api.Logger.Notification(LogPrefix + "Menu notice: nothing to offer (" + plan.Action + "). " + plan.Message);
            return;
        }
        // The reason, then every line of the plan, then the plan's own summary.
        string message = (shownReason?.Invoke() ?? reason) + ".\n\n" + string.Join("\n", plan.Lines) + "\n\n" + plan.Message;
        // No cancel action is given. "Not now" only returns to the menu, and shown keeps the
        // question from coming back this session.
        _ = MenuConfirm.Show(api, VsRtx.Settings.Tr.Get("VSPT needs fixing"), message,
            VsRtx.Settings.Tr.Get("Not now"), VsRtx.Settings.Tr.Get("Fix and restart"),
            () => SetupLauncher.Setup(api, executableFolder, plan));
    }
}
