/*
 * The one outcome SetupPlan.Decide picks once the game has loaded.
 */
namespace VsRtx.Settings;

/// <summary>What setup does: nothing, offer its dialog, or say why it refuses.</summary>
public enum SetupAction
{
    /// <summary>Everything is in place.</summary>
    Nothing,
    /// <summary>Offer to fetch mods and patch the engine.</summary>
    Dialog,
    /// <summary>The machine cannot run the renderer.</summary>
    UnsupportedMachine,
    /// <summary>The game version was never tested.</summary>
    UnsupportedGame,
    /// <summary>The game's host cannot be closed and started again.</summary>
    UnsupportedLauncher,
    /// <summary>The player declined; remind how to set up.</summary>
    DeclinedReminder,
}
