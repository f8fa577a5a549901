namespace VsRtx.Capture;

/// <summary>
/// One material collection, and the root its files may be read from.
///
/// <para>A collection's files are addressed relative to the root that holds them
/// (<c>blocktypes/wood/bark/fir.json</c>), not relative to the game's <c>assets/</c> folder,
/// and two collections are free to carry files at the same relative path.</para>
///
/// <para><paramref name="AssetsFolder"/> is the collection's <c>assets</c> folder on disk.</para>
/// </summary>
public sealed record MaterialOrigin(string Name, string AssetsFolder, string? Domain = null);

/// <summary>
/// How many of a map's material files a collection accounts for.
/// </summary>
public sealed record MaterialOriginSummary(MaterialOrigin Origin, int Layer, int Maps, int RuleFiles, int Pictures);
