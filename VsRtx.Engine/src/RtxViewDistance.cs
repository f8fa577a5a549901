/*
 * Caps the view distance the client asks the server for, so the server sends fewer chunks while
 * the add-on's far terrain covers the rest. The patched RequestMode passes the player's setting
 * through Requested, and UpdateFromPacket passes each granted distance through Approved, which
 * hides the add-on's own cap from the game so it neither shows nor keeps a lowered setting.
 */
using System;
using Vintagestory.Client.NoObf;

namespace VsRtx.Engine;

/// <summary>
/// The view distance cap, in blocks like <see cref="ClientSettings.ViewDistance"/>.
/// </summary>
public static class RtxViewDistance
{
    /// <summary>The most the client asks the server for; 0 or below asks for the player's own.</summary>
    public static int Cap;

    /// <summary>Sends the client's view distance request again, so the server hears the current cap.</summary>
    public static void Apply(ClientMain main)
    {
        var data = main.PlayerData;
        data.RequestMode(main, data.MoveSpeedMultiplier, data.PickingRange, data.CurrentGameMode,
            data.FreeMove, data.NoClip, data.FreeMovePlaneLock, data.AreaSelectionMode);
    }

    /// <summary>The distance the request carries in place of the player's setting.</summary>
    internal static int Requested(int viewDistance) => Cap > 0 ? Math.Min(Cap, viewDistance) : viewDistance;

    /// <summary>
    /// The distance the game takes from the server: the player's own where the server granted
    /// exactly the capped request, so the cap is never mistaken for the server's limit.
    /// </summary>
    internal static int Approved(int serverViewDistance)
    {
        int own = ClientSettings.ViewDistance;
        return Cap > 0 && serverViewDistance == Math.Min(Cap, own) ? own : serverViewDistance;
    }
}
