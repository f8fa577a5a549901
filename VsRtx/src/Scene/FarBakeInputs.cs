using System;
using System.Collections.Generic;

namespace VsRtx.Scene;

/// <summary>
/// What a far terrain bake needs besides the columns: one look per palette entry, the tint lookup,
/// the colours of soil and rock faces, how sides are shaded, and whether walls are terraced.
/// </summary>
public sealed record FarBakeInputs(
    IReadOnlyList<FarLook> Looks,
    Func<int, int, FarRgb> Tint,
    FarRgb SoilFace,
    FarRgb RockFace,
    FarFaces Faces = FarFaces.Vanilla,
    bool Staircase = true);
