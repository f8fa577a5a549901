/*
 * With VS_RTX_GL_ERRORS=1, reads the GL error flag at the end of every render stage and logs each
 * error with the stage it showed up in (and a count, after the first few), so a GL fault caused by
 * the traced view's passes can be told from the game's own. GL errors are sticky until read, so a
 * renderer at the end of each stage catches all of that stage's.
 */
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;

namespace VsRtx.Scene;

/// <summary>Logs GL errors stage by stage, when asked.</summary>
internal sealed class GlErrorTrace : IRenderer
{
    static readonly EnumRenderStage[] Stages =
    [
        EnumRenderStage.Before, EnumRenderStage.Opaque, EnumRenderStage.OIT, EnumRenderStage.AfterOIT,
        EnumRenderStage.AfterPostProcessing, EnumRenderStage.AfterBlit, EnumRenderStage.AfterFinalComposition,
        EnumRenderStage.Ortho, EnumRenderStage.Done,
    ];

    readonly ICoreClientAPI api;
    readonly Dictionary<(EnumRenderStage, ErrorCode), int> seen = [];

    GlErrorTrace(ICoreClientAPI api) => this.api = api;

    public static void StartIfAsked(ICoreClientAPI api)
    {
        if (Environment.GetEnvironmentVariable("VS_RTX_GL_ERRORS") != "1") return;
        var trace = new GlErrorTrace(api);
        foreach (var stage in Stages) api.Event.RegisterRenderer(trace, stage, "vsrtx-gl-errors");
        api.Logger.Notification("[vspt] GL error trace on (VS_RTX_GL_ERRORS=1).");
    }

    /// <summary>Last in each stage.</summary>
    public double RenderOrder => 9.9;

    public int RenderRange => 0;

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        // A bounded loop: a lost context keeps answering errors.
        for (var i = 0; i < 8; i++)
        {
            var error = GL.GetError();
            if (error == ErrorCode.NoError) return;
            var count = seen[(stage, error)] = seen.GetValueOrDefault((stage, error)) + 1;
            // Each kind is logged on its first three and then every thousandth showing.
            if (count <= 3 || count % 1000 == 0)
                api.Logger.Warning($"[vspt] GL error {error} in stage {stage} ({count} so far).");
        }
    }

    public void Dispose() { }
}
