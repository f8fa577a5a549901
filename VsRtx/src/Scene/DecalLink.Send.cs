/*
 * The send half of DecalLink: hands the first count entries of the list to the native tracer. A
 * core without the export is said once and then left alone: Collect stops, as at a reflection
 * mismatch.
 */
namespace VsRtx.Scene;

internal sealed partial class DecalLink
{
    /// <summary>True when the tracer took the list.</summary>
    private unsafe bool Send(nint live, int count)
    {
        try
        {
            fixed (DecalNative.BlockDamage* first = this.list)
            {
                return DecalNative.SetBlockDamage(live, first, count) == 1;
            }
        }
        catch (EntryPointNotFoundException)
        {
            this.stopped = true;
            if (!this.unsupportedLogged)
            {
                this.unsupportedLogged = true;
                this.api.Logger.Warning(LogPrefix + "Cracks: vspt_native.dll is older than this mod and draws no cracks. Deploy them together.");
            }
            return false;
        }
    }
}
