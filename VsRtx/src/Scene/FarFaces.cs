/*
 * How the far terrain's baked faces are shaded, chosen by the settings (FarTerrainFaces) or the
 * farfaces chat subcommand, which parses these names case-insensitively.
 */
namespace VsRtx.Scene;

/// <summary>The far terrain's face shading.</summary>
public enum FarFaces
{
    /// <summary>The game's fixed shade per facing, baked in.</summary>
    Vanilla,
    /// <summary>Each face's normal, lit by the sun in the tracer.</summary>
    Lit,
    /// <summary>No shading.</summary>
    Plain,
}
