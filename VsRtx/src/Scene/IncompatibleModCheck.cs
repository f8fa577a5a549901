/*
 * At main-menu start, looks for a mod known to break the traced view among the mods on disk, and
 * asks the player, once per session, to disable it or keep it. Disabling adds that exact version
 * to the game's disabled mods, which takes effect at the next start; keeping records the version
 * in the settings, so the question comes back only for another version. The rules are
 * Settings/IncompatibleMod.cs.
 */
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;
using VsRtx.Settings;

namespace VsRtx.Scene;

/// <summary>The main menu's question about a known incompatible mod.</summary>
internal static class IncompatibleModCheck
{
    private const string LogPrefix = "[vspt] ";

    /// <summary>Set once a question was shown, so one session asks once.</summary>
    private static bool shown;

    public static void MainMenuStarted(ICoreClientAPI api)
    {
        if (shown) return;
        var found = IncompatibleMods.Enabled(ModInventory.OnDisk(), ClientSettings.DisabledMods ?? [], MenuSettings.Current.IncompatibleModsKept);
        if (found.Count == 0) return;
        (IncompatibleMod mod, FoundMod onDisk) = found[0];
        api.Logger.Notification(LogPrefix + "Incompatible mod: {0} {1} is enabled. {2}", mod.Name, onDisk.Version, mod.Why);
        // Enqueued like the other menu questions: the main menu is still being built.
        api.Event.EnqueueMainThreadTask(() =>
        {
            string text = Tr.Format("{0} {1} does not work with VSPT.", mod.Name, onDisk.Version) + "\n\n" + Tr.Get(mod.Why)
                + "\n\n" + Tr.Get("Disabling it takes effect when the game starts again.");
            shown = MenuConfirm.Show(api, Tr.Format("{0} does not work with VSPT", mod.Name), text, Tr.Get("Keep it"), Tr.Get("Disable it"),
                () =>
                {
                    ClientSettings.DisabledMods = IncompatibleMods.Disable(ClientSettings.DisabledMods ?? [], onDisk);
                    api.Logger.Notification(LogPrefix + "Incompatible mod: {0}@{1} disabled.", onDisk.Id, onDisk.Version);
                },
                true, true,
                () => MenuSettings.Update(s => s with { IncompatibleModsKept = IncompatibleMods.Keep(s.IncompatibleModsKept, onDisk) }));
        }, "vspt-incompatible-mod");
    }
}
