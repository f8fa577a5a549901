/*
 * Records, once per opaque render pass, where the player's camera is and where their eyes are.
 * Capture reads the player entity, stores a copy of the camera position as Origin and computes Eye
 * from it, then increments Serial so a reader can tell that a new capture happened. When there is
 * no player entity, nothing changes.
 */
using VintagestoryApi = Vintagestory.API;
using ClientApi = Vintagestory.API.Client;

namespace VsRtx.Scene;

/// <summary>
/// Where the player stands and looks from, captured each frame for the
/// renderer.
///
/// Captured at RenderStage.Opaque.
/// </summary>
internal sealed class FrameSnapshot : ClientApi.IRenderer, IDisposable
{
    private readonly ClientApi.ICoreClientAPI api;
    private readonly ViewFov fieldOfView;

    /// <summary>Where the camera is at the last capture.</summary>
    public VintagestoryApi.MathTools.Vec3d Origin { get; private set; } = new();

    /// <summary>Where the eyes are at the last capture.</summary>
    public VintagestoryApi.MathTools.Vec3d Eye { get; private set; } = new();

    public FrameSnapshot(ClientApi.ICoreClientAPI api)
    {
        this.api = api;
        api.Event.RegisterRenderer(this, ClientApi.EnumRenderStage.Opaque, "vsrtx-frame-snapshot");
        fieldOfView = new ViewFov(api);
    }

    /// <summary>Counts captures.</summary>
    public long Serial { get; private set; }

    public double RenderOrder => -1d;
    public int RenderRange => 0;

    public void OnRenderFrame(float deltaTime, ClientApi.EnumRenderStage stage)
    {
        Capture();
    }

    public void Capture()
    {
        // Before a player entity exists, Origin, Eye and Serial all keep their earlier values.
        VintagestoryApi.Common.EntityPlayer player = api.World.Player?.Entity;
        if (player == null)
        {
            return;
        }

        // Without a CameraPos the feet position stands in.
        VintagestoryApi.MathTools.Vec3d origin = player.CameraPos ?? player.Pos.XYZ;
        // A clone, so that later changes to the game's vector do not alter Origin.
        Origin = origin.Clone();
        Eye = EyeOf(api, player, origin);
        Serial++;
    }

    /// <summary>
    /// Where the eyes are: the camera position that the view matrix holds, or
    /// the eye height above the feet.
    /// </summary>
    private static VintagestoryApi.MathTools.Vec3d EyeOf(ClientApi.ICoreClientAPI api, VintagestoryApi.Common.EntityPlayer player, VintagestoryApi.MathTools.Vec3d feet)
    {
        // Player is known to be non-null here, because Capture has already returned if its entity
        // was missing.
        if (api.World.Player.CameraMode != ClientApi.EnumCameraMode.FirstPerson)
        {
            // Away from first person the camera's offset comes from the view
            // matrix: its translation turned back by the rotation.
            double[] camera = api.Render.CameraMatrixOrigin;
            // The matrix is column-major, so elements 12 to 14 hold the translation, and each sum
            // is one rotation column dotted with it. Example: with identity rotation and
            // translation (0, 0, -4), the result is feet.Z + 4 on Z.
            if (camera != null && camera.Length == 16)
            {
                return new VintagestoryApi.MathTools.Vec3d(
                    feet.X - (camera[0] * camera[12] + camera[1] * camera[13] + camera[2] * camera[14]),
                    feet.Y - (camera[4] * camera[12] + camera[5] * camera[13] + camera[6] * camera[14]),
                    feet.Z - (camera[8] * camera[12] + camera[9] * camera[13] + camera[10] * camera[14]));
            }
        }

        // First person, or no matrix: the eyes sit LocalEyePos from the feet.
        return new VintagestoryApi.MathTools.Vec3d(
            feet.X + player.LocalEyePos.X,
            feet.Y + player.LocalEyePos.Y,
            feet.Z + player.LocalEyePos.Z);
    }

    /// <summary>
    /// Also disposes the field-of-view helper created in the constructor.
    /// </summary>
    public void Dispose()
    {
        api.Event.UnregisterRenderer(this, ClientApi.EnumRenderStage.Opaque);
        fieldOfView.Dispose();
    }
}
