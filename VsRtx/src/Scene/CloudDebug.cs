/*
 * Turns the cloud debug chat command's words into overrides held on this instance and into
 * requests to the native live view. Run splits the text into a subcommand and up to two
 * lower-cased values, then dispatches. kind, high, mid, cover, switch and reset only change fields
 * and hand their reply to Sent. dump and reload read the live view from the handle delegate, which
 * gives zero when it is not running. Both note the native's message count, ask for the work, then
 * poll a quarter second apart until a newer message arrives and post it in chat. Describe and
 * Forced turn the fields back into text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.Client.NoObf;

namespace VsRtx.Scene;

/// <summary>
/// The cloud pass's debug command, <c>.vspt clouds</c>. It forces the low clouds to one kind and the middle and high sheets to
/// a kind and a cover. It sets one cover for the low clouds near the camera. It holds the measuring switches, which otherwise
/// come from the environment. It dumps the pass's maps, noise and the game's tiles, and it reloads the pass's shaders.
/// Alone, the command lists all of this and what is set now.
/// </summary>
internal sealed partial class CloudDebug
{
    /// <summary>
    /// Used when a sheet kind is given without a cover, so '.vspt clouds mid altostratus' sets
    /// cover 0.8.
    /// </summary>
    private const float DefaultSheetCover = 0.8f;

    // The value ClientSettings.CloudRenderMode has for volumetric clouds.
    private const int VolumetricCloudMode = 1;

    // The low kinds: name and what it shows; the index is the kind, 0 the weather's mix.
    private static readonly (string name, string note)[] Kinds =
    [
        ("mixed", "as the game's weather mixes them (the default)"),
        ("humilis", "small fair-weather cumulus, flat, tops about 100 blocks over their bases"),
        ("mediocris", "cumulus about as tall as wide, tops about 190 blocks over their bases"),
        ("congestus", "towering cumulus, tops about 300 blocks over their bases"),
        ("cumulonimbus", "storm towers from near the base to the layer's top, anvils spreading downwind, mediocris between them"),
        ("stratocumulus", "a broken, lumpy layer 100 to 150 blocks thick, in patches of rolls about 220 blocks apart"),
        ("stratus", "a closed overcast deck: low, thin and smooth where the air is stable, stratocumulus in it where it is not"),
        ("nimbostratus", "a thick, dark rain deck from the base up to 210 to 275 blocks"),
    ];

    // The sheets' kinds; a cover (0..1) may follow the kind.
    private static readonly (string name, string note)[] MidKinds =
    [
        ("mixed", "the sheet's own mix: patches of altocumulus, closing into altostratus towards a front"),
        ("altocumulus", "cells of 30 to 60 blocks, 650 blocks up, in places in rows"),
        ("altostratus", "a grey, slightly uneven sheet 650 blocks up"),
    ];
    /// <summary>
    /// The position k in each sheet list goes into the sheet's encoded value as 2k + cover, so
    /// reordering entries changes what a stored value means; 'mixed' is k 0, so 'mixed 0.6' encodes
    /// to 0.6.
    /// </summary>
    private static readonly (string name, string note)[] HighKinds =
    [
        ("mixed", "the sheet's own mix: cirrus in patches, a veil towards a front, grains here and there"),
        ("cirrus", "fibres along the wind, bent into hooks, 1,600 blocks up"),
        ("cirrocumulus", "fine grains, 1,600 blocks up"),
        ("cirrostratus", "a thin, even veil, 1,600 blocks up"),
    ];

    // name, true for an on/off switch, what it is.
    private static readonly (string name, bool flag, string note)[] SwitchList =
    [
        ("flatbase", true, "every cloud on its column's flat base, as before each had a base of its own (VARIETY bit 1)"),
        ("fit", true, "the vanilla fit, on by default: the clouds where vanilla's boxes are and as see-through, its default boxes a volumetric deck and boxes grown taller cumulus as tall as they are, out to the field's edge, nothing moving them; off, the pass's own variety (VARIETY bit 2)"),
        ("after", true, "the camera's clouds composited over DLSS's output, as before 2026-10-26, not before DLSS (CLOUD_AFTER)"),
        ("a", false, "bits: 1 Crisp without its wisp filter (the setting Cloud style), 2 fine steps at a face, 4 magenta where a ray ran out of samples, 64 no hardened surface, 128 fair-weather cumulus with turrets, 8192 the steps counted from the base, 16384 every ray's samples in the same places, 32768 each cloud by its step (CLOUD_A). Any bit, b, rain, flatbase or fit off draws with the pipelines that have the switches' code, made the first time"),
        ("b", false, "1 no clouds in the cloud-lit sky, 2 no composite, 3 no march (CLOUD_B)"),
        ("anim", false, "bits: 1 the game's drift as it comes, 2 each tile set at once, 4 the evolution held (CLOUD_ANIM)"),
        ("rain", false, "1 no curtains, 2 their samples, 3 without the evening's fixes (spread samples, smooth lower edge, ended within what is drawn, in depth with the clouds), 4 as before they moved, 5 no fog on them, 12 the march's last interval a whole step past the picture, as before 2026-10-27 (RAIN)"),
        ("cell", false, "the march's cell, 1, 2 or 4 pixels a side, one pixel of it a frame; at DLSS performance and below it is 1 anyway (CLOUD_CELL)"),
        ("blend", false, "how much of a new march goes into a pixel's history, 0.1 (CLOUD_BLEND)"),
        ("gamma", false, "the history's hold, standard deviations, 1.25 (CLOUD_GAMMA)"),
        ("step", false, "the march's steps, times, 1 (CLOUD_STEP)"),
        ("sky", false, "how much of a march goes into the cloud-lit sky, 0.06 (CLOUD_SKY)"),
        ("skystep", false, "the cloud-lit sky's steps, times the camera's, 2 (CLOUD_SKYSTEP)"),
        ("skyevery", false, "the cloud-lit sky's texels marched a frame, one in 1, 2 or 4 (CLOUD_SKYEVERY)"),
        ("cut", false, "the transmittance the march stops at, 0.005 (CLOUD_CUT)"),
        ("raingate", false, "how much of the precipitation is rain, 1 (RAIN_GATE)"),
        ("raindensity", false, "the curtains' extinction a block where it rains hardest, 0.035 (RAIN_DENSITY)"),
        ("rainnear", false, "blocks from the camera the curtains start, 24 (RAIN_NEAR)"),
        ("rainstep", false, "the curtains' steps as a share of the distance, 0.15 (RAIN_STEP)"),
        ("rainsamples", false, "the curtains' samples along a ray at most, 40 (RAIN_SAMPLES)"),
        ("rainslant", false, "the rain's lean, times the wind's, 1 (RAIN_SLANT)"),
    ];

    /// <summary>
    /// Used for chat output, delayed callbacks and the logger-free replies; the native calls go
    /// through the handle instead.
    /// </summary>
    private readonly ICoreClientAPI api;
    /// <summary>
    /// Called again at every use, including inside the delayed polls, because the live view can
    /// start or stop between them; zero means none.
    /// </summary>
    private readonly Func<nint> handle;
    /// <summary>
    /// Position in Kinds; 0 is the weather's mix.
    /// </summary>
    private int kind;
    /// <summary>
    /// Encoded as 2k + cover for HighKinds; -1 leaves the sheet to the weather and 0 means no
    /// sheet.
    /// </summary>
    private float high = -1f;
    /// <summary>
    /// Same encoding as high, against MidKinds.
    /// </summary>
    private float mid = -1f;
    /// <summary>
    /// -1 keeps the tiles' own cover; otherwise a value from 0 to 1 checked by Cover.
    /// </summary>
    private float cover = -1f;

    // NaN where the environment's value holds.
    private readonly float[] switches = Enumerable.Repeat(float.NaN, 24).ToArray();

    public CloudDebug(ICoreClientAPI api, Func<nint> handle)
    {
        this.api = api;
        this.handle = handle;
    }

    /// <summary>
    /// Only the first three words are read; any further words are ignored.
    /// </summary>
    public TextCommandResult Run(string? arguments)
    {
        // Repeated or trailing spaces give no empty parts, and a null argument behaves like an
        // empty one, which lists everything.
        var parts = (arguments ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return TextCommandResult.Success(Describe());

        // Lower-casing lets 'Kind Humilis' match the lower-case names; value and second stay null
        // when absent, which the handlers read as 'not given'.
        var sub = parts[0].ToLowerInvariant();
        var value = parts.Length > 1 ? parts[1].ToLowerInvariant() : null;
        var second = parts.Length > 2 ? parts[2].ToLowerInvariant() : null;
        return sub switch
        {
            "kind" => Kind(value),
            "high" => Sheet(value, second, highSheet: true),
            "mid" => Sheet(value, second, highSheet: false),
            "cover" => Cover(value),
            "switch" => Switch(value, second),
            "dump" => Dump(),
            "reload" => Reload(),
            "reset" => Reset(),
            _ => TextCommandResult.Error("'.vspt clouds' alone lists what it does: kind, high, mid, cover, switch, dump, reload, reset."),
        };
    }

    /// Asks for the cloud shaders to be read again from the install at the next frame. The native's message is then shown in the
    /// chat. A change to bindings or to the constants still needs a full deploy.
    private TextCommandResult Reload()
    {
        // Read at call time so a stopped view gives an error before anything is asked.
        var live = handle();
        if (live == 0) return TextCommandResult.Error("The live view is not running; see the log.");

        try
        {
            // The count before the request is kept so the poll shows only a message that arrives
            // after it.
            var before = MessageCount(live, out _);
            // A result of zero or less means the request was not queued, and no poll is started.
            var asked = CloudsNative.ReloadShaders(live);
            if (asked <= 0) return TextCommandResult.Error("The reload could not be asked for; see the log.");
            // The poll runs on game callbacks; the command returns at once with the text below,
            // and the native's message follows later in chat.
            ReportWhenSaid(before, attempts: 40); // ~10 s
        }
        catch (EntryPointNotFoundException)
        {
            // Thrown when the loaded native library lacks the export, so a mismatched library
            // gives this error rather than an unhandled exception.
            return TextCommandResult.Error("vspt_native.dll is older than this mod and cannot reload the cloud shaders. Deploy them together.");
        }

        return TextCommandResult.Success("Reloading the cloud pass's shaders at the next frame; it says here which changed. A change to their bindings or to the constants (cloud_shared.h) still needs a full deploy." + VolumetricNote());
    }

    /// The native's message count and its newest message's text: each editing command reports what it said when its edit ran (ReportWhenSaid).
    private static unsafe int MessageCount(nint live, out string text)
    {
        // A fixed 2048-byte buffer; a longer message is cut to what fits.
        var buffer = new byte[2048];
        int length;
        fixed (byte* message = buffer)
        {
            // The buffer is pinned for the call so the native can write into it directly; its
            // return value is passed back unchanged and callers only compare it with an earlier
            // one.
            length = CloudsNative.Message(live, message, buffer.Length);
        }

        // The text ends at the first zero byte, or runs the whole buffer when there is none.
        var nul = Array.IndexOf(buffer, (byte)0);
        text = Encoding.UTF8.GetString(buffer, 0, nul < 0 ? buffer.Length : nul);
        return length;
    }

    /// <summary>
    /// Each callback schedules at most one more, so at most 'attempts' polls run; the chain stops
    /// when a newer message is shown, when the attempts run out, or when the view has stopped.
    /// </summary>
    private void ReportWhenSaid(int before, int attempts)
    {
        // RegisterCallback takes the interval in milliseconds.
        api.Event.RegisterCallback(_ =>
        {
            // The view may have stopped since the request; the chain then ends without a message.
            var live = handle();
            if (live == 0) return;

            // Only the newest message is shown, even if several arrived since 'before'.
            if (MessageCount(live, out var text) > before) api.ShowChatMessage("[vspt] " + text);
            else if (attempts > 1) ReportWhenSaid(before, attempts - 1);
        }, 250); // a quarter second apart
    }

    /// kind takes the name of a low kind; mixed gives the weather's mix back.
    private TextCommandResult Kind(string? name)
    {
        // A missing name is null and matches nothing, so '.vspt clouds kind' alone gets the list
        // of names.
        var index = Array.FindIndex(Kinds, k => k.name == name);
        if (index < 0) return TextCommandResult.Error("'.vspt clouds kind' takes " + string.Join(", ", Kinds.Select(k => k.name)) + ".");

        // Choosing 'mixed' stores 0, which gives the weather's mix back.
        kind = index;

        return Sent(index == 0 ? "The low clouds are the weather's mix again." : $"The low clouds are all {name}: {Kinds[index].note}.");
    }

    /// high|mid: none, or one of the sheet's kinds with an optional cover (default 0.8); mixed alone gives the sheet back to the weather.
    private TextCommandResult Sheet(string? name, string? coverText, bool highSheet)
    {
        // levels, sheet and command pick the high or middle list, the word used in replies and the
        // word used in error hints.
        var levels = highSheet ? HighKinds : MidKinds;
        var sheet = highSheet ? "high" : "middle";
        var command = highSheet ? "high" : "mid";
        // The default stays when no cover is given; TryParse overwrites it only on the error path.
        var coverValue = DefaultSheetCover;
        // The cover is checked before the name, so 'high none 2' fails on its cover; NaN fails
        // both comparisons and is refused, and invariant parsing means a decimal comma is not
        // accepted.
        if (coverText is not null && !(float.TryParse(coverText, NumberStyles.Float, CultureInfo.InvariantCulture, out coverValue) && coverValue >= 0f && coverValue <= 1f))
            return TextCommandResult.Error($"A cover from 0 to 1 after the kind, as '.vspt clouds {command} {levels[1].name} 0.6'.");

        // 0 decodes in SheetText as kind 0 with cover 0, shown as none.
        if (name == "none") { SetSheet(highSheet, 0f); return Sent("No " + sheet + " sheet."); }
        // 'mixed' with a cover skips this and falls through to position 0 below, forcing the
        // sheet's own mix at that cover everywhere.
        if (name == "mixed" && coverText is null) { SetSheet(highSheet, -1f); return Sent("The " + sheet + " sheet is as the weather has it again."); }

        // A missing name is null here and reaches the error.
        var index = Array.FindIndex(levels, k => k.name == name);
        if (index < 0) return TextCommandResult.Error("'.vspt clouds " + command + "' takes none, " + string.Join(", ", levels.Select(k => k.name)) + ", and a cover 0..1 (default 0.8); mixed alone gives it back to the weather.");

        // Encoded as 2k + cover, k the kind in its sheet's list.
        SetSheet(highSheet, 2f * index + coverValue);
        // Worked example: 'high cirrostratus 0.5' is position 3 and stores 6.5, which SheetText
        // reads back as floor(6.5 / 2) = 3 and 6.5 - 6 = 0.5.
        return Sent($"The {sheet} sheet is {name} at a cover of {coverValue.ToString("0.##", CultureInfo.InvariantCulture)} everywhere: {levels[index].note}.");
    }

    private void SetSheet(bool highSheet, float encoded)
    {
        if (highSheet) high = encoded;
        else mid = encoded;
    }

    /// A cover from 0 to 1 for the low clouds everywhere near the camera; "game", or nothing, gives the tiles' own cover back.
    private TextCommandResult Cover(string? value)
    {
        // Both a missing value and 'game' restore -1.
        if (value is null || value == "game") { cover = -1f; return Sent("The low clouds' cover is the tiles' again."); }
        // Invariant parsing with an inclusive range, so 0 and 1 are accepted and '0,5' is not.
        if (!(float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && number >= 0f && number <= 1f))
            return TextCommandResult.Error("'.vspt clouds cover' takes a cover from 0 to 1, or 'game'.");

        cover = number;
        return Sent("The low clouds' cover is " + number.ToString("0.##", CultureInfo.InvariantCulture) + " everywhere in the weather map"
            + " (16 km round you). Past it, the sheets, and whether the sky is one deck, still follow the game's own field.");
    }

    /// A measuring switch, by hand: alone, lists them; with its name, sets it to the value given (none, or default, for the
    /// environment's again). The natives hold what they are given to a safe range.
    private TextCommandResult Switch(string? name, string? value)
    {
        // With no name the reply lists every switch with its present value.
        if (name is null) return TextCommandResult.Success(DescribeSwitches());

        // A switch's position in SwitchList is its slot in switches.
        var index = Array.FindIndex(SwitchList, s => s.name == name);
        if (index < 0) return TextCommandResult.Error("No switch '" + name + "'. '.vspt clouds switch' lists them.");
        var (_, isFlag, doing) = SwitchList[index];

        float number;
        // On and off are taken only by flags; a number is also taken by a flag, so 'fit 2' stores
        // 2 and reads as on. Infinity and 'NaN' fail IsFinite, so NaN is stored only through
        // 'default' or no value.
        if (value is null || value == "default") number = float.NaN;
        else if ((value == "on" || value == "off") && isFlag) number = value == "on" ? 1f : 0f;
        else if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) || !float.IsFinite(number))
            return TextCommandResult.Error(isFlag ? "'" + name + "' takes on, off or default." : "'" + name + "' takes a number or default.");

        // Stored as given; any range limiting happens elsewhere.
        switches[index] = number;
        // A flag reads as on at 0.5 or more, the same threshold DescribeSwitches uses.
        return Sent(float.IsNaN(number) ? "'" + name + "' is as the environment set it again."
            : "'" + name + "' is " + (isFlag ? number >= 0.5f ? "on" : "off" : number.ToString("0.####", CultureInfo.InvariantCulture))
              + ": " + doing + ". Held to a safe range; 'default' gives the environment's back.");
    }

    /// <summary>
    /// Restores the same values the fields start with.
    /// </summary>
    private TextCommandResult Reset()
    {
        kind = 0;
        high = mid = cover = -1f;
        Array.Fill(switches, float.NaN);
        return Sent("The clouds are the game's again: the weather's mix, its sheets and cover, and the switches as the environment set them.");
    }

    /// Writes what the next cloud frame read: the pass's maps, the noise and the game's tiles, as images and raw data, into a new
    /// folder under the game's data path.
    private unsafe TextCommandResult Dump()
    {
        // Checked before the folder name is made, so a stopped view creates nothing.
        var live = handle();
        if (live == 0) return TextCommandResult.Error("The live view is not running; see the log.");

        // Local time to the second, so two dumps in the same second get the same folder name.
        var folder = Path.Combine(GamePaths.DataPath, "VsRtxCaptures", "clouds-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        // The native takes a zero-terminated UTF-8 path.
        var path = Encoding.UTF8.GetBytes(folder + '\0');
        try
        {
            var before = MessageCount(live, out _);
            int asked;
            // The bytes are pinned only for the call.
            fixed (byte* into = path) asked = CloudsNative.Dump(live, into);
            if (asked <= 0) return TextCommandResult.Error("The dump could not be asked for; see the log.");
            // A longer wait than reload: 240 polls at 250 ms, since the write happens after the
            // next frame.
            ReportWhenSaid(before, attempts: 240); // ~60 s
        }
        catch (EntryPointNotFoundException)
        {
            return TextCommandResult.Error("vspt_native.dll is older than this mod and has no cloud dump. Deploy them together.");
        }

        // The success reply means only that the dump was asked for; completion is reported later
        // by the poll.
        return TextCommandResult.Success("Dumping the cloud pass's maps, noise and the game's tiles to " + folder
            + " (the next frame's; it says here when it is written). files.json there says what each file shows." + VolumetricNote());
    }

    /// <summary>
    /// Empty for volumetric clouds; otherwise it begins with a space so it can follow a sentence.
    /// </summary>
    private static string VolumetricNote() => ClientSettings.CloudRenderMode == VolumetricCloudMode ? ""
        : " Clouds is not Volumetric, so the cloud pass is not drawn: set it to Volumetric to see this.";

    /// <summary>
    /// Built from the same tables that the handlers match against, so the listed names and notes
    /// are the ones that parse.
    /// </summary>
    private string Describe()
    {
        var text = new StringBuilder();
        text.AppendLine("Low clouds, '.vspt clouds kind <name>':");
        foreach (var (name, note) in Kinds) text.AppendLine("  " + name + ": " + note);
        text.AppendLine("Middle sheet, '.vspt clouds mid <none|name> [cover 0..1]':");
        foreach (var (name, note) in MidKinds) text.AppendLine("  " + name + ": " + note);
        text.AppendLine("High sheet, '.vspt clouds high <none|name> [cover 0..1]':");
        foreach (var (name, note) in HighKinds) text.AppendLine("  " + name + ": " + note);
        text.AppendLine("'.vspt clouds cover <0..1|game>': one cover for the low clouds everywhere near you, to see a kind whole.");
        text.AppendLine("'.vspt clouds switch [name] [value|default]': the measuring switches; alone, lists them.");
        text.AppendLine("'.vspt clouds dump': the pass's maps, noise and the game's tiles as images and raw data. '.vspt clouds reset': all back to the game's.");
        text.AppendLine("'.vspt clouds reload': the pass's shaders read again from the install (scripts/deploy-cloud-shaders.ps1); a change to bindings or constants still needs a full deploy.");
        // Forced gives the present overrides in one line.
        text.Append("Now: ").Append(Forced()).Append(". The settings Low, Middle and High clouds still switch their layers off.").Append(VolumetricNote());
        return text.ToString();
    }

    private string Forced()
    {
        // A kind other than 0 is named from Kinds at its stored position.
        var low = kind == 0 ? "low clouds the weather's mix" : "low clouds all " + Kinds[kind].name;
        var coverText = cover < 0f ? "cover the tiles'" : "cover " + cover.ToString("0.##", CultureInfo.InvariantCulture) + " everywhere";
        // Only switches set by hand are listed, each as its raw number, flags included.
        var switchList = string.Join(", ", SwitchList.Select((s, i) => (s, i)).Where(p => !float.IsNaN(switches[p.i])).Select(p => p.s.name + " " + switches[p.i].ToString("0.####", CultureInfo.InvariantCulture)));
        return $"{low}, middle sheet {SheetText(mid, MidKinds)}, high sheet {SheetText(high, HighKinds)}, {coverText}, switches {(switchList.Length == 0 ? "as the environment set them" : switchList)}";
    }

    private static string SheetText(float encoded, (string name, string note)[] kinds)
    {
        // Any negative value is the weather's; only -1 is ever stored.
        if (encoded < 0f) return "as the weather has it";
        // The clamp keeps a value above the list's range on the last kind rather than out of
        // bounds.
        var index = Math.Clamp((int)MathF.Floor(encoded / 2f), 0, kinds.Length - 1);
        var cover = encoded - 2f * index;
        // A cover of exactly 0 reads as none whatever the kind, so 'mid altocumulus 0' stores 2
        // and shows none.
        return cover > 0f ? $"{kinds[index].name} at {cover.ToString("0.##", CultureInfo.InvariantCulture)}" : "none";
    }

    private string DescribeSwitches()
    {
        var text = new StringBuilder();
        // The header names the environment variables that the switches otherwise come from.
        text.AppendLine("The cloud pass's measuring switches, '.vspt clouds switch <name> <value|default>' (each an environment variable VS_RTX_EXPERIMENT_CLOUD_* or _RAIN_*, read at start; set here, it takes its place until 'default'):");
        for (var i = 0; i < SwitchList.Length; i++)
        {
            var (name, isFlag, doing) = SwitchList[i];
            // A switch with NaN shows the environment's; a flag shows on at 0.5 or more, anything
            // else its number.
            var set = float.IsNaN(switches[i]) ? "as the environment" : isFlag ? switches[i] >= 0.5f ? "on" : "off" : switches[i].ToString("0.####", CultureInfo.InvariantCulture);
            text.AppendLine($"  {name}{(isFlag ? " on|off" : " <n>")}: {doing}. Now {set}.");
        }
        // TrimEnd drops the newline after the last line.
        return text.ToString().TrimEnd();
    }
}
