/*
 * Finds out once, on first use of Kind, whether the engine assembly carries the hook type, and
 * reads the hook version constant beside it by reflection. The result is cached under a lock.
 * Detect also fills engineVersion, so HookVersion and Describe read Kind first to make sure
 * detection has run.
 */
using System;
using System.IO;
using System.Reflection;
using VsRtx.Settings;

namespace VsRtx.Scene;

/// <summary>
/// Whether the patched engine is what actually loaded, rather than what someone intended. The
/// common player failure is a game update overwriting VintagestoryLib.dll, which leaves the mod
/// installed and the patch silently gone.
/// </summary>
public static class EngineState
{
	/// <summary>
	/// HookState.Classify weighs the reported version against this one to choose the kind.
	/// </summary>
	internal const int ExpectedHookVersion = 12;

	private const string HooksType = "VsRtx.Engine.RtxSeams, VintagestoryLib";
	private const string VersionType = "VsRtx.Engine.RtxHookVersion";

	private static readonly object Sync = new();
	private static EngineKind? kind;
	private static int? engineVersion;

	public static EngineKind Kind
	{
		get
		{
			// The lock lets Detect run at most once across threads. An exception Detect does not
			// catch leaves kind null, so the next read tries again.
			lock (Sync) return kind ??= Detect();
		}
	}

	public static bool IsPatched => Kind == EngineKind.Patched;

	/// <summary>The version the loaded engine reports, where one exists (absent on vanilla).</summary>
	public static int? HookVersion => Kind == EngineKind.Vanilla ? null : engineVersion;

	public static string Describe()
	{
		var current = Kind;
		var version = engineVersion?.ToString(System.Globalization.CultureInfo.InvariantCulture)
			?? "none";
		// Any kind other than vanilla or patched is described as a version mismatch.
		return current switch
		{
			EngineKind.Vanilla => "the game's own engine (no hooks)",
			EngineKind.Patched => $"patched, hook version {version}",
			_ => $"patched, but with hook version {version} where this mod needs {ExpectedHookVersion}"
		};
	}

	private static EngineKind Detect()
	{
		try
		{
			var type = Type.GetType(HooksType, throwOnError: false);
			if (type is null) return EngineKind.Vanilla;
			// Read RtxHookVersion.Version off whichever assembly the type came from rather than
			// assuming the loaded one, so this works from the mod's own context too.
			var versionType = type.Assembly.GetType(VersionType, throwOnError: false);
			var field = versionType?.GetField("Version",
				BindingFlags.Public | BindingFlags.Static);
			// A missing type or field gives null. A field that is not a constant makes
			// GetRawConstantValue throw InvalidOperationException, which the catch below reports
			// as vanilla.
			engineVersion = field?.GetRawConstantValue() as int?;
			return HookState.Classify(true, engineVersion, ExpectedHookVersion);
		}
		catch (Exception exception) when (exception is FileNotFoundException or
			FileLoadException or BadImageFormatException or TypeLoadException or
			ArgumentException or NotSupportedException or InvalidOperationException)
		{
			// Only the load and version-read failures mean "not patched" — everything else is a
			// genuine fault and must surface rather than be misreported as a vanilla engine.
			return EngineKind.Vanilla;
		}
	}
}
