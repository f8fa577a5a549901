/*
 * Looks up translations keyed by English text in one JSON table per locale. Tables are loaded
 * lazily through Source and cached in Loaded under the lower-cased locale code. Table uses the
 * explicit Locale or the game's current one, and gives the empty table for English or no locale,
 * so Get returns its input unchanged. Format runs the translated template through
 * invariant-culture formatting. Reload clears the cache so the next lookup reads the tables again.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Vintagestory.API.Config;

namespace VsRtx.Settings;

/// <summary>Translated interface strings, keyed by their English text and loaded per locale.</summary>
public static class Tr
{
    /// <summary>The locale to translate into; null reads the game's current locale on each lookup.</summary>
    public static string Locale { get; set; }

    /// <summary>Opens a locale's table: the embedded lang/code.json resource by default.</summary>
    public static Func<string, Stream> Source { get; set; } = code =>
        typeof(Tr).Assembly.GetManifestResourceStream($"lang/{code}.json");

    /// <summary>English passes through; unknown strings, and anything missing from a language's table, do too.</summary>
    public static string Get(string english)
    {
        ArgumentNullException.ThrowIfNull(english);
        var table = Table();
        return table.Count == 0 || !table.TryGetValue(english, out var translated) || string.IsNullOrEmpty(translated)
            ? english
            : translated;
    }

    /// <summary>Placeholders are English's: a translation whose own don't fit falls back to the English template rather than throwing.</summary>
    public static string Format(string english, params object[] args)
    {
        var template = Get(english);
        try
        {
            // When the English template itself fails to format, the exception filter does not
            // match and the FormatException propagates to the caller.
            return string.Format(CultureInfo.InvariantCulture, template, args);
        }
        catch (FormatException) when (!ReferenceEquals(template, english))
        {
            return string.Format(CultureInfo.InvariantCulture, english, args);
        }
    }

    /// <summary>Marks a string that is never translated; returns it unchanged.</summary>
    public static string Mark(string english) => english;

    /// <summary>
    /// The next lookup then calls Read again, picking up a changed Source or resource.
    /// </summary>
    public static void Reload() => Loaded.Clear();

    /// <summary>The game's chosen language.</summary>
    private static void ReadGameLocale(ref string locale) => locale = Lang.CurrentLocale;

    private static readonly IReadOnlyDictionary<string, string> Empty =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// GetOrAdd may run Read more than once when threads race on the same locale, but only one
    /// result is kept.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> Loaded = new(StringComparer.Ordinal);

    private static IReadOnlyDictionary<string, string> Table()
    {
        var locale = Locale;
        if (locale is null)
        {
            ReadGameLocale(ref locale);
        }

        // The English check ignores case, so "EN" also returns the empty table without loading
        // anything.
        return string.IsNullOrEmpty(locale) || locale.Equals("en", StringComparison.OrdinalIgnoreCase)
            ? Empty
            : Loaded.GetOrAdd(locale.ToLowerInvariant(), Read);
    }

    private static IReadOnlyDictionary<string, string> Read(string code)
    {
        try
        {
            using var stream = Source(code);
            // A missing resource or a JSON null yields the empty table; otherwise the result is
            // copied into an ordinal-keyed dictionary.
            return stream is null
                ? Empty
                : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) is { } dict
                    ? new Dictionary<string, string>(dict, StringComparer.Ordinal)
                    : Empty;
        }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException)
        {
            // An unreadable or malformed table is cached as empty like any other result, so that
            // locale stays English until Reload.
            return Empty;
        }
    }
}
