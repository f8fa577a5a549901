/*
 * Decides whether VSPT can run by checking four things in a fixed order: the operating system, the
 * card maker, the card model and the driver version. The first check that fails ends the search
 * and returns its message, which names what was found when that is known. Evaluate is the entry
 * point and calls TryParseDriver, which reads the driver number out of the GL version text. Every
 * method is static and works only on its arguments.
 */
using System;
using System.Text.RegularExpressions;

namespace VsRtx.Settings;

/// <summary>
/// Works out whether this computer can run VSPT.
///
/// VSPT only works with NVIDIA RTX graphics cards and their driver. This
/// class decides that from information the game has already gathered, with no
/// graphics-card access of its own.
/// </summary>
public static partial class MachineCheck
{
    /// <summary>
    /// The lowest driver VSPT works with.
    /// </summary>
    public static readonly Version MinimumDriver = new(535, 68);

    /// <summary>
    /// Decides whether this computer can run VSPT from the graphics details the
    /// game has already gathered. <paramref name="windowsOrLinux"/> should be true,
    /// and the later checks are skipped when a detail is not known, so an unusual
    /// system is not switched off by something the game could not tell us.
    /// </summary>
    public static MachineSupport Evaluate(
        bool windowsOrLinux, string vendor, string renderer, string glVersion)
    {
        // This is checked first, so on any other system no graphics detail is looked at.
        if (!windowsOrLinux) return MachineSupport.No(Tr.Get("VSPT needs Windows or Linux."));

        bool vendorKnown = !string.IsNullOrWhiteSpace(vendor);
        bool rendererKnown = !string.IsNullOrWhiteSpace(renderer);

        // Any vendor text containing NVIDIA, in any letter case, passes. Because this runs before
        // the model check, a card from another maker gets this message rather than the model
        // message.
        if (vendorKnown && !vendor.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
        {
            // When the renderer name is blank, the message leaves out which card was found.
            return MachineSupport.No(rendererKnown
                ? Tr.Format("VSPT needs an NVIDIA GeForce RTX graphics card, and this computer has {0}.", renderer.Trim())
                : Tr.Get("VSPT needs an NVIDIA GeForce RTX graphics card."));
        }

        // Only the text RTX is looked for. For example, "NVIDIA GeForce RTX 3080" passes, while
        // "NVIDIA GeForce GTX 1080" is stopped here.
        if (rendererKnown && !renderer.Contains("RTX", StringComparison.OrdinalIgnoreCase))
        {
            return MachineSupport.No(Tr.Format(
                "VSPT needs an NVIDIA GeForce RTX graphics card, and this computer has {0}.", renderer.Trim()));
        }

        // A missing or unreadable version passes this check. Version compares Major first, then
        // Minor, so 535.54 fails while 535.68 and 551.23 pass.
        if (TryParseDriver(glVersion, out var driver) && driver < MinimumDriver)
        {
            return MachineSupport.No(Tr.Format(
                "VSPT needs NVIDIA driver {0}.{1} or newer, and this computer has {2}.{3}. Update the driver to use it.",
                MinimumDriver.Major, MinimumDriver.Minor, driver.Major, driver.Minor));
        }

        return MachineSupport.Yes;
    }

    /// <summary>
    /// Pulls the driver version out of the reported GL version, or reports that
    /// it could not, so that an unusual system is not judged on information that
    /// is not there.
    /// </summary>
    public static bool TryParseDriver(string glVersion, out Version driver)
    {
        // The out value has to be set on every path, so callers see 0.0 whenever false is
        // returned.
        driver = new Version(0, 0);
        if (string.IsNullOrEmpty(glVersion)) return false;

        var match = DriverPattern().Match(glVersion);
        if (!match.Success) return false;

        // Each group holds one to four digits, so int.Parse cannot overflow. For example, "4.5.0
        // NVIDIA 551.23" gives Major 551 and Minor 23.
        driver = new Version(
            int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
            int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
        return true;
    }

    // "NVIDIA 551.23" appears inside the full GL version, for example
    // "4.5.0 NVIDIA 551.23", so this is deliberately not anchored to the end of
    // the string.
    [GeneratedRegex(@"NVIDIA\s+(\d{1,4})\.(\d{1,4})", RegexOptions.CultureInvariant)]
    private static partial Regex DriverPattern();
}
