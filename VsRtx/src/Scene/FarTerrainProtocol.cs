/*
 * Defines the protobuf messages that carry far terrain between server and client. A hello message
 * tells the client whether sampling is available, and why not when it isn't, along with the region
 * and grid geometry, the world height, the sea level and a sampler tag. A watch message names the
 * area the client wants, and each region message carries one region's packed body as raw bytes. A
 * probe request and reply pair serves diagnostics. Each message is only a bag of properties, so
 * the ProtoMember numbers alone define what the bytes mean.
 */
using ProtoBuf;
using System;

namespace VsRtx.Scene;

/// <summary>
/// The far-terrain protocol. These packets travel as VS packets do:
/// protobuf, carried by ServerNetworkChannel / ClientNetworkChannel.
///
/// Why protobuf: the packet is produced and consumed by code we own, the
/// channel type system already guarantees both ends speak one type, and here
/// the bytes are the need -- a region body is a large block of binary data.
/// </summary>
[ProtoContract]
public sealed class FarTerrainHello
{
    // Explicit numbers, from member 1, on every contract in this file.
    // protobuf-net's implicit numbering takes them from alphabetical order and
    // is therefore lossy: add a member whose name sorts earlier and every
    // existing number shifts, silently, and a client and server built at
    // different times then disagree about what a packet means. Numbering is the
    // wire format -- pin it.

    [ProtoMember(1)] public bool Available { get; set; }
    /// <summary>
    /// Reason sits second in source order but is member 6, since position on the wire follows the
    /// number and not the order of declaration; the empty initialiser keeps it non-null when no
    /// reason is set.
    /// </summary>
    [ProtoMember(6)] public string Reason { get; set; } = "";
    /// <summary>
    /// The region and grid sizes here must match what the server used to pack each region's Body,
    /// because the client reads those bodies with them.
    /// </summary>
    [ProtoMember(2)] public int RegionSize { get; set; }
    [ProtoMember(3)] public int GridSize { get; set; }
    [ProtoMember(4)] public int MapSizeY { get; set; }
    [ProtoMember(5)] public int SeaLevel { get; set; }
    [ProtoMember(7)] public string SamplerTag { get; set; } = "";
}

/// <summary>
/// The client's request for which area to stream: a centre point plus a reach counted in regions.
/// </summary>
[ProtoContract]
public sealed class FarTerrainWatch
{
    /// <summary>Where the watch region is, and how far it reaches.</summary>
    [ProtoMember(1)] public int CentreX { get; set; }
    [ProtoMember(2)] public int CentreZ { get; set; }
    [ProtoMember(3)] public int RadiusRegions { get; set; }
}

/// <summary>
/// One region's data, keyed by its region coordinates; Body starts as an empty array rather than
/// null, so a region message that has no body still reads as zero bytes.
/// </summary>
[ProtoContract]
public sealed class FarTerrainRegionPacket
{
    [ProtoMember(1)] public int RegionX { get; set; }
    [ProtoMember(2)] public int RegionZ { get; set; }
    [ProtoMember(3)] public byte[] Body { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// Asks for a diagnostic sample at one column, with a radius that sets how wide the comparison area
/// is.
/// </summary>
[ProtoContract]
public sealed class FarTerrainProbeRequest
{
    [ProtoMember(1)] public int X { get; set; }
    [ProtoMember(2)] public int Z { get; set; }
    [ProtoMember(3)] public int CompareRadius { get; set; }
}

/// <summary>
/// The probe reply, grouped by prefix: Sampled values come from the sampler at X, Z, World values
/// from the loaded world, Compare values are error statistics over the requested radius, and
/// Regions and timing fields are bake counters, with the geometry and tag echoed from the hello.
/// </summary>
[ProtoContract]
public sealed class FarTerrainProbeReply
{
    [ProtoMember(1)] public bool Available { get; set; }
    [ProtoMember(2)] public string Message { get; set; } = "";
    [ProtoMember(3)] public int X { get; set; }
    [ProtoMember(4)] public int Z { get; set; }
    [ProtoMember(5)] public int SampledHeight { get; set; }
    [ProtoMember(6)] public int SampledClimateColour { get; set; }
    [ProtoMember(7)] public float SampledRainfall { get; set; }
    [ProtoMember(8)] public float SampledTemperature { get; set; }
    [ProtoMember(9)] public float SampledTemperatureCelsius { get; set; }
    [ProtoMember(10)] public float SampledForestDensity { get; set; }
    [ProtoMember(11)] public float SampledShrubDensity { get; set; }
    [ProtoMember(12)] public bool WorldLoaded { get; set; }
    [ProtoMember(13)] public int WorldHeight { get; set; }
    [ProtoMember(14)] public float WorldRainfall { get; set; }
    [ProtoMember(15)] public float WorldTemperatureCelsius { get; set; }
    [ProtoMember(16)] public float WorldForestDensity { get; set; }
    [ProtoMember(17)] public float WorldShrubDensity { get; set; }
    [ProtoMember(18)] public int CompareCount { get; set; }
    [ProtoMember(19)] public float CompareMeanAbsError { get; set; }
    [ProtoMember(20)] public int CompareMaxAbsError { get; set; }
    [ProtoMember(21)] public float CompareWithinOne { get; set; }
    [ProtoMember(22)] public float CompareWithinThree { get; set; }
    [ProtoMember(23)] public float CompareMeanSignedError { get; set; }
    [ProtoMember(24)] public int CompareMillis { get; set; }
    [ProtoMember(25)] public int RegionsSampled { get; set; }
    [ProtoMember(26)] public int RegionsFromCache { get; set; }
    [ProtoMember(27)] public int RegionsQueued { get; set; }
    [ProtoMember(28)] public int LastRegionMillis { get; set; }
    [ProtoMember(29)] public float MeanRegionMillis { get; set; }
    [ProtoMember(30)] public int GridSize { get; set; }
    [ProtoMember(31)] public int RegionSize { get; set; }
    [ProtoMember(32)] public string SamplerTag { get; set; } = "";
    [ProtoMember(33)] public int LastRegionBytes { get; set; }
}
