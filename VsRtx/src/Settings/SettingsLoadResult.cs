/*
 * What reading the settings file gave: the settings to use, and what the reader has to say about
 * the file, one sentence each.
 */
namespace VsRtx.Settings;

/// <summary>The settings read from disk, always usable, and the problems met on the way.</summary>
public sealed record SettingsLoadResult(RtxSettings Settings, IReadOnlyList<string> Messages);
