/*
 * The ledger's reading of one generation out of a collection's figures: its size and its free
 * space after that collection. The runtime lists generations 0 to 2, then the large and pinned
 * object heaps as 3 and 4; a generation the runtime does not list reads as 0.
 */
namespace VsRtx.Scene;

internal sealed partial class RamLedger
{
    static long SizeAfter(GCMemoryInfo full, int generation)
        => (uint)generation < (uint)full.GenerationInfo.Length ? full.GenerationInfo[generation].SizeAfterBytes : 0;

    static long FreeAfter(GCMemoryInfo full, int generation)
        => (uint)generation < (uint)full.GenerationInfo.Length ? full.GenerationInfo[generation].FragmentationAfterBytes : 0;
}
