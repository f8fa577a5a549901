/*
 * Walks the client's per-stage renderer lists for the opaque and order-independent transparency
 * stages, and yields each renderer found there, lazily and in list order.
 */
namespace VsRtx.Scene;

using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;

/// The in-world renderers, for the time preview.
internal static class SceneRenderers
{
	/// The renderers the client has on the opaque and order-independent transparency stages. If
	/// the handlers aren't there the game is different, and nothing is returned.
	public static IEnumerable<IRenderer> InWorldStages(ICoreClientAPI api)
	{
		if (api.World is not ClientMain c || c.eventManager?.renderersByStage is not { } byStage) yield break;
		foreach (EnumRenderStage stage in new[] { EnumRenderStage.Opaque, EnumRenderStage.OIT })
		{
			List<RenderHandler>? handlers = (int)stage < byStage.Length ? byStage[(int)stage] : null;
			if (handlers is null) continue;
			// The count is checked again at each step because the iterator pauses at every yield,
			// and the list may have shrunk in the meantime. Null handlers and null renderers are
			// skipped.
			for (int i = 0; i < handlers.Count; i++) if (i < handlers.Count && handlers[i]?.Renderer is { } r) yield return r;
		}
	}
}
