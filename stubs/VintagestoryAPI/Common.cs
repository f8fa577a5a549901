/*
 * Stand-in for the game's API common types (Vintagestory.API.Common, .Common.Entities, .Config):
 * game modes, selections, stacks, entities, the frame profiler and the runtime environment flags.
 */
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumGameMode { Guest, Survival, Creative, Spectator }
    public enum EnumFreeMovAxisLock { None, X, Y, Z }
    public enum EnumItemClass { Block, Item }

    public partial interface IWorldAccessor { long ElapsedMilliseconds { get; } }

    public partial class BlockSelection { public BlockPos Position; }

    public partial class ItemStack
    {
        public EnumItemClass Class;
        public int Id, StackSize = 1;
    }

    public partial class ItemSlot { public ItemStack Itemstack; }
    public partial class DummySlot : ItemSlot { }

    public partial interface IBitmap
    {
        int Width { get; }
        int Height { get; }
        int[] Pixels { get; }
    }

    /// <summary>Times the named marks of a frame with a stopwatch while Enabled.</summary>
    public partial class FrameProfilerUtil
    {
        readonly System.Diagnostics.Stopwatch watch = new();
        public bool Enabled;
        public readonly Dictionary<string, long> Marks = new();

        public void Begin() { Marks.Clear(); watch.Restart(); }
        public void Mark(string code) { if (Enabled) Marks[code] = watch.ElapsedTicks; }
        public void End() => watch.Stop();
    }
}

namespace Vintagestory.API.Common.Entities
{
    public partial class Entity
    {
        public long EntityId;
        public EntityPos Pos = new();
        public bool IsRendered, Alive = true;
        /// <summary>A tick of the entity: its behaviours tick in turn.</summary>
        public virtual void OnGameTick(float dt)
        {
            foreach (EntityBehavior behavior in SidedProperties?.Behaviors ?? []) behavior.OnGameTick(dt);
        }
    }
}

namespace Vintagestory.API.Config
{
    public static partial class RuntimeEnv
    {
        /// <summary>True when the desktop session says it is Wayland.</summary>
        public static bool IsWaylandSession = Environment.GetEnvironmentVariable("XDG_SESSION_TYPE") == "wayland";
    }
}

namespace Vintagestory.API.Common
{
    /// <summary>Log lines by level; every level goes through Log.</summary>
    public partial interface ILogger
    {
        void Log(string level, string format, params object[] args);
        void Notification(string format, params object[] args) => Log("Notification", format, args);
        void Warning(string format, params object[] args) => Log("Warning", format, args);
        void Error(string format, params object[] args) => Log("Error", format, args);
        void Debug(string format, params object[] args) => Log("Debug", format, args);
    }
}

namespace Vintagestory.API.Common
{
    public enum EnumParticleModel { Quad, Cube }

    public partial class ParticlePhysics { public float PhysicsTickTime = 0.0625f; }
}

namespace Vintagestory.API.Config
{
    /// <summary>Translations by key; with no language files loaded a key stands for itself.</summary>
    public static partial class Lang
    {
        public static readonly Dictionary<string, string> Translations = new();
        public static string Get(string key, params object[] args) => string.Format(Translations.GetValueOrDefault(key, key), args);
    }
}
