/*
 * Carries a supported flag with its reason; Yes holds an empty reason, No supplies one.
 */
namespace VsRtx.Settings;

/// <summary>Whether this machine is supported, and if not, why.</summary>
public sealed record MachineSupport(bool Supported, string Reason)
{
    public static MachineSupport No(string reason) => new(false, reason);
    public static MachineSupport Yes { get; } = new(true, string.Empty);
}
