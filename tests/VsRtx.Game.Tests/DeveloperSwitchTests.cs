/*
 * The developer jobs switched on by environment variables, each run from the game stand-in's start
 * with its variable set. Jobs that can share a world share one run: the timed jobs, the fault and
 * live-test switches, the main menu's automation, and the far-terrain viewpoint.
 */
using Xunit;

namespace VsRtx.Game.Tests;

public class DeveloperSwitchTests
{
    /// <summary>
    /// Used below to link the Sampler build into the run's extra mod folder.
    /// </summary>
    static string Built(string key) => GameStandIn.Built(key);

    static (string Data, string Output) Run(string input, Action<string>? prepare, params (string Name, string Value)[] environment)
    {
        // A new unique folder per call keeps runs from seeing each other's saves, logs and photos;
        // nothing here deletes it.
        string data = Directory.CreateTempSubdirectory("devswitch-").FullName;
        Directory.CreateDirectory(Path.Combine(data, "extra"));
        prepare?.Invoke(data);
        // Names starting with "VS" pass unchanged and the rest get the VS_RTX_ prefix, so ("LIVE",
        // "game") becomes VS_RTX_LIVE=game while VSPT_SETUP_AUTO stays as given.
        return (data, GameStandIn.Run(["--dataPath", data, "--addModPath", Path.Combine(data, "extra")], input,
            environment.Select(e => (e.Name.StartsWith("VS") ? e.Name : "VS_RTX_" + e.Name, e.Value))));
    }

    /// <summary>Thirteen seconds of a world with the timed jobs on.</summary>
    static readonly Lazy<(string Data, string Output)> Timed = new(() => Run("world\nframes 760\nquit\n", null,
        ("TEST_SETTINGS", "quality"), ("TEST_TIME", "18.5"), ("PHOTO_TEST", "1"), ("PHOTO_TEST_LENS", "8,click"),
        ("AUTOCAPTURE", "auto"), ("LIVE_TEST_HIGHLIGHT", "2"), ("LIVE_TEST_HIGHLIGHT_AFTER", "3"), ("TRACE_CHANGES", "1"),
        ("GL_INVENTORY", "1"), ("TEST_COMPACT_AT", "2"), ("LIVE_TEST_COLD_COMPILE", "3"), ("LIVE_HANDOVER_TRACE", "1"),
        ("SHOWCASE_DECALS", "feet"), ("LIVE_TEST_MOVE", "4"), ("LIVE_TEST_MOVE_AFTER", "1"), ("LIVE_TEST_MOVE_SECONDS", "2")));

    /// <summary>A short world with the fault injections and the live tests' switches.</summary>
    static readonly Lazy<(string Data, string Output)> Faults = new(() => Run("world\nframes 300\nquit\n", null,
        ("GL_ERRORS", "1"), ("TEST_GL_ERROR", "1"), ("TEST_SILENT_ALTERNATE", "2"), ("MAIN_THREAD_CPU", "0"), ("ALLOCATIONS", "1"),
        ("LIVE_TEST_SLOWHOOKS", "1"), ("LIVE_TEST_SLOW", "5"), ("LIVE_TEST_VIEW_OFF", "1"), ("LIVE_TEST_SPAWN", "chicken,2,1"),
        ("LIVE_TEST_SWING", "1"), ("LIVE_TEST_SWING_INPUT", "direct"), ("LIVE_TEST_RAW_READER", "1")));

    [Fact]
    public void SettingsTestOpensThePageThroughTheEscapeMenu()
    {
        // Both lines echo the Timed run's switches: TEST_TIME 18.5 and TEST_SETTINGS quality.
        string output = Timed.Value.Output;
        Assert.Contains("[vspt] settings test: time of day 18.5.", output);
        Assert.Contains("[vspt] settings test: opened the settings on quality.", output);
    }

    [Fact]
    public void PhotoTestTakesThePhotoAndLeaves()
    {
        var (data, output) = Timed.Value;
        // The photo's base name may hold only digits, underscores and hyphens; the .hdr half is
        // then looked for under vspt/photos in the data folder.
        Assert.Matches(@"\[vspt\] Photo test: Saved [\d_-]+\.png and \.hdr; making the gain map \.jpg\.\.\.", output);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(data, "vspt", "photos"), "*.hdr"));
    }

    [Fact]
    public void AutoCaptureWritesTheCaptureAndTakesAScreenshot()
    {
        // The capture file's name matches the AUTOCAPTURE value "auto".
        var (data, output) = Timed.Value;
        Assert.Contains("[vspt] Auto capture finished: Success", output);
        Assert.True(File.Exists(Path.Combine(data, "vspt", "captures", "auto.vsrtxcap")));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(data, "Screenshots"), "*.png"));
    }

    [Fact]
    public void TestHighlightAndDecalShowcaseMarkTheBlocks()
    {
        string output = Timed.Value.Output;
        Assert.Contains("[vspt] Test highlight: 1 blocks highlighted.", output);
        // The decal's x and y are fixed at 16400 and 127, while any z is accepted.
        Assert.Matches(@"\[vspt\] VS_RTX_SHOWCASE_DECALS: put a stage 6 decal on 16400, 127, \d+ \(try 1\)\.", output);
        Assert.Contains("[vspt] Cracks: 1 block being broken handed to the tracer.", output);
    }

    [Fact]
    public void TestWalkMovesThePlayer()
    {
        string output = Timed.Value.Output;
        Assert.Contains("[vspt] Test move: from 16400.0, 128.0, 16400.0 towards (-0.00, -1.00) at 4.0 blocks a second for 2 s", output);
        // At 4 blocks a second for 2 s along -Z, the walk should end near z 16392.0, which
        // 1639\d\.\d accepts. The height may end anywhere from 120 to 129.
        Assert.Matches(@"Test move: done at 16400\.0, 12\d\.0, 1639\d\.\d", output);
    }

    [Fact]
    public void ChangeTraceWritesTheChunkEvents()
    {
        // Single() fails the test if the run wrote no change trace or more than one.
        string trace = Directory.GetFiles(Path.Combine(Timed.Value.Data, "Logs"), "vsrtx-changes-*.csv").Single();
        string[] lines = File.ReadAllLines(trace);
        Assert.Equal("ms,event,chunk_x,chunk_y,chunk_z,dimension,block_x,block_y,block_z,detail,value", lines[0]);
        Assert.Contains(lines, l => l.Contains(",handover,"));
    }

    [Fact]
    public void GlInventoryLogsEverySweep()
    {
        Assert.Matches(@"\[vspt\] OpenGL inventory: \d+ textures", Timed.Value.Output);
        // Only Timed sets GL_INVENTORY, so the line's absence from the Faults run ties it to the
        // switch. This test makes both runs start.
        Assert.DoesNotMatch(@"\[vspt\] OpenGL inventory: \d+ textures", Faults.Value.Output);
    }

    [Fact]
    public void RamTestCompactionRunsAtItsSecond()
    {
        // The compaction comes from TEST_COMPACT_AT in the Timed run.
        Assert.Contains("[vspt] System memory, a test compaction (forced, the large object heap with it)", Timed.Value.Output);
    }

    [Fact]
    public void ColdCompileAndHandoverTraceAreLogged()
    {
        string output = Timed.Value.Output;
        // The "3 s" echoes LIVE_TEST_COLD_COMPILE=3.
        Assert.Contains("[vspt] VS_RTX_LIVE_TEST_COLD_COMPILE: the real-time pipeline counts as compiling for 3 s from now.", output);
        Assert.Contains("[vspt] Handover trace: wanted True, shown True", output);
    }

    [Fact]
    public void StrayGlErrorIsCaughtByTheTraceAndTheAtlasCopy()
    {
        string output = Faults.Value.Output;
        // The error comes from TEST_GL_ERROR and must be seen twice: by the stage trace and by the
        // check before an atlas copy.
        Assert.Contains("[vspt] GL error InvalidOperation in stage AfterFinalComposition (1 so far).", output);
        Assert.Contains("[vspt] OpenGL had an error left on it (InvalidOperation) before an atlas copy", output);
        // "every 2 s" echoes TEST_SILENT_ALTERNATE=2.
        Assert.Contains("[vspt] Silent renderers alternate with left out every 2 s", output);
    }

    [Fact]
    public void LiveTestSwitchesRunTheirHelpers()
    {
        string output = Faults.Value.Output;
        // Each line answers one Faults switch. MAIN_THREAD_CPU 0 gives processor 0, LIVE_TEST_SLOW
        // 5 gives 5 ms, and LIVE_TEST_SPAWN chicken,2,1 gives 2 chicken in 1 s.
        // LIVE_TEST_SWING_INPUT direct gives the yaw wording.
        Assert.Contains("[vspt] Main thread pinned to processor 0, priority above normal.", output);
        Assert.Contains("[vspt] Allocation profile, ticks of about 100 KB by type:", output);
        Assert.Matches(@"\[vspt\] Test slow hooks: \d+ hand-overs slowed", output);
        Assert.Contains("[vspt] Test pacing: frames 5 ms slower while the view is on screen.", output);
        Assert.Contains("[vspt] Test view off: the traced view switched off 1 s after it took the screen.", output);
        Assert.Contains("[vspt] Test spawn: 2 chicken in 1 s.", output);
        Assert.Contains("by the yaw directly", output);
        Assert.Contains("[vspt] Test raw reader: the raw mouse reader did not start.", output);
    }

    [Fact]
    public void SpawnedEntitiesArriveOnTheClient()
    {
        string output = Faults.Value.Output;
        // Besides the two chickens asked for, one more entity counts as loaded.
        Assert.Matches(@"\[vspt\] Test spawn: game:chicken 2 of 2 arrived \d+ ms after asking; 3 entities loaded\.", output);
    }

    [Fact]
    public void MenuAutomationPressesYesAndTakesTheGivenAnswer()
    {
        // The update answer file lives in its own temporary folder, outside the run's data folder,
        // and its path goes in through VSPT_UPDATE_ANSWER.
        string answer = Path.Combine(Directory.CreateTempSubdirectory("devswitch-").FullName, "answer.json");
        File.WriteAllText(answer, """{ "data": { "vspt@0.1.0": { "fileUrl": "http://127.0.0.1:1/v.zip", "fileName": "v.zip" } } }""");
        // This input has no "world" command, so the run stays in the main menu where the question
        // and update check happen.
        var (data, output) = Run("frames 250\nquit\n", data =>
        {
            string mod = Directory.CreateDirectory(Path.Combine(data, "extra", "ff")).FullName;
            // prepare drops a code mod with id frameforgetsr into the extra folder before the game
            // starts.
            File.WriteAllText(Path.Combine(mod, "modinfo.json"), """{ "type": "code", "modid": "frameforgetsr", "name": "FrameForge TSR", "version": "1.0.0" }""");
        }, ("VSPT_SETUP_AUTO", "1"), ("VSPT_UPDATE_ANSWER", answer));
        Assert.Contains("[vspt] Main menu question: VSPT_SETUP_AUTO is set; pressing Disable it.", output);
        Assert.Contains("[vspt] Incompatible mod: frameforgetsr@1.0.0 disabled.", output);
        Assert.Contains("[vspt] Update check: everything is up to date.", output);
        // The disabled mod's id and version must end up in the saved client settings.
        Assert.Contains("frameforgetsr@1.0.0", File.ReadAllText(Path.Combine(data, "clientsettings.json")));
    }

    [Fact]
    public void FarTerrainViewpointLiftsThePlayerAndWindsTheClock()
    {
        // The Sampler build is linked, not copied, into extra; of FAR_TERRAIN_VIEW 200,90,6, only
        // the height 200 and the clock 6.0 are checked.
        string output = Run("world\nframes 30\nquit\n", data =>
            Directory.CreateSymbolicLink(Path.Combine(data, "extra", "sampler"), Built("Sampler")),
            ("FAR_TERRAIN_VIEW", "200,90,6")).Output;
        Assert.Contains("[vspt] Far terrain viewpoint: Player lifted to 200, free move on, clock wound to 6.0.", output);
    }

    /// <summary>
    /// Made when the class's statics start, in its own temporary folder; Presented passes it as
    /// LIVE_SHOT and the shot test reads it back.
    /// </summary>
    static readonly string Shot = Path.Combine(Directory.CreateTempSubdirectory("devswitch-").FullName, "shot.png");

    /// <summary>Twenty-five seconds of a world whose traced frames the game shows (VS_RTX_LIVE=game), then the same save again.</summary>
    static readonly Lazy<(string Data, string Output)> Presented = new(() => Run("world\nframes 1500\nquit\n", null,
        ("LIVE", "game"), ("FRAME_PROBE", "1"), ("TEST_OFF_PAGE", "1"), ("LIVE_SHOT", Shot), ("LIVE_TEST_SECOND_WORLD", "standin-world")));

    [Fact]
    public void FrameProbeReadsTheWindowOverTheTracedFrame()
    {
        string output = Presented.Value.Output;
        Assert.Contains("[vspt] Traced frames 1280x720 shared with the game, which shows them.", output);
        // Five RGB triples must follow: the centre and four quarter points.
        Assert.Matches(@"\[vspt\] Frame probe, window RGB at the centre and the four quarter points:( \(\d+,\d+,\d+\)){5}", output);
    }

    [Fact]
    public void OffPageDrawIsCaughtByTheEntityAtlasCopy()
        => Assert.Matches(@"\[vspt\] Something drew \d+x\d+ at \(\d+, \d+\) into an atlas page of \d+x\d+ \(GL texture \d+\), partly off it", Presented.Value.Output);

    [Fact]
    public void LiveShotTakesOnePictureOnceTheViewHeldStill()
    {
        string output = Presented.Value.Output;
        Assert.Contains($"[vspt] VS_RTX_LIVE_SHOT: taking the picture to {Shot}.", output);
        // The .hdr is expected beside the given .png path; the output is the failure message.
        Assert.True(File.Exists(Path.ChangeExtension(Shot, ".hdr")), output);
    }

    [Fact]
    public void SecondWorldTestLeavesAndOpensTheSave()
    {
        string output = Presented.Value.Output;
        Assert.Contains("[vspt] Test second world: leaving the first world.", output);
        Assert.Contains("[vspt] Test second world: opening standin-world.", output);
        // Splitting on a phrase that occurs n times gives n+1 pieces, so two entries into the save
        // give 3 pieces and a count of 2.
        Assert.Equal(2, output.Split("Entered the world standin-world").Length - 1);
    }

    [Fact]
    public void ToggleSwitchesTheViewAndMouseTurnsItDuringTheWalk()
    {
        // A separate run, so the toggle and mouse turning do not disturb the walk in Timed.
        // LIVE_TEST_MOUSE 30,20 becomes 30 degrees a second over 20.
        string output = Run("world\nframes 400\nquit\n", null, ("LIVE_TEST_TOGGLE", "1"), ("LIVE_TEST_MOVE", "4"),
            ("LIVE_TEST_MOVE_AFTER", "1"), ("LIVE_TEST_MOVE_SECONDS", "2"), ("LIVE_TEST_MOUSE", "30,20")).Output;
        Assert.Contains("[vspt] Test toggle: view off (1 switches).", output);
        Assert.Contains("[vspt] Test toggle: view on (2 switches).", output);
        Assert.Contains("[vspt] Test mouse: turning 30 degrees a second, to and fro over 20.", output);
    }
}
