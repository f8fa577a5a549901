/* Stand-in for the game's API (Vintagestory.API.Config): its fixed numbers, version and runtime settings. */
namespace Vintagestory.API.Config;

/// <summary>The game's fixed numbers.</summary>
public static partial class GlobalConstants
{
    public const int ChunkSize = 32;
    public const int DimensionSizeInChunks = 1024;
    public const int GeneralChatGroup = 0;
    /// <summary>Motion is in blocks per physics step of 1/33 s: gravity adds 9.81 blocks/s² in those units.</summary>
    public const float GravityPerSecond = 9.81f / 33;
    /// <summary>The share of motion kept each physics step, in air and in water.</summary>
    public const float AirDragAlways = 0.98f, WaterDrag = 0.9f;
    public const float TooHotToTouchTemperature = 300;
}

public enum EnumWindowBorder { Resizable, Fixed, Hidden }

/// <summary>The game's version.</summary>
public static partial class GameVersion
{
    public const string ShortGameVersion = "1.22.7";
}

public static partial class RuntimeEnv
{
    /// <summary>The GUI's scale factor: 1 at the default size.</summary>
    public static float GUIScale = 1;
}
