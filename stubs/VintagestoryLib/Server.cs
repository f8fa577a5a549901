/*
 * Stand-in for the game engine's server side (Vintagestory.Server): the server's main-thread task
 * queue and the system that loads or generates chunk columns on its own thread. Patch.cs edits the
 * chunk thread's interval, queue pass and column loading, so those keep the shapes it checks.
 */
namespace Vintagestory.Server;

/// <summary>A chunk column asked for by a player, with its chunks once generated.</summary>
public partial class ChunkColumnLoadRequest(int chunkX, int chunkZ)
{
    public int chunkX = chunkX, chunkZ = chunkZ;
    public int[][] Chunks;
    public bool Disposed;
    /// <summary>Run on the main thread once the column is loaded.</summary>
    public Action OnLoaded;
}

/// <summary>The server: its columns and the tasks queued for its main thread.</summary>
public partial class ServerMain
{
    readonly Queue<Action> mainThreadTasks = new();
    public readonly Dictionary<(int X, int Z), ChunkColumnLoadRequest> LoadedColumns = new();
    public int additionalWorldGenThreadsCount, MapChunksY = 8;
    public volatile bool Stopping;

    public void EnqueueMainThreadTask(Action task)
    {
        lock (mainThreadTasks) mainThreadTasks.Enqueue(task);
    }

    public void ProcessMainThreadTasks()
    {
        while (true)
        {
            Action task;
            lock (mainThreadTasks) if (!mainThreadTasks.TryDequeue(out task)) return;
            task();
        }
    }
}

public abstract partial class ServerSystem(ServerMain server)
{
    protected ServerMain server = server;
}

/// <summary>Loads or generates requested chunk columns on the chunk thread, finishing each on the main thread.</summary>
public partial class ServerSystemSupplyChunks(ServerMain server) : ServerSystem(server)
{
    readonly Queue<ChunkColumnLoadRequest> requestedChunkColumns = new();
    Thread chunkthread;

    public void RequestColumn(int chunkX, int chunkZ, Action onLoaded = null)
    {
        lock (requestedChunkColumns) requestedChunkColumns.Enqueue(new ChunkColumnLoadRequest(chunkX, chunkZ) { OnLoaded = onLoaded });
    }

    /// <summary>Starts the chunk thread, which ticks until the server stops.</summary>
    public void StartChunkThread()
    {
        chunkthread = new Thread(() =>
        {
            while (!server.Stopping)
            {
                OnSeparateThreadTick();
                Thread.Sleep(GetUpdateInterval());
            }
        }) { IsBackground = true, Name = "chunkthread" };
        chunkthread.Start();
    }

    /// <summary>More world generation threads leave this thread less to do, so it ticks faster.</summary>
    int GetUpdateInterval() => Math.Max(1, 10 - server.additionalWorldGenThreadsCount);

    public void OnSeparateThreadTick() => tryLoadOrGenerateChunkColumnsInQueue();

    void tryLoadOrGenerateChunkColumnsInQueue()
    {
        while (true)
        {
            ChunkColumnLoadRequest request;
            lock (requestedChunkColumns) if (!requestedChunkColumns.TryDequeue(out request)) return;
            loadOrGenerateChunkColumn_OnChunkThread(request, server.MapChunksY);
        }
    }

    /// <summary>Generates the column's chunks: stone below half height, air above.</summary>
    bool loadOrGenerateChunkColumn_OnChunkThread(ChunkColumnLoadRequest chunkRequest, int mapChunksY)
    {
        if (chunkRequest.Disposed) return false;
        chunkRequest.Chunks = new int[mapChunksY][];
        for (int y = 0; y < mapChunksY; y++) chunkRequest.Chunks[y] = Enumerable.Repeat(y < mapChunksY / 2 ? 1 : 0, 32 * 32 * 32).ToArray();
        server.EnqueueMainThreadTask(() => mainThreadLoadChunkColumn(chunkRequest));
        return true;
    }

    /// <summary>Makes a generated column part of the world.</summary>
    internal void mainThreadLoadChunkColumn(ChunkColumnLoadRequest chunkRequest)
    {
        if (chunkRequest.Disposed) return;
        server.LoadedColumns[(chunkRequest.chunkX, chunkRequest.chunkZ)] = chunkRequest;
        chunkRequest.OnLoaded?.Invoke();
    }
}
