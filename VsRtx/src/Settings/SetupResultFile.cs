/*
 * Reads back the JSON result that setup writes, decides whether it is newer than the last one
 * shown, and turns it into a chat line. Parse comes first, and IsNewerThan and Line are then
 * called on a non-null result.
 */
using System.Globalization;
using System.Text.Json;

namespace VsRtx.Settings;

// What setup reports back, as a file.
public sealed record SetupResultFile(
    string Time,
    bool Ok,
    string Message,
    IReadOnlyList<string> Fetched,
    bool Patched)
{
    public const string FileName = "setup-result.json";

    /// <summary>
    /// Case-insensitive property names let the file use camelCase or PascalCase keys.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static string SuccessLine => Tr.Get("VSPT is set up. F8 switches the path traced view.");

    // Null when the text is not a result, so it reads as silence rather than an error.
    public static SetupResultFile Parse(string json)
    {
        try
        {
            var result = JsonSerializer.Deserialize<SetupResultFile>(json, Options);
            // A literal null document, or one without a time or a message, yields null. Fetched
            // may still be null.
            return result is not null && result.Time is not null && result.Message is not null ? result : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // A result is new when its time parses and the shown time does not parse as the same or
    // later.
    public bool IsNewerThan(string shown)
    {
        if (!TryTime(Time, out var current))
        {
            return false;
        }
        // A shown time that is empty or does not parse counts as never shown, so the result is
        // treated as newer.
        return !TryTime(shown, out var previous) || current > previous;
    }

    // What to say about an outcome: nothing for a success that left the engine unpatched.
    public string Line(bool enginePatched, string logPath)
    {
        if (Ok)
        {
            return enginePatched ? SuccessLine : null;
        }
        // Trailing periods are trimmed because the format adds its own after the reason.
        var why = string.IsNullOrWhiteSpace(Message)
            ? Tr.Get("something went wrong")
            : Message.Trim().TrimEnd('.');
        return Tr.Format("VSPT could not finish setting up: {0}. The details are in {1}.", why, logPath);
    }

    private static bool TryTime(string text, out DateTimeOffset time) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time);
}
