/*
 * When the main menu starts, runs at most one Mod DB query per session on a worker task, then
 * hands the answer to the main thread to record the check time, log it and show an update dialog.
 * Static fields carry state between menu visits. started blocks a second query once one has been
 * launched, and pending holds a declined plan so later visits show it again without going to the
 * network. A caught failure clears started, so the next main menu tries again.
 */
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Vintagestory.API.Client;
using VsRtx.Settings;

namespace VsRtx.Scene;

/// <summary>
/// Asks the public Mod DB once per session whether the mods are current, and, when they are
/// not, offers the update in one dialog. A check that fails — no network, no answer — surfaces
/// nothing and is tried again the next time the main menu starts.
/// </summary>
internal static class UpdateCheck
{
    /// <summary>The mod database's public data root; VSPT_MOD_DB names another, such as a local stand-in.</summary>
    private static readonly Uri ModDb = new(Environment.GetEnvironmentVariable("VSPT_MOD_DB") is { Length: > 0 } other ? other : "https://mods.vintagestory.at/");

    private const string LogPrefix = "[vspt] ";

    /// <summary>
    /// Set before the worker starts and cleared only on a caught failure, so a successful check is
    /// not repeated in the same session.
    /// </summary>
    private static bool started;

    /// The declined offer, shown again the next time the main menu starts.
    private static UpdatePlan? pending;

    /// <summary>
    /// Called when the main menu starts. A development build never asks.
    /// </summary>
    public static void MainMenuStarted(ICoreClientAPI api)
    {
        string? folder = Path.GetDirectoryName(typeof(UpdateCheck).Assembly.Location);
        if (folder is null || LivePaths.IsDevelopment(folder)) return;
        // A declined plan is queued for display again while update checks are on, and no new query is made.
        if (pending is not null && MenuSettings.Current.UpdateChecks)
        {
            UpdatePlan again = pending;
            api.Event.EnqueueMainThreadTask(() => Offer(api, folder, again), "vspt-update-offer");
            return;
        }
        if (started) return;
        // Taken before the query runs, so the recorded time is when the check began.
        DateTime now = DateTime.UtcNow;
        if (!MenuSettings.Current.UpdateChecks) return;
        started = true;
        string gameVersion = "1.22.7";
        _ = Task.Run(async () =>
        {
            try
            {
                string answer = await Ask(gameVersion).ConfigureAwait(false);
                UpdatePlan plan = UpdatePlan.Decide(
                    ModInventory.OnDisk(), UpdatePlan.ParseNewest(answer),
                    UpdatePlan.Mods);
                // Hands the plan back to the main thread, where Found and the dialog run.
                api.Event.EnqueueMainThreadTask(() => Found(api, folder, plan, now), "vspt-update-check");
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or IOException)
            {
                // Only these failure types are caught here; clearing started lets the next main
                // menu retry.
                started = false;
                api.Logger.Notification(LogPrefix + "Update check: the Mod DB could not be asked (" + e.Message + ").");
            }
        });
    }

    private static async Task<string> Ask(string gameVersion)
    {
        // A non-empty VSPT_UPDATE_ANSWER names a file whose text is used as the answer, and no
        // request is made.
        string? dev = Environment.GetEnvironmentVariable("VSPT_UPDATE_ANSWER");
        if (dev is { Length: > 0 }) return await File.ReadAllTextAsync(dev).ConfigureAwait(false);
        using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
        // A 20-second timeout surfaces as TaskCanceledException, which the caller catches; the
        // agent string carries the assembly version, or 0 when there is none.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("vspt-update/" + (typeof(UpdateCheck).Assembly.GetName().Version?.ToString() ?? "0"));
        return await http.GetStringAsync(new Uri(ModDb, UpdatePlan.Query(gameVersion, UpdatePlan.Mods))).ConfigureAwait(false);
    }

    /// <summary>
    /// Records when the check ran, logs the outcome and offers any updates.
    /// </summary>
    private static void Found(ICoreClientAPI api, string folder, UpdatePlan plan, DateTime checkedAt)
    {
        // Stored as a round-trip "o" string in the invariant culture, so reading it back does not
        // depend on the user's locale.
        MenuSettings.Update(s => s with { UpdateCheckedAt = checkedAt.ToString("o", CultureInfo.InvariantCulture) });
        if (plan.Updates.Count == 0)
        {
            api.Logger.Notification(LogPrefix + "Update check: everything is up to date.");
            return;
        }
        api.Logger.Notification(LogPrefix + "Update check: " + string.Join("; ", plan.Lines) + ".");
        Offer(api, folder, plan);
    }

    /// <summary>
    /// Shows the update dialog; an offer that is not taken is kept for the next main menu.
    /// </summary>
    private static void Offer(ICoreClientAPI api, string folder, UpdatePlan plan)
    {
        // The host's Restarts flag picks which footer text is shown.
        string footer = SetupLauncher.Host().Restarts ? UpdatePlan.Footer : UpdatePlan.LauncherFooter;
        string body = string.Join("\n", plan.Lines) + "\n\n" + footer + "\n\n" + Tr.Get("Check for updates in the Path Tracing settings turns this off.");
        // When Show returns true the plan is dropped; otherwise it stays in pending for the next
        // main menu.
        if (MenuConfirm.Show(api, UpdatePlan.Title, body, Tr.Get("Not now"), Tr.Get("Update and restart"),
            () => SetupLauncher.Setup(api, folder, plan.AsSetup()), true))
        {
            pending = null;
            return;
        }
        pending = plan;
    }
}
