/*
 * The in-game side of setup. When a world has loaded it reports, once, how the last setup run went
 * (the patcher's setup-result.json), then asks SetupPlan what setup this install needs and offers
 * it in a window, reminds a player who declined, or says why VSPT can't be set up here. The
 * `.vspt setup` command asks the same question as a request, so it offers setup even after a
 * decline. It loads on any engine, patched or not, since an unpatched one is what it is for; on
 * that engine the settings system does not run, so the settings are read and saved directly, and
 * SceneModSystem, which holds the .vspt command, does not load, so this system registers the
 * command with its setup subcommand itself.
 */
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using VsRtx.Settings;

namespace VsRtx.Scene;

/// <summary>Offers setup when a world starts, and runs it on the player's word.</summary>
public sealed class SetupModSystem : ModSystem
{
    private const string LogPrefix = "[vspt] ";
    private ICoreClientAPI? api;
    private PromptDialog? dialog;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

    public override void StartClientSide(ICoreClientAPI api)
    {
        this.api = api;
        api.Event.LevelFinalize += OnLevelFinalize;
        // SceneModSystem loads only on a patched engine; elsewhere the reminder's command would not exist.
        if (!EngineState.IsPatched) AddCommand(api, api.ChatCommands.Create("vspt").WithDescription("VSPT"));
    }

    /// <summary>Adds the <c>setup</c> subcommand to the <c>.vspt</c> command, SceneModSystem's or this system's own.</summary>
    public static IChatCommand AddCommand(ICoreClientAPI api, IChatCommand vspt) => vspt
        .BeginSubCommand("setup").WithDescription(Tr.Get("Set up VSPT: download what is missing and patch the game engine"))
            .HandleWith(_ => api.ModLoader.GetModSystem<SetupModSystem>()?.RunCommand()
                ?? TextCommandResult.Error(Tr.Get("VSPT setup has not started.")))
        .EndSubCommand();

    /// <summary>What the game knows of the graphics card, judged by MachineCheck; the same details go to the log for bug reports.</summary>
    public static MachineSupport ReadMachine(ICoreClientAPI api)
    {
        ArgumentNullException.ThrowIfNull(api);
        string vendor = GL.GetString(StringName.Vendor) ?? string.Empty;
        string renderer = GL.GetString(StringName.Renderer) ?? string.Empty;
        string version = GL.GetString(StringName.Version) ?? string.Empty;
        api.Logger.Notification(LogPrefix + "Machine: GPU {0}, {1}, OpenGL {2}.", vendor, renderer, version);
        return MachineCheck.Evaluate(OperatingSystem.IsWindows() || OperatingSystem.IsLinux(), vendor, renderer, version);
    }

    /// <summary>The <c>.vspt setup</c> command: offers setup whatever was declined before.</summary>
    public TextCommandResult RunCommand()
    {
        if (api is null) return TextCommandResult.Error(Tr.Get("VSPT setup has not started."));
        SetupPlan plan = Plan(requested: true);
        if (plan.Action == SetupAction.Dialog)
        {
            Offer(plan);
            return TextCommandResult.Success(plan.Title);
        }
        return plan.Action == SetupAction.Nothing
            ? TextCommandResult.Success(Tr.Get("VSPT is set up. There is nothing to do."))
            : TextCommandResult.Error(plan.Message);
    }

    private void OnLevelFinalize()
    {
        ShowResult();
        SetupPlan plan = Plan(requested: false);
        switch (plan.Action)
        {
            case SetupAction.Dialog: Offer(plan); break;
            case SetupAction.Nothing: break;
            default: SetupChat.Say(api!, plan.Message); break;
        }
    }

    private SetupPlan Plan(bool requested) => SetupPlan.Decide(
        EngineState.Kind, ModInventory.OnDisk(), Companions.Required, ReadMachine(api!),
        Read().SetupDeclined, GameVersion.ShortGameVersion, requested, SetupLauncher.Host());

    /// <summary>The setup window. Closing it without an answer counts as not now.</summary>
    private void Offer(SetupPlan plan)
    {
        ICoreClientAPI capi = api!;
        dialog?.TryClose();
        dialog = new PromptDialog(capi, plan.Title, [.. plan.Lines, plan.Message],
        [
            (Tr.Get("Set up and restart"), () =>
            {
                Change(s => s with { SetupDeclined = false });
                SetupLauncher.Setup(capi, ModInventory.OwnFolder(this) ?? string.Empty, plan);
            }),
            (Tr.Get("Not now"), () =>
            {
                Change(s => s with { SetupDeclined = true });
                SetupChat.Say(capi, SetupPlan.DeclinedLine);
            }),
        ]);
        dialog.TryOpen();
    }

    /// <summary>Says how the last setup run ended, once for each run.</summary>
    private void ShowResult()
    {
        string vspt = Path.Combine(GamePaths.DataPath, "vspt");
        string file = Path.Combine(vspt, SetupResultFile.FileName);
        string text;
        try { text = File.ReadAllText(file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
        if (SetupResultFile.Parse(text) is not { } result || !result.IsNewerThan(Read().SetupResultShown)) return;
        if (result.Line(EngineState.IsPatched, Path.Combine(vspt, "logs", "patcher.log")) is { } line) SetupChat.Say(api!, line);
        Change(s => s with { SetupResultShown = result.Time });
    }

    private static string SettingsPath => Path.Combine(GamePaths.ModConfig, "vspt.json");

    /// <summary>The settings system's values on a patched engine, the file's otherwise.</summary>
    private RtxSettings Read() => EngineState.IsPatched && api!.ModLoader.GetModSystem<SettingsModSystem>() is { } settings
        ? settings.Current
        : SettingsFile.Load(SettingsPath).Settings;

    private void Change(Func<RtxSettings, RtxSettings> change)
    {
        if (EngineState.IsPatched && api!.ModLoader.GetModSystem<SettingsModSystem>() is { } settings)
        {
            settings.Apply(change(settings.Current));
            return;
        }
        try { SettingsFile.Save(SettingsPath, SettingsRules.Normalise(change(SettingsFile.Load(SettingsPath).Settings))); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            api!.Logger.Warning(LogPrefix + "settings: could not save {0} ({1}).", SettingsPath, e.Message);
        }
    }

    public override void Dispose()
    {
        if (api is not null) api.Event.LevelFinalize -= OnLevelFinalize;
        dialog?.TryClose();
        base.Dispose();
    }
}
