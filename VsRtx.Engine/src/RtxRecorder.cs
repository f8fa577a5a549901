namespace VsRtx.Engine;

/// <summary>
/// The optional sink the render pipeline reports draws, line widths and
/// silent renderers to.
/// </summary>
public static class RtxRecorder
{
    /// <summary>
    /// The instrumentation sink, used wherever the render pipeline needs to
    /// record.
    /// </summary>
    public static IRtxDrawRecorder? Sink;

    /// <summary>
    /// True while a sink is installed.
    /// </summary>
    public static bool WantsMeshes => Sink is not null;
}
