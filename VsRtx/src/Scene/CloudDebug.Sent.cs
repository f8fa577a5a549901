/*
 * The half of the cloud debug command that hands its overrides to the native cloud pass: every
 * editing subcommand changes the fields, then Sent sends all of them at once (so the core always
 * holds one consistent set) and replies with the subcommand's text.
 */
using Vintagestory.API.Common;

namespace VsRtx.Scene;

internal sealed partial class CloudDebug
{
    /// <summary>Sends the overrides as they now stand and replies with <paramref name="text"/>.</summary>
    private unsafe TextCommandResult Sent(string text)
    {
        var live = handle();
        if (live == 0) return TextCommandResult.Error("The live view is not running; see the log.");
        try
        {
            int asked;
            fixed (float* values = switches) asked = CloudsNative.SetDebug(live, kind, high, mid, cover, values, switches.Length);
            if (asked <= 0) return TextCommandResult.Error("The cloud pass did not take the change; see the log.");
        }
        catch (EntryPointNotFoundException)
        {
            return TextCommandResult.Error("vspt_native.dll is older than this mod and cannot be told how to draw the clouds. Deploy them together.");
        }
        return TextCommandResult.Success(text + VolumetricNote());
    }
}
