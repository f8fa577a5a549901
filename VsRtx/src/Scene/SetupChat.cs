/*
 * Says a setup or report line to the player: in the chat while a world is open, and always in the
 * log. Callers may be on a worker thread, so the line is handed to the main thread.
 */
using Vintagestory.API.Client;

namespace VsRtx.Scene;

/// <summary>One line for the player, from setup and the other jobs around it.</summary>
internal static class SetupChat
{
    public static void Say(ICoreClientAPI api, string message)
    {
        ArgumentNullException.ThrowIfNull(api);
        api.Event.EnqueueMainThreadTask(() =>
        {
            api.Logger.Notification("[vspt] {0}", message);
            // At the main menu there is no chat to show it in.
            if (api.World?.Player is not null) api.ShowChatMessage(message);
        }, "vspt-chat");
    }
}
