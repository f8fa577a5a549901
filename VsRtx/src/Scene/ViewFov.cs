/*
 * Runs in the opaque stage and reads the vertical field of view from the current projection each
 * frame. It keeps that value and the zoom flag in static fields, which the static accessors expose
 * to the rest of the mod; the constructor and Dispose both reset them.
 */
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;

namespace VsRtx.Scene;

// The vertical field of view of the last drawn frame, read off its projection matrix in the
// opaque stage, and whether the player is zoomed: that field narrower than the camera's own.
internal sealed class ViewFov : IRenderer, IDisposable
{
    // The vertical field of the last drawn frame, in degrees, from its projection's scale
    // of the view. 0 before the first frame.
    static float degrees;

    // Whether the last frame's field is narrower than the camera's own.
    static bool zoomed;

    readonly ICoreClientAPI api;

    public ViewFov(ICoreClientAPI api)
    {
        this.api = api;
        degrees = 0;
        zoomed = false;
        api.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "vsrtx-view-fov");
    }

    public double RenderOrder => 0.36;
    public int RenderRange => 0;

    // Last frame's vertical field, in degrees. The game's setting before its first frame.
    public static float VerticalDegrees(ICoreClientAPI api) => degrees > 0 ? degrees : api.Settings.Int["fieldOfView"];

    public static bool Zoomed => zoomed;

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        float[] projection = api.Render.CurrentProjectionMatrix;
        // Element 5 is the vertical scale f = cot(fov/2); for example, f = 1.732 gives
        // 2·atan(0.577) = 60°.
        float scale = projection[5];
        // Element 11 is −1 in an OpenGL perspective projection and 0 in an orthographic one, so
        // anything else is skipped, as is a non-positive or non-finite scale.
        if (projection[11] >= 0 || scale <= 0 || !float.IsFinite(scale))
        {
            return;
        }

        // vertical field from the projection's vertical scale, 2 atan(1/f)
        degrees = 2 * MathF.Atan(1 / scale) * 180 / MathF.PI;

        // the camera's own field, in degrees
        float cameraDegrees = api.World is ClientMain main ? main.MainCamera.Fov * 180 / MathF.PI : 0;
        // With a 1% margin and a 70° camera, zoom starts below 69.3°. A world that is not a
        // ClientMain gives 0 and never counts as zoomed.
        zoomed = cameraDegrees > 0 && degrees < 0.99f * cameraDegrees;
    }

    public void Dispose()
    {
        api.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
        degrees = 0;
        zoomed = false;
    }
}
