/*
 * Pairs an availability flag with its reason: Yes has an empty reason, and No builds an
 * unavailable value with the given one.
 */
namespace VsRtx.Settings;

/// <summary>Whether something is available, and the reason when it is not.</summary>
public readonly record struct Availability(bool Available, string Reason)
{
    public static Availability Yes { get; } = new(true, string.Empty);

    public static Availability No(string reason) => new(false, reason);
}
