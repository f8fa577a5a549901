/*
 * Holds the counters and agreement scores that a material bake fills in, plus a list of the
 * problem messages it collects.
 */
using System.Collections.Generic;

namespace VsRtx.Capture;

/// <summary>
/// What the material bake found.
/// </summary>
public sealed class MaterialBakeReport
{
    public int Entries { get; set; }
    public int WithNormalMap { get; set; }
    public int WithSurfaceMap { get; set; }
    public int WithBaseOverride { get; set; }
    public int Emitters { get; set; }
    public int MetalByPath { get; set; }
    public int CompositeNames { get; set; }
    public int CompositesAuthored { get; set; }
    public int CompositesRecoloured { get; set; }
    public int OverlaysWithoutImage { get; set; }

    /// <summary>
    /// Both scores stay null until assigned, and each has a matching sample count below.
    /// </summary>
    public double? AtlasAgreement { get; set; }
    public double? CompositeAgreement { get; set; }
    public int CompositeAgreementSamples { get; set; }
    public int AtlasAgreementSamples { get; set; }

    /// <summary>
    /// Created once and get-only, so the list is appended to but never replaced.
    /// </summary>
    public List<string> Problems { get; } = new();
}
