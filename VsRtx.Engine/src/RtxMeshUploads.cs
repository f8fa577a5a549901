/*
 * Publishes every single-mesh upload to subscribers of Uploaded; callers test Wanted before
 * preparing anything and then call RaiseUploaded.
 */
using Vintagestory.API.Client;

namespace VsRtx.Engine;

/// <summary>
/// Tells listeners about each single mesh the client uploads. Nothing changes
/// on the game's own path while no one subscribes.
/// </summary>
public static class RtxMeshUploads
{
    /// <summary>
    /// Raised with the uploaded mesh's reference and its data.
    /// </summary>
    public static event RtxSingleMeshUploadedHandler? Uploaded;

    /// <summary>
    /// Whether anyone is listening, which is the gate the uploader checks
    /// before building anything for the event.
    /// </summary>
    public static bool Wanted => Uploaded is not null;

    internal static void RaiseUploaded(MeshRef meshRef, MeshData data)
    {
        // With no subscribers the null-conditional invoke does nothing.
        Uploaded?.Invoke(meshRef, data);
    }
}
