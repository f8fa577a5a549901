/*
 * The bulbs of the Jonas lamps whose lit faces get a light of their own.
 */
namespace VsRtx.Capture;

/// <summary>Which bulb a cell holds; None is no bulb.</summary>
public enum JonasLampKind { None = 0, Luminescent = 1, Gas = 2, Spark = 3 }
