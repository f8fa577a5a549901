/*
 * Stand-in for the game engine's server side: the server a system belongs to, for the engine
 * hooks that queue a system's work onto that server's main thread.
 */
namespace Vintagestory.Server;

public abstract partial class ServerSystem
{
    /// <summary>The server, for code outside the system's own class tree.</summary>
    internal ServerMain Server => server;
}
