/*
 * Stand-in for the game engine's shared side (Vintagestory.Common): the event manager that runs
 * game tick listeners, and a loaded mod.
 */
using Vintagestory.API.Common;

namespace Vintagestory.Common;

/// <summary>A handler called every interval, in game milliseconds.</summary>
public partial class GameTickListener
{
    public Action<float> Handler;
    public int Millisecondinterval;
    public long LastUpdateMilliseconds;

    public void OnTriggered(long ellapsedMilliseconds)
    {
        float dt = (ellapsedMilliseconds - LastUpdateMilliseconds) / 1000f;
        LastUpdateMilliseconds = ellapsedMilliseconds;
        Handler(dt);
    }
}

public partial class EventManager
{
    public readonly List<GameTickListener> GameTickListeners = new();

    public GameTickListener AddGameTickListener(Action<float> handler, int interval)
    {
        var listener = new GameTickListener { Handler = handler, Millisecondinterval = interval };
        GameTickListeners.Add(listener);
        return listener;
    }

    /// <summary>Runs every listener whose interval has passed.</summary>
    public void TriggerGameTick(long ellapsedMilliseconds, IWorldAccessor world)
    {
        foreach (GameTickListener listener in GameTickListeners.ToArray())
            if (ellapsedMilliseconds - listener.LastUpdateMilliseconds >= listener.Millisecondinterval) listener.OnTriggered(ellapsedMilliseconds);
    }
}

/// <summary>A mod found in a folder or zip, with its parsed info.</summary>
public partial class ModContainer
{
    public bool Enabled = true;
}
