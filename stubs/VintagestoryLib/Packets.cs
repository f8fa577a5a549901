/*
 * Stand-in for the game's network packets (global namespace, as the game's generated packet code
 * has them): only the packets and fields the client handles.
 */
public partial class Packet_Server
{
    public int Id;
    public Packet_UnloadServerChunk UnloadChunk;
    public Packet_ServerChunk Chunk;
}

public static partial class Packet_ServerIdEnum
{
    public const int LevelFinalize = 21, UnloadChunk = 11, Chunk = 10;
}

public partial class Packet_ServerChunk { public int X, Y, Z; public int[] Blocks; }

public partial class Packet_UnloadServerChunk { public int[] X = [], Y = [], Z = []; }

public partial class Packet_PlayerMode
{
    public int GameMode, ViewDistance, FreeMovePlaneLock;
    public float MoveSpeed, PickingRange;
    public bool FreeMove, NoClip, AreaSelectionMode;
}
