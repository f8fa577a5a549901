/*
 * Turns a composite texture location into its parts, rotation and opacity, and returns null rather
 * than throwing for a malformed name. Parse takes the opacity suffix and then the rotation suffix
 * off the end, then splits the rest on '++'. The first part is the base, and its domain is
 * inherited by later unqualified overlays. For example 'mod:a++0~b@90' gives rotation 90, base (0,
 * mod, a) and overlay (0, mod, b).
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VsRtx.Capture;

/// <summary>One texture of a composite name. An unqualified path takes the base's domain.</summary>
public readonly record struct CompositePart(int BlendMode, string Domain, string Path);

/// <summary>
/// Parses a composite texture name: parts joined by '++', each overlay led by its blend
/// mode and '~', with an optional '@' rotation and an opacity suffix.
/// </summary>
public sealed class CompositeName
{
    /// <summary>Separates the opacity suffix (U+00E5); without it the texture is fully opaque.</summary>
    public const char AlphaSeparator = (char)0xE5;

    private CompositeName(IReadOnlyList<CompositePart> parts, int rotation, int alpha)
    {
        Parts = parts; Rotation = rotation; Alpha = alpha;
    }

    /// <summary>Base first, then each overlay in the order written.</summary>
    public IReadOnlyList<CompositePart> Parts { get; }
    public int Rotation { get; }
    public int Alpha { get; }
    /// <summary>A single part without rotation or opacity is a plain texture.</summary>
    public bool IsComposite => Parts.Count > 1 || Rotation != 0 || Alpha != 255;

    public static CompositeName Parse(string location)
    {
        if (string.IsNullOrEmpty(location)) return null;
        string text = location; int alpha = 255, rotation = 0;
        // Opacity is stripped before rotation, so when both are written the rotation must come
        // before the opacity suffix.
        if (TakeTrailingNumber(ref text, AlphaSeparator, out int alphaValue)) alpha = alphaValue;
        if (TakeTrailingNumber(ref text, '@', out int rotationValue)) rotation = rotationValue;
        // Opacity must lie in 0..255 and rotation be a multiple of 90 below 360.
        if (alpha is < 0 or > 255
            || rotation switch { 0 or 90 or 180 or 270 => false, _ => true }) return null;

        string[] raw = text.Split("++");
        var parts = new List<CompositePart>();
        string domain = "game";
        for (int partIndex = 0; partIndex < raw.Length; partIndex++)
        {
            string partText = raw[partIndex];
            // Every part after the first leads with its blend mode and a tilde.
            int blendMode = 0;
            // The blend mode must be plain digits before the first tilde. A missing or leading
            // tilde or a non-numeric mode rejects the whole name.
            if (partIndex > 0)
            {
                int blendTilde = partText.IndexOf('~', StringComparison.Ordinal);
                if (blendTilde <= 0 || !int.TryParse(partText.AsSpan(0, blendTilde),
                    NumberStyles.None, CultureInfo.InvariantCulture, out blendMode)) return null;
                partText = partText[(blendTilde + 1)..];
            }
            int colon = partText.IndexOf(':', StringComparison.Ordinal);
            // A colon at position 0 names no domain but is still dropped, so ':b' means the
            // inherited domain with path 'b'.
            string partDomain = colon > 0 ? partText[..colon] : domain;
            string path = colon < 0 ? partText : partText[(colon + 1)..];
            // A tilde left in any path, the base's included, or an empty path rejects the whole
            // name.
            if (path.Length == 0 || path.Contains('~', StringComparison.Ordinal)) return null;
            // An unqualified path in a modifier follows the base's domain.
            if (partIndex == 0) domain = partDomain;
            parts.Add(new CompositePart(blendMode, partDomain, path));
        }
        return new CompositeName(parts, rotation, alpha);
    }

    private static bool TakeTrailingNumber(ref string text, char separator, out int value)
    {
        value = 0;
        // Only the last separator counts; one followed by '++' belongs to an earlier part.
        int position = text.LastIndexOf(separator);
        // A separator at the very end, or one with '++' after it, is treated as belonging to a
        // part and left in the text.
        if (position < 0 || position == text.Length - 1 || text.IndexOf("++", position, StringComparison.Ordinal) >= 0) return false;
        // NumberStyles.None accepts digits only, so a suffix with a sign, spaces or a value too
        // large for int stays in the text as part of the path.
        if (!int.TryParse(text.AsSpan(position + 1), NumberStyles.None, CultureInfo.InvariantCulture, out value)) return false;
        text = text[..position];
        return true;
    }
}
