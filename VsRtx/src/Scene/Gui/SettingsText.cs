/*
 * Keeps every word the path-tracing settings screen shows as static members of one class. There
 * are plain string constants for the title, page names and section headings, a (Name, Tooltip)
 * pair for each option, and lists pairing VsRtx.Settings enum values with their drop-down labels.
 * Small formatters turn a setting's number into the words shown beside its slider. Nothing is
 * written after type initialisation, so callers need no order of calls. The formatters pass
 * composite format strings to Format and fixed words to Get, both imported statically from Tr;
 * Clock and the count in OffOrCount are the only text formatted directly here, with the invariant
 * culture.
 */
namespace VsRtx.Scene.Gui;

using System;
using System.Collections.Generic;
using System.Globalization;
using VsRtx.Settings;
using static VsRtx.Settings.Tr;

/// <summary>
/// The settings screen's words, in one place.
/// </summary>
internal static class SettingsText
{
    /// <summary>
    /// The tab's name. GraphicsNote sends players to "the Path Tracing tab" in its own words, so a
    /// change here has to be matched in that note.
    /// </summary>
    public const string Title = "Path Tracing";

    /// <summary>
    /// The four page names. Tooltips further down point players to a page by these words
    /// (MenuSeeThrough says Settings backdrop is "on the Picture page"), so renaming a page means
    /// editing those strings too.
    /// </summary>
    public const string QualityPage = "Quality";
    public const string PicturePage = "Picture";
    public const string MaterialsPage = "Materials";
    public const string AdvancedPage = "Advanced";

    public const string BorderlessFullscreen = "Borderless fullscreen";

    /// <summary>
    /// Section headings that group rows within the pages. They are bare labels with no tooltip,
    /// unlike the (Name, Tooltip) pairs below.
    /// </summary>
    public const string RayTracingHeading = "Path tracing";
    public const string UpscalingHeading = "Upscaling";
    public const string WorldHeading = "World";
    public const string DisplayHeading = "Display";
    public const string SurfacesHeading = "Surfaces";
    public const string GlassHeading = "Glass and ice";
    public const string ShineHeading = "Shine";
    public const string LightColourHeading = "Light colour";
    public const string EffectsHeading = "Whole-view effects";
    public const string FirstPersonHeading = "First person";
    public const string WaterHeading = "Water";
    public const string ReuseHeading = "Light reuse (RTXDI)";
    public const string RaysHeading = "Rays";
    public const string LampsHeading = "Lamps and cache";
    public const string DebugHeading = "Debug";
    public const string ToneHeading = "Tone mapping";

    public const string Reset = "Reset";

    /// <summary>
    /// The first of the (Name, Tooltip) pairs that every option below uses: Name is the row's
    /// label, Tooltip the longer help text. This tooltip promises that nothing is downloaded
    /// without asking, so any change to how updates are offered must keep that promise true or
    /// reword it.
    /// </summary>
    public static readonly (string Name, string Tooltip) UpdateChecks = ("Check for updates",
        "Each time the game starts, ask the Mod DB whether VSPT, its materials or its runtime has a newer release," +
        " and offer it. Nothing is downloaded without asking.");

    /// <summary>
    /// Heading for the removal section. It carries the mod's full name rather than Title alone.
    /// </summary>
    public const string RemoveHeading = "VSPT: Path Tracing";

    /// <summary>
    /// Words for the bug-report section: its heading, the button, a note under it, and
    /// ReportMaking, the text for while the zip is being built. The note also names the in-world
    /// command, so renaming that command means editing ReportNote.
    /// </summary>
    public const string ReportHeading = "Bug reports";
    public const string ReportButton = "Package logs for a bug report";
    public const string ReportNote = "One zip of your logs and settings, shown in Explorer to drag into Discord. Your Windows user name is left out. In a world: .vspt report.";
    public const string ReportMaking = "Making the report...";

    /// <summary>Button labels for the two-step uninstall: the first click asks, the second does it.</summary>
    public const string RemoveButton = "Remove VSPT";
    /// <summary>
    /// The confirm and cancel labels belong to the second step, offered only after RemoveButton has
    /// been clicked once. The confirm label says "restart" because RemoveNote tells the player the
    /// game restarts.
    /// </summary>
    public const string RemoveConfirm = "Remove and restart";
    public const string RemoveCancel = "Keep it";
    /// <summary>
    /// Tells the player that the mods stay installed and that setup is offered again in the next
    /// world. It must go on matching what removal really does.
    /// </summary>
    public const string RemoveNote = "Puts the game's own engine back and restarts. The mods stay installed; your next world offers setup again.";

    public const string NothingGaveWay = "Everything chosen here can run on this machine.";

    /// <summary>
    /// Words for the game's own Graphics tab while path tracing is on. GraphicsNote lists the
    /// vanilla settings hidden there and points to the tab named by Title. The RayTracing tooltip
    /// describes the reverse: those settings come back when tracing is off.
    /// </summary>
    public const string GraphicsHeading = "Graphics";
    public const string WindowHeading = "Window and performance";
    public const string GraphicsNote = "Path tracing is on, so the game's own renderer's settings are hidden here: its preset," +
        " shadows, ambient occlusion, bloom, god rays, colour grading, resolution and the like do nothing to the traced" +
        " picture. Path tracing's own quality settings are on the Path Tracing tab. Turn path tracing off to see the game's again.";

    /// <summary>
    /// The label for the Vanilla look slider's zero end. VanillaLook's tooltip likewise calls that
    /// end Off.
    /// </summary>
    public const string VanillaLookOff = "Off";

    public const string AutoExposureHeading = "Auto exposure";

    /// <summary>
    /// Off in the smooth-particle and caustics lists is not a named member of either enum but -1
    /// cast to the enum type. SmoothParticlesNames and CausticsNames put these two values first.
    /// Because they are const, every comparison against them compiles to a comparison with -1, so a
    /// stored setting has to hold -1 to match the Off entry.
    /// </summary>
    public const SmoothParticleShapes SmoothParticlesOff = (SmoothParticleShapes)(-1);
    /// <summary>
    /// Lower-case, unlike the other labels, and in the words of ShineGround's tooltip, where 0% is
    /// fully matte.
    /// </summary>
    public const string ShineMatte = "matte";
    public const CausticsLook CausticsOff = (CausticsLook)(-1);
    /// <summary>
    /// One label carries two behaviours, because the CloudDistance tooltip gives Off one meaning
    /// with the game's Volumetric clouds and another with Classic.
    /// </summary>
    public const string CloudDistanceOff = "Off: to the horizon (Volumetric), the game's own (Classic)";

    /// <summary>What paper white and UI white show when they are set to follow the display.</summary>
    public static string FromDisplay(float nits) =>
        Format("From the display ({0:0} nits)", nits);

    /// <summary>
    /// Label for the light-colour sliders' leftmost end. Their tooltips describe that end as the
    /// colour the flame is painted, not a temperature in kelvin.
    /// </summary>
    public const string OwnLightColour = "Its own colour";

    /// <summary>
    /// {0:0} rounds to whole nits, so 203.4 reads "203 nits". FromDisplay uses the same rounding
    /// inside its longer sentence.
    /// </summary>
    public static string Nits(float nits) => Format("{0:0} nits", nits);

    /// <summary>
    /// Always one decimal: 1.5 reads "1.5 s" and 2 reads "2.0 s".
    /// </summary>
    public static string Seconds(float seconds) => Format("{0:0.0} s", seconds);

    /// <summary>
    /// A three-section format: positive values get a plus sign, negative values a minus, and zero
    /// gets a bare "0". So 1.5 reads "+1.5 stops" and -0.5 reads "-0.5 stops". A nonzero value that
    /// rounds to zero at one decimal, such as 0.04 or -0.04, falls to the third section and reads
    /// "0 stops".
    /// </summary>
    public static string Stops(float stops) => Format("{0:+0.0;-0.0;0} stops", stops);

    /// <summary>
    /// Takes an int, so nothing is rounded, and the plain {0} adds no digit grouping: 2700 reads
    /// "2700 K".
    /// </summary>
    public static string Kelvin(int kelvin) => Format("{0} K", kelvin);

    /// <summary>
    /// Two numbers in one label: the multiple to one decimal and the per-second rate rounded to a
    /// whole number. With 2 and 120 it reads "2.0x (120 a second)". Both come from the caller;
    /// nothing here checks that they agree.
    /// </summary>
    public static string GameFrameRateValue(float times, float perSecond) =>
        Format("{0:0.0}x ({1:0} a second)", times, perSecond);

    /// <summary>
    /// The same multiple without the rate: 0.5 reads "0.5x".
    /// </summary>
    public static string GameFrameRateTimes(float times) => Format("{0:0.0}x", times);

    /// <summary>The time-of-day slider's home position: follow what the world's own clock says right now.</summary>
    public static string WorldsOwnTime(float hour) => Format("The world's own ({0})", Clock(hour));

    /// <summary>
    /// Time of day as a 24-hour clock, rounded to the minute. Invariant formatting keeps the colon separator across
    /// all cultures.
    /// </summary>
    public static string Clock(float hour)
    {
        // Hours become whole minutes first, so the hour and the minute are both cut from one
        // rounded number. Rounding each part on its own could print 13:60. MathF.Round sends exact
        // halves to the even neighbour. Example: 13.5 hours is 810 minutes.
        int totalMinutes = (int)MathF.Round(hour * 60.0f);

        // 810 / 60 = 13 and 810 % 60 = 30, giving "13:30". Taking the hour modulo 24 wraps the end
        // of the day: 23.999 rounds to 1440 minutes and prints "00:00", not "24:00". The invariant
        // provider given to string.Create formats the holes the same under every culture, and this
        // result does not pass through Format.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{totalMinutes / 60 % 24:00}:{totalMinutes % 60:00}");
    }

    /// <summary>
    /// Each level doubles the side, because the value is 8 shifted left by levels. Levels 3, 4, 5
    /// and 6 give 64, 128, 256 and 512 blocks, the 64-to-512 range that OceanMeshLevels' tooltip
    /// quotes. Level 0 would give 8.
    /// </summary>
    public static string OceanMeshArea(int levels) => Format("{0} blocks", 8 << levels);

    /// <summary>
    /// Rounds to a whole percent, so 37.6 reads "38%".
    /// </summary>
    public static string Percent(float percent) => Format("{0:0}%", percent);

    public static string CloudCurveValue(int percent, int meetsSeaAt)
    {
        // Exactly zero percent is the flat case. It returns a fixed word through Get and ignores
        // meetsSeaAt altogether.
        if (percent == 0)
            return Get("Flat");

        // N0 adds digit grouping and drops decimals, so 100 and 8192 read "100%: down to the sea
        // 8,192 blocks away" where the culture groups with commas. The caller supplies meetsSeaAt.
        // The CloudCurve tooltip's figures (8,192 at 100%, half that at 400%, twice it at 25%) fit
        // 8,192 divided by the square root of percent/100.
        return Format("{0}%: down to the sea {1:N0} blocks away", percent, meetsSeaAt);
    }

    /// <summary>
    /// Zero is the only value given words. Any other percent prints as it is, so 150 reads "150%".
    /// The argument is an int, so there is no rounding.
    /// </summary>
    public static string WorldCurveValue(int percent) => percent == 0
        ? Get("Off: a level world")
        : Format("{0}%", percent);

    /// <summary>
    /// Only an exact 0 gets the game's-height label. The two-section format puts a sign on both
    /// sides: 12 reads "+12 blocks from the game's height" and -8 reads "-8 blocks from the game's
    /// height". Fractions are rounded to whole blocks.
    /// </summary>
    public static string CloudHeightValue(float blocks) => blocks == 0
        ? Get("The game's height")
        : Format("{0:+0;-0} blocks from the game's height", blocks);

    /// <summary>The percentages a terrain split leaves each side.</summary>
    public static string TerrainBudgetSplit(float farPercent) =>
        Format("{0:0}% near, {1:0}% far", 100.0f - farPercent, farPercent);

    public static string GeometryBudget(float millions)
    {
        // Zero or below means no cap. It is the SceneBudget tooltip's Automatic, and its label
        // comes through Get with no number.
        if (millions <= 0)
            return Get("Automatic: as much as the world needs and the graphics card has room for");

        // Counts 56 MB for each million vertices, in double, then divides by 1024 to get GB.
        // Example: 20 million gives 1,120 MB, which is 1.09375 GB, shown as "At most 20 million
        // vertices, up to about 1.1 GB".
        double megabytes = millions * 56.0;
        return Format("At most {0:0} million vertices, up to about {1:0.0} GB", millions, megabytes / 1024);
    }

    /// <summary>
    /// Rounds to a whole number of frames, so 7.6 reads "8 frames". Pixels below does the same with
    /// "px".
    /// </summary>
    public static string Frames(float frames) => Format("{0:0} frames", frames);

    public static string Pixels(float value) => Format("{0:0} px", value);

    /// <summary>
    /// Zero or below reads "off", the word the DenoiserCeiling tooltip uses for no ceiling.
    /// Otherwise the second number is 2 raised to the stops, which is the linear multiple of paper
    /// white. The default 6 stops reads "6 stops (64x paper white)", and 4 stops reads "16x".
    /// Math.Pow works in double on the float argument.
    /// </summary>
    public static string DenoiserCeilingValue(float stops) =>
        stops <= 0 ? Get("off")
        : Format("{0:0} stops ({1:0}x paper white)", stops, Math.Pow(2.0, stops));

    /// <summary>
    /// Only the off word goes through Get. The count is formatted directly with "0" and the
    /// invariant culture, so 3.6 reads "4" whatever the player's culture.
    /// </summary>
    public static string OffOrCount(float value) => value <= 0 ? Get("off") : value.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// "0.##" keeps up to two decimals and drops trailing zeros: 2 reads "2 blocks", 0.5 reads "0.5
    /// blocks" and 0.25 reads "0.25 blocks".
    /// </summary>
    public static string Blocks(float value) => Format("{0:0.##} blocks", value);

    /// <summary>
    /// Rounds to a whole count, so 4 reads "4 a pixel".
    /// </summary>
    public static string PathsPerPixelTooltip(float value) => Format("{0:0} a pixel", value);

    /// <summary>
    /// The switch between renderers. Its tooltip and GraphicsNote describe the two sides of the
    /// same swap, so they have to change together.
    /// </summary>
    public static readonly (string Name, string Tooltip) RayTracing = (
        "Path tracing",
        "Off hands the picture back to the game's own renderer, and its settings come back to the Graphics tab.");

    /// <summary>
    /// Tells the player that this takes the place of the game's Max FPS and VSync while tracing is
    /// on and gives them back when it is off. If that handover changes, this text must change with
    /// it.
    /// </summary>
    public static readonly (string Name, string Tooltip) GameFrameRate = (
        "Game frame rate",
        "How often the game runs its frames while path tracing, as a multiple of your display's refresh rate. " +
        "Each traced frame shows the newest game frame, so above 1x anything that moves shows sooner, for a little of " +
        "the graphics card's time: 2x is about 6 ms sooner than 1x. Below 1x the traced picture is held to the game's " +
        "frames, which saves power. Turning the camera does not depend on it. It takes the place of the game's " +
        "Max FPS and VSync, which come back when path tracing is off.");

    /// <summary>
    /// Names the settings that no preset changes (Ray Reconstruction, frame generation, RTXDI, the
    /// DLSS mode) and says a hand edit makes the preset Custom. PresetNames keeps Custom as its
    /// last entry for that state.
    /// </summary>
    public static readonly (string Name, string Tooltip) Preset = (
        "Quality",
        "What the ray tracing costs: bounces, which rays see foliage, the radiance cache, RTXDI's light candidates," +
        " and fog (on from High up). Low is the fastest. Ray Reconstruction, frame generation and RTXDI stay on in" +
        " every one, and the DLSS mode is yours to set beside it. Changing one of these by hand makes this Custom.");

    public static readonly (string Name, string Tooltip) Bounces = (
        "Light bounces",
        "How many times light may bounce after it first hits something. More bounces light enclosed spaces better and" +
        " cost frame rate.");

    /// <summary>
    /// The three choices in EmitterLightNames use the tooltip's own words, Direct and first bounce,
    /// Direct only, and Off, so a label renamed there has to be renamed here too.
    /// </summary>
    public static readonly (string Name, string Tooltip) EmitterLight = (
        "Lamp light",
        "How carefully torches, lamps and lava are looked for. Direct and first bounce is the best picture. Direct only is " +
        "faster, most of all by day, and loses a little of their glow around corners. Off leaves lamps to chance: fast, and " +
        "caves turn noisy.");

    /// <summary>
    /// "The two above it" means the entries listed before Direct light only in LightReuseNames:
    /// Full, and Direct and bounced light. Reordering that list would make this wording wrong.
    /// </summary>
    public static readonly (string Name, string Tooltip) LightReuse = (
        "Light reuse",
        "Lamp light at what you see, reused from the last frame and from neighbouring pixels (NVIDIA RTXDI), so a" +
        " torch-lit cave is smooth instead of speckled. Direct light only is the judged setting. The two above it also" +
        " reuse bounced light where the radiance cache is off, with two or three neighbours. Off is the raw path, noisy" +
        " wherever lamps are the light.");

    /// <summary>
    /// "The other two" and "further down" refer to the second and third entries of
    /// FoliageRaysNames, each of which lets more rays pass through foliage. The wording depends on
    /// that order.
    /// </summary>
    public static readonly (string Name, string Tooltip) FoliageRays = (
        "Foliage in bounced light",
        "Leaves, grass and plants are half of what a ray costs in a forest. Every ray is the correct picture. The other two let bounced light pass through foliage: you still see every leaf and its shadow, but it is brighter under trees than it should be. Faster the further down you go.");

    public static readonly (string Name, string Tooltip) Upscaler = (
        "Denoiser and upscaler",
        "DLSS Ray Reconstruction cleans up the ray traced picture and upscales it, and is what the renderer is" +
        " built for. DLSS Super Resolution only upscales, so the picture stays noisy. Off shows the raw samples.");

    public static readonly (string Name, string Tooltip) FrameGenerationInMenus = (
        "Frame generation in menus",
        "Keeps making frames while a menu, the inventory or the chat is open. Off, frame generation pauses there, because" +
        " menus can warp a little as they open and close; on, the frame rate stays the same in them.");

    /// <summary>
    /// The figures follow one rule: frames shown are held to 116 a second on a 120 Hz display, so
    /// traced frames are 116 divided by the multiple. That gives 58 at 2x, 29 at 4x and about 38.7
    /// at 3x. "Up to five" made frames is DLSS 6x in FrameGenerationNames: one traced frame plus
    /// five made ones.
    /// </summary>
    public static readonly (string Name, string Tooltip) FrameGeneration = (
        "Frame generation",
        "Makes frames between the traced ones. It works on the upscaler's picture, so it needs DLSS on. The GUI is never interpolated. It adds a frame of latency and looks best" +
        " from 40 traced frames a second up. AMD FSR 3 makes one on any card. DLSS makes one on an RTX 40 series card and up to five on an RTX 50 series, as many" +
        " as the display can show evenly; it runs with Reflex, shows HDR as HDR10, and keeps the frames shown a little under the display's refresh rate (116 a second" +
        " at 120 Hz), so on a 120 Hz display 2x traces up to 58 frames a second and 4x up to 29. Use a display with a variable refresh rate: there is no vertical" +
        " sync with DLSS here. Menus pause it.");

    public static readonly (string Name, string Tooltip) DlssMode = (
        "DLSS mode",
        "How much smaller than the screen the picture is traced. DLAA traces at full size: sharpest and slowest. Changing" +
        " this restarts DLSS, so the picture takes a moment to settle.");

    /// <summary>
    /// HdrNames offers only Automatic and Off (SDR); no entry forces HDR on.
    /// </summary>
    public static readonly (string Name, string Tooltip) Hdr = (
        "HDR output",
        "Automatic uses HDR when Windows and the display have it switched on.");

    /// <summary>
    /// The slider's leftmost end stands for "what Windows reports", not for a number of nits.
    /// </summary>
    public static readonly (string Name, string Tooltip) Peak = (
        "Display peak brightness",
        "The brightest the display is asked to go. All the way left uses what Windows reports. Setting it above what" +
        " the panel can really do is allowed: the display then does the last of the tone mapping itself.");

    /// <summary>
    /// Following the display means a third of peak, held between 80 and 300 nits. A 600-nit peak
    /// gives 200; a 1,000-nit peak would give 333 and is held to 300; a 200-nit peak would give
    /// about 67 and is lifted to 80. FromDisplay only rounds and shows whatever number it is
    /// handed.
    /// </summary>
    public static readonly (string Name, string Tooltip) PaperWhite = (
        "Paper white",
        "How bright a white surface is on screen in the light around it. All the way left follows the display: a third" +
        " of its peak, from 80 to 300 nits. 203 nits is the broadcast reference; raise it in a bright room.");
    public static readonly (string Name, string Tooltip) UiWhite = (
        "Interface brightness",
        "How bright the game's menus and HUD are on an HDR display. All the way left follows the display, as paper white does.");
    /// <summary>
    /// This is the only text here stating that Direct mouse mode is greyed out while the row is on,
    /// so that greying and this sentence have to stay in step.
    /// </summary>
    public static readonly (string Name, string Tooltip) RawMouseInput = (
        "VSPT mouse input",
        "On: VSPT reads the mouse itself, on a thread of its own, and turns the view from it, so turning stays smooth whatever else holds the game up (OBS's capture among them). Mouse sensitivity, smoothing and Invert Y axis work as before; Windows' pointer speed and Enhance pointer precision no longer change mouse look. Direct mouse mode does nothing while this is on, and is greyed out. Off: the game reads the cursor, as vanilla.");

    /// <summary>
    /// This tooltip and MenuBackground's point at each other by name and by place (Settings
    /// backdrop "on the Picture page", See-through "beside Time of day"). Renaming either label or
    /// moving either row means editing both strings.
    /// </summary>
    public static readonly (string Name, string Tooltip) MenuSeeThrough = (
        "See-through",
        "Shows the world through the settings, so a change can be seen as it is made. Off is the game's own panel." +
        " How dark the settings stay over the world is Settings backdrop, on the Picture page.");

    public static readonly (string Name, string Tooltip) MenuBackground = (
        "Settings backdrop",
        "With See-through on (beside Time of day), how much of the world the settings hide. 0% leaves only" +
        " the text over the world. Applied when the mouse lets go.");

    /// <summary>
    /// The leftmost position is the world's own time, which WorldsOwnTime labels with the current
    /// hour through Clock.
    /// </summary>
    public static readonly (string Name, string Tooltip) TimeOfDay = (
        "Time of day",
        "Shows the sun, the moon and the night sky at another hour of today while the settings are open, to judge a" +
        " change by day and by night. Only the picture: the world's clock does not change. Closing the menu gives the" +
        " world its own time back. All the way left is the world's own time.");

    /// <summary>
    /// In camera stops, where one stop doubles or halves the brightness.
    /// </summary>
    public static readonly (string Name, string Tooltip) ExposureBias = (
        "Exposure",
        "Makes the whole scene brighter or darker, in camera stops. The range is small on purpose:" +
        " dark caves are meant to be dark.");

    public static readonly (string Name, string Tooltip) VanillaLook = (
        "Vanilla look",
        "Gives back the saturation and contrast of the game's own art. Off is the physically lit" +
        " picture as it is; 100% is tuned to sit close to the game without ray tracing.");

    /// <summary>
    /// States which other rows do nothing under each curve: highlight whitening under GT7 and AgX,
    /// paper white under Filmic. ReduceHarshness adds that it works only with Standard.
    /// ToneMappingNames lists the four labels in the order this tooltip describes them.
    /// </summary>
    public static readonly (string Name, string Tooltip) Tone = (
        "Curve",
        "How the picture is fitted to your display. Standard leaves it as lit up to paper white and rolls the highlights" +
        " off. GT7 is Gran Turismo 7's tone mapper, published by Polyphony Digital: deeper shadows, highlights that reach" +
        " the display's peak, and its own way of taking bright colours to white, so highlight whitening does nothing" +
        " with it. Filmic is the tone curve from ACES 2.0, by Daniele Siragusano: it compresses the whole range, so" +
        " sunlit surfaces and skies keep their detail on SDR and dimmer HDR displays. With Filmic, paper white does" +
        " nothing; use Exposure. AgX is Troy Sobotka's curve as Joegen's DRTAgX mod has it: made for SDR, softer, with" +
        " bright colours going to white on their own, so highlight whitening does nothing with it. In HDR it shows the" +
        " same picture at paper white's brightness.");

    /// <summary>
    /// Four of the auto-exposure rows work as a set. Lowest and Highest are offsets in stops from
    /// the default limits, so 0 means the default rather than an extreme. Brighter and Darker set
    /// separate settling times for each direction.
    /// </summary>
    public static readonly (string Name, string Tooltip) AutoExposureAdaptation = (
        "Adaptation strength",
        "How much auto exposure brightens or darkens to follow the light. 100% evens out every change. Lower keeps shade" +
        " darker and bright places brighter, as they look to the eye, and keeps the sunlit world around you from blowing" +
        " out when you stand in shade.");

    public static readonly (string Name, string Tooltip) AutoExposureHighlightProtection = (
        "Highlight protection",
        "Keeps the brightest lit surfaces in view from going brighter than full sun makes them. Standing in shade, auto" +
        " exposure lifts the picture; with this on it stops before the sunlit ground and walls around you blow out. The" +
        " sky is not counted.");

    public static readonly (string Name, string Tooltip) AutoExposureLowest = (
        "Darkest it goes",
        "How far auto exposure may darken the picture for a bright scene: the sky, snow, a sunlit field. Lower lets it" +
        " darken further, so bright scenes keep their highlights; higher keeps bright scenes brighter. In stops from the" +
        " default.");

    public static readonly (string Name, string Tooltip) AutoExposureHighest = (
        "Brightest it goes",
        "How far auto exposure may lift a dark place: caves, nights, interiors. Lower keeps them darker and keeps" +
        " torch-lit walls from blowing out; higher lifts them further. Darkness is part of the game, so the default is" +
        " held back. In stops from the default.");

    public static readonly (string Name, string Tooltip) AutoExposureBrighter = (
        "Adjusting to brighter",
        "How long auto exposure takes to settle when the scene gets brighter, stepping out of a cave into daylight.");

    public static readonly (string Name, string Tooltip) AutoExposureDarker = (
        "Adjusting to darker",
        "How long auto exposure takes to settle when the scene gets darker, going from daylight into a cave.");

    /// <summary>
    /// Both AgX points are in stops from paper white, the black point below and the white point
    /// above. At AgX's own values the span is 12.5 + 4.0 = 16.5 stops.
    /// </summary>
    public static readonly (string Name, string Tooltip) AgxBlackPoint = (
        "AgX black point",
        "How far below paper white AgX reaches black, in stops. Lower keeps more detail in the shadows and flattens the" +
        " picture; higher deepens them. AgX's own is -12.5; Joegen's DRTAgX uses -9.5.");

    public static readonly (string Name, string Tooltip) AgxWhitePoint = (
        "AgX white point",
        "How far above paper white AgX reaches white, in stops. Higher keeps more detail in bright skies and lights and" +
        " darkens the mid-tones; lower brightens them and whites out highlights sooner. AgX's own is +4.0; Joegen's" +
        " DRTAgX uses +3.2.");

    /// <summary>
    /// At 100%, three things each move by one stop: the whole picture, the lift on dark places, and
    /// the shade a few stops under white. 200% makes each of them two stops. Only Standard tone
    /// mapping applies it, which Tone's tooltip confirms from the other side.
    /// </summary>
    public static readonly (string Name, string Tooltip) ReduceHarshness = (
        "Reduce harshness",
        "Softens the contrast between light and shade. At 100% the picture is a stop darker, auto exposure lifts dark" +
        " places a stop less, and shade a few stops darker than a lit white surface is brought up a stop, so sunlit" +
        " surfaces and torch-lit walls blow out less while shade keeps its detail. 200% doubles all three; 0% is none." +
        " The deepest shadow, a cave with no light in it, stays dark. Standard tone mapping only.");

    public static readonly (string Name, string Tooltip) HighlightWhitening = (
        "Highlight whitening",
        "How far the brightest lights, a torch's flame or white-hot metal, go towards white as they reach your" +
        " display's limit. Off keeps their colour, and the display clips them to gold; 100% takes them all the" +
        " way to white.");

    public static readonly (string Name, string Tooltip) RadianceCache = (
        "Radiance cache",
        "Remembers how much light each patch of the world gives off, and uses that for bounced light instead of" +
        " working it out afresh every frame. Smoother bounced light and a good deal faster, most of all at night and in" +
        " caves.");

    /// <summary>
    /// Depends on two other rows, the radiance cache and light reuse. With the cache off, the row
    /// has nothing to read.
    /// </summary>
    public static readonly (string Name, string Tooltip) CacheExtraRays = (
        "Extra cache rays",
        "More rays from each pixel that read the radiance cache for bounced light, averaged: smoother bounced light," +
        " each ray costing about as much as a bounce. Needs the radiance cache and light reuse. Off is the cache" +
        " alone.");

    /// <summary>
    /// The labels match SmoothParticlesNames: 2D only is FlatOnly, 2D and 3D is FlatAndCubes, and
    /// Off is the -1 value SmoothParticlesOff. It needs DLSS Ray Reconstruction, one of the three
    /// UpscalerNames choices.
    /// </summary>
    public static readonly (string Name, string Tooltip) SmoothParticles = (
        "Smooth particles",
        "Draws particles without the speckle: in a layer of their own, lit by the light the game gives them and the sun, laid over the picture" +
        " after DLSS Ray Reconstruction. 2D and 3D takes them all. 2D only takes the flat ones (smoke, flames, rain) and" +
        " leaves the cubes (sparks, crumbs, the bits a broken block throws) traced with the rest of the world. Off, every" +
        " particle is path traced like everything else, which dithers them. Needs DLSS Ray Reconstruction.");

    public static readonly (string Name, string Tooltip) LampBrightness = (
        "Lamp brightness",
        "What torches, lanterns and lava give off, against the materials as authored at 100%. Turn it up if caves read too" +
        " dark with a torch in hand; it changes nothing about how the light is found, only how much there is.");

    /// <summary>
    /// Shadows, caustics and water steps share the Smooth and Texelated words, and each tooltip
    /// cites the others as the model. A label renamed in one place should be renamed in all.
    /// </summary>
    public static readonly (string Name, string Tooltip) ShadowLook = (
        "Shadows",
        "How the edges of shadows are drawn, from the sun, the moon and every lamp. Smooth draws them as fine" +
        " as the light casts them. Texelated lights or shadows each texel of a surface whole, so a shadow's edge" +
        " steps along the texels, the way texelated caustics are drawn. It costs nothing measurable.");

    public static readonly (string Name, string Tooltip) NormalStrength = (
        "Normal map strength",
        "How deep the bumps and grooves in a surface are. 100% is the relief as it was drawn. Lower flattens it, and 0%" +
        " turns it off altogether, which is the quickest way to see what the normal maps are doing. Above 100%" +
        " exaggerates it. It costs nothing either way.");

    /// <summary>
    /// Takes the place of the general normal strength for glass, panes and ice only, so the two
    /// sliders never combine on one surface.
    /// </summary>
    public static readonly (string Name, string Tooltip) GlassNormalStrength = (
        "Glass normal map strength",
        "Normal map strength for glass, window panes and ice, in place of the general one. Their bumps bend what you see" +
        " through them, so turn this down if the view through glass looks warped; 0% makes every pane perfectly flat." +
        " It costs nothing either way.");

    /// <summary>
    /// The four rows after this one begin "The same for" and rely on this tooltip to explain what
    /// the shine percentage means. This one has to remain the full explanation.
    /// </summary>
    public static readonly (string Name, string Tooltip) ShineGround = (
        "Soil and sand",
        "How much soil, grass, sand, gravel and snow reflect: the sheen of the sky on them, strongest when you" +
        " look across them. 100% is what a flat surface of the material reflects. Real grass and loose soil" +
        " hide most of that among their blades and clods, which a block's flat face cannot, so turn it down if" +
        " the ground looks glossy; 0% is fully matte. Puddles still shine. It costs nothing.");

    public static readonly (string Name, string Tooltip) ShinePlants = (
        "Plants and leaves",
        "The same for grass tufts, flowers, crops and leaves. It costs nothing.");

    public static readonly (string Name, string Tooltip) ShineWood = (
        "Wood",
        "The same for logs, planks and everything else made of wood. It costs nothing.");

    public static readonly (string Name, string Tooltip) ShineStone = (
        "Stone and brick",
        "The same for stone, brick, pottery and ore. Polished metal in them keeps its shine. It costs nothing.");

    public static readonly (string Name, string Tooltip) ShineOther = (
        "Everything else",
        "The same for every other block, and for items and creatures: cloth, leather, skin and fur among them." +
        " Metal keeps its shine whatever these say, and glass, water and ice are not affected. It costs nothing.");

    public static readonly (string Name, string Tooltip) Translucency = (
        "Translucency",
        "How much light passes through translucent things: the glow of leaves, grass and cloth with the sun behind" +
        " them, and how far you can see into ice, resin and crystals. 100% is the materials as authored. Lower makes" +
        " them more solid, 0% lets nothing through; higher makes them clearer. It costs nothing either way.");

    public static readonly (string Name, string Tooltip) Fog = (
        "Fog",
        "Fog and mist that light really travels through: distance fades into it, and the sun throws shafts through it." +
        " Off keeps the air clear whatever the weather, and is a little faster.");

    /// <summary>
    /// Its modes are the OceanWavesNames entries Off, Shading and Waves near you. Only Waves near
    /// you raises real wave geometry, within 64 blocks, and OceanMeshLevels widens that area.
    /// </summary>
    public static readonly (string Name, string Tooltip) OceanWaves = (
        "Ocean waves",
        "Real sea waves on open water, from a wave spectrum that follows the wind and grows towards the open sea. Shading puts them" +
        " on the water's surface for a fraction of a millisecond a frame; Waves near you also raises them as real waves within" +
        " 64 blocks of you, which costs more. Off leaves the sea with the small ripples lakes have.");

    /// <summary>
    /// Its value is shown through OceanMeshArea. 64 to 512 blocks across is three doublings: 64,
    /// 128, 256, 512.
    /// </summary>
    public static readonly (string Name, string Tooltip) OceanMeshLevels = (
        "Wave area",
        "How far out the sea's waves are real waves under Waves near you, from 64 to 512 blocks across. Beyond it they" +
        " are drawn on the flat water. Each step doubles the area and costs a little more, mostly in building it every frame.");

    public static readonly (string Name, string Tooltip) OceanFoam = (
        "Foam",
        "How much foam the sea has: the whitecaps where the waves crest and break, the trails they leave, the surf along" +
        " the shore and the churn round a boat. 100% as designed, more crests breaking the stronger the wind; 0% none." +
        " Needs Ocean waves. Costs nothing measurable.");

    public static readonly (string Name, string Tooltip) WaterScattering = (
        "Light in the water",
        "Water that scatters the light passing through it: shafts of sunlight under water, broken by the waves and by" +
        " whatever floats, and the glow of a wave with the sun behind it. A shadow ray more where you look into water;" +
        " off, water only absorbs.");

    /// <summary>
    /// "Texelated in High and Ultra" is what those quality presets choose. CausticsNames puts the
    /// -1 Off first, then Smooth and Texelated.
    /// </summary>
    public static readonly (string Name, string Tooltip) WaterCaustics = (
        "Caustics",
        "Sunlight bent by the waves into a web of bright, moving lines on whatever is under the water, traced from the" +
        " sun. Smooth draws the lines as fine as they land; Texelated draws them once a texel, the way the water's" +
        " surface is drawn. Texelated in High and Ultra; it costs about a millisecond where there is water about you," +
        " and nothing where there is none.");

    public static readonly (string Name, string Tooltip) FogDensity = (
        "Fog density",
        "How thick the weather's fog is. 100% is what the game asks for. Thick fog costs frame rate.");

    /// <summary>
    /// Blocks here is the FarTerrainShape.Voxels entry in FarTerrainShapeNames.
    /// </summary>
    public static readonly (string Name, string Tooltip) FarTerrainShape = (
        "Far terrain",
        "The land past the loaded chunks, out to the horizon, drawn from the terrain sampler. Blocks shows it as columns" +
        " of blocks with walls between them, like the world it continues. Smooth is a smooth surface with the blocks'" +
        " steps painted on. Off ends the world at the loaded chunks, and the server stops sampling for it. Needs" +
        " Algernon's Terrain Sampler.");

    /// <summary>
    /// FarTerrainFacesNames maps Vanilla to Game-style, Lit to Sunlit and Plain to Even.
    /// </summary>
    public static readonly (string Name, string Tooltip) FarTerrainFaces = (
        "Far terrain sides",
        "How the far terrain's sides are shaded. Game-style is the game's own shading by the way a side faces, the same" +
        " at any time of day. Sunlit leaves the sides to the sun and sky: bright towards the sun, dark away from it." +
        " Even shades every side alike.");

    public static readonly (string Name, string Tooltip) FarTerrainDistance = (
        "Far terrain distance",
        "How far out the far terrain reaches, in blocks. Farther shows more of the horizon and takes more video memory" +
        " and server time to sample. On a graphics card with 8 GB or less, a nearer far terrain leaves room for more" +
        " real chunks around you.");

    /// <summary>
    /// The far share runs from none up to three quarters. TerrainBudgetSplit shows the remainder as
    /// near, so the right end reads "25% near, 75% far" and a share of 40 reads "60% near, 40%
    /// far".
    /// </summary>
    public static readonly (string Name, string Tooltip) TerrainBudget = (
        "Near and far terrain",
        "How the geometry budget is shared between the real chunks around you and the far terrain. The far terrain" +
        " never takes more than its share; the real chunks use whatever it leaves. Left keeps everything for the real" +
        " chunks and shows no far terrain; right gives the far terrain up to three quarters for more horizon. The" +
        " chunks right beside you are always kept. Matters most on a graphics card with 8 GB or less.");

    /// <summary>
    /// Fading over the last fifth means that at 5,000 blocks the clouds start fading at 4,000.
    /// </summary>
    public static readonly (string Name, string Tooltip) CloudDistance = (
        "Cloud distance",
        "How far out the clouds are drawn, in blocks; they fade out over the last fifth. Past the game's own clouds," +
        " a few hundred blocks out, they are worked out from the game's weather. With the game's Clouds setting at" +
        " Volumetric, Off draws them all the way to the horizon. With Classic, Off shows the game's own clouds alone," +
        " and to reach the horizon they need to be drawn at least as far as Cloud curvature brings them down to the" +
        " sea. Farther takes a little more work.");

    public static readonly (string Name, string Tooltip) CloudHeight = (
        "Cloud height",
        "How high the clouds are, in blocks above or below where the game puts them. They still come down to the sea" +
        " where Cloud curvature says, so higher clouds curve a little more. Lightning still reaches from the clouds to" +
        " the ground.");

    /// <summary>
    /// The 0 case is the one CloudCurveValue labels Flat, and the 8,192 figure is the distance that
    /// label is given at 100%.
    /// </summary>
    public static readonly (string Name, string Tooltip) CloudCurve = (
        "Cloud curvature",
        "How sharply the clouds curve down towards the horizon. At 100% they come down to meet the sea 8,192 blocks away," +
        " whatever their height, or sooner where Cloud distance ends them first; at 400% half as far, at 25% twice" +
        " as far. The game's Classic and Volumetric clouds curve alike. They never curve less than the land under them." +
        " 0 keeps them flat, and so does Cloud distance Off for the Classic clouds.");

    /// <summary>
    /// The low, middle and high layers and the rain curtains act only with Volumetric clouds, as
    /// each of these tooltips ends.
    /// </summary>
    public static readonly (string Name, string Tooltip) CloudLowLayer = (
        "Low clouds",
        "The new clouds' lowest layer: cumulus, the towers of a storm, and the grey decks of an overcast or rainy day." +
        " Off saves the most frame time of the layers. Only with the game's Clouds setting at Volumetric.");

    public static readonly (string Name, string Tooltip) CloudMiddleLayer = (
        "Middle clouds",
        "A thin layer above the low clouds: altocumulus, rows of small puffs, and altostratus, a grey veil before a" +
        " front. Only with the game's Clouds setting at Volumetric.");

    public static readonly (string Name, string Tooltip) CloudHighLayer = (
        "High clouds",
        "The highest layer: cirrus wisps, cirrocumulus grains and a cirrostratus veil. Only with the game's Clouds" +
        " setting at Volumetric.");

    public static readonly (string Name, string Tooltip) RainCurtains = (
        "Rain curtains",
        "Grey shafts of rain or snow under raining clouds, seen from far away. Near you the game's own rain falls" +
        " either way. Only with the game's Clouds setting at Volumetric.");

    /// <summary>
    /// The quality presets set this row. CloudQualityNames lists Low through Ultra in rising cost.
    /// </summary>
    public static readonly (string Name, string Tooltip) CloudQuality = (
        "Cloud quality",
        "How much of the new clouds is worked out afresh each frame, the rest carried over from the frames before." +
        " Lower is faster: Medium about a third of High's cost at 4K from a low render resolution, and the same" +
        " clouds standing still, with some grain on rain curtains and the finest wisps while you turn. Low is" +
        " cheaper again, with more grain and softer small clouds on the move. Ultra works out every pixel at" +
        " every DLSS mode, the most at Quality and DLAA. The quality presets set it. Only with the game's" +
        " Clouds setting at Volumetric.");

    public static readonly (string Name, string Tooltip) CloudStyle = (
        "Cloud style",
        "How the new clouds look. Smooth: the grey decks of an overcast are a soft haze, as see-through as the game's" +
        " own clouds. Crisp: the same decks as dense, puffy cells with gaps of sky between them, every cloud solid with" +
        " a clear edge, and no thin wisps. A matter of taste; neither costs more than the other." +
        " Only with the game's Clouds setting at Volumetric.");

    /// <summary>
    /// At 100%, land 4,096 blocks away sits 128 blocks lower. WorldCurveValue shows the percent and
    /// labels 0 as a level world.
    /// </summary>
    public static readonly (string Name, string Tooltip) WorldCurve = (
        "World curvature",
        "How far the land and the sea curve down towards the horizon past your view distance, as on a small round" +
        " world. Everything nearer stays as it is. At 100% land 4,096 blocks away is 128 blocks lower; the clouds curve" +
        " down with it. Costs some frame time with the far terrain in view. Off keeps the world level.");

    /// <summary>
    /// The value label comes from GeometryBudget, whose zero-or-below case is this tooltip's
    /// Automatic. The setting is read when the renderer starts, so a change waits for the next
    /// world load.
    /// </summary>
    public static readonly (string Name, string Tooltip) SceneBudget = (
        "Geometry budget",
        "How much of the world's geometry the tracer may hold. Automatic grows it as the world needs, as far as your" +
        " graphics card's memory allows with room to spare; leave it there unless you want to keep video memory for" +
        " something else. A number caps it, in millions of vertices. When the world needs more than there is room for," +
        " the farthest terrain is not traced. Taken when the renderer starts, so a change takes effect the next time" +
        " you load a world.");

    public static readonly (string Name, string Tooltip) DebugView = (
        "Debug view",
        "Shows one of the renderer's internal buffers in place of the picture.");

    /// <summary>
    /// Remembered across sessions like any setting, so the tooltip asks players to set it back to
    /// None, the first entry of TestEffectNames.
    /// </summary>
    public static readonly (string Name, string Tooltip) TestEffect = (
        "Test effect",
        "Forces one of the game's whole-view effects on at full strength, as if you were drunk, freezing or caught in a" +
        " temporal storm, so it can be judged. Remembered like any setting: set it back to None when done.");

    /// <summary>
    /// While the debug screen is up, timing every frame costs about 1 ms and timing one in four
    /// about 0.2 ms.
    /// </summary>
    public static readonly (string Name, string Tooltip) ProfileOneInFour = (
        "Profile one frame in four",
        "The GPU breakdown on the debug screen (Ctrl+F3) times the ray tracing on one frame in four instead of every" +
        " frame. It costs about 0.2 ms a frame while the screen is up instead of 1 ms; off, every frame is timed, the" +
        " most exact split. Nothing is timed while the debug screen is closed.");

    // Light reuse: library on top, then the stages and their knobs as the library applies them
    public static readonly (string Name, string Tooltip) ReuseLibrary = (
        "NVIDIA RTXDI",
        "Light reuse through NVIDIA's RTXDI library, judged the best yet on 2026-09-24. Off is our own reservoirs from before" +
        " it, for a comparison; the rows below it then mean less.");

    /// <summary>
    /// Each reuse row names the value "the renderer as it stands" uses, so together they record its
    /// defaults. Temporal reuse, spatial reuse, the BRDF candidate, initial visibility and bias
    /// rays are on; permutation is off. There are 8 candidates and 1 spatial sample within 32
    /// render pixels, with a disocclusion boost of 8.
    /// </summary>
    public static readonly (string Name, string Tooltip) ReuseTemporal = (
        "Temporal reuse",
        "Merges last frame's reservoir into this one's, so a lamp's light builds up over several frames instead of" +
        " starting fresh each time. On is the renderer as it stands.");

    public static readonly (string Name, string Tooltip) ReuseSpatial = (
        "Spatial reuse",
        "Merges neighbouring pixels' reservoirs into this one's, spreading a good sample sideways as well as forwards in" +
        " time. On is the renderer as it stands.");

    /// <summary>
    /// Off is the default; 20 frames is the count the tooltip gives for NVIDIA's choice.
    /// </summary>
    public static readonly (string Name, string Tooltip) ReuseHistoryFrames = (
        "History",
        "How many frames of history a reservoir may carry before it is let go. More is smoother, slower to react when" +
        " a lamp moves, and (Robin, 2026-09-24) noisier and blurrier; off is the default, 20 is NVIDIA's.");

    public static readonly (string Name, string Tooltip) ReuseCandidates = (
        "Reuse candidates",
        "How many lights a pixel draws every frame from the cells around you, before any reuse, keeping the best one. More" +
        " is less noisy and costs frame rate. 8 is the renderer as it stands.");

    public static readonly (string Name, string Tooltip) ReuseBrdfCandidate = (
        "BRDF candidate",
        "One more candidate a frame from wherever the surface's own reflection sends a ray, so a lamp it happens to" +
        " hit counts too; merged with the drawn ones by MIS. On is the renderer as it stands.");

    public static readonly (string Name, string Tooltip) ReuseInitialVisibility = (
        "Initial visibility",
        "A shadow ray to the candidate a pixel keeps, before any reuse, so a light hidden behind rock is not passed on" +
        " to neighbours and later frames. On is the renderer as it stands.");

    public static readonly (string Name, string Tooltip) ReuseBiasRays = (
        "Bias correction rays",
        "When reusing a neighbour's or last frame's sample, traces its visibility from that surface too, which keeps" +
        " the picture exact where surfaces differ. Off is faster and a little dark at edges. On is the renderer as it" +
        " stands.");

    public static readonly (string Name, string Tooltip) ReusePermutation = (
        "Permutation sampling",
        "Temporal reuse reads last frame from a shuffled nearby pixel rather than the same one, which breaks up the" +
        " blotchy correlation reuse can leave, at the cost of a little darkness (4% over the torch cave). Off is the" +
        " renderer as it stands.");

    public static readonly (string Name, string Tooltip) ReuseSpatialSamples = (
        "Spatial samples",
        "How many neighbours a pixel merges in the spatial pass. More is smoother and costs a ray each. 1 is the" +
        " renderer as it stands.");

    public static readonly (string Name, string Tooltip) ReuseSpatialRadius = (
        "Spatial radius",
        "How far, in render pixels, the spatial pass looks for neighbours. 32 is the renderer as it stands.");

    public static readonly (string Name, string Tooltip) ReuseDisocclusionBoost = (
        "Disocclusion boost",
        "Extra neighbours for a pixel that has little history yet, such as one just uncovered, so it catches up. 8 is the" +
        " renderer as it stands.");

    /// <summary>
    /// The path's own lamp sampling: 4 light draws by default, used where the reuse rows above do
    /// not apply.
    /// </summary>
    public static readonly (string Name, string Tooltip) LightCandidates = (
        "Light candidates (path)",
        "Light draws for the path's own lamp sampling: with light reuse off, at later bounces, and in the radiance" +
        " cache. 4 is the renderer as it stands.");

    /// <summary>
    /// A percentage of each frame's light draws; 50% splits them evenly between held lamps and the
    /// world's.
    /// </summary>
    public static readonly (string Name, string Tooltip) HeldLampShare = (
        "Held lamp share",
        "What percentage of a frame's light draws go to lamps held in hands, rather than the world's own. 50% is the" +
        " renderer as it stands.");

    public static readonly (string Name, string Tooltip) CacheResponsiveLamps = (
        "Responsive cache lamps",
        "Keeps a moving lamp's light in the radiance cache's short-memory entries, so it catches up quickly, rather" +
        " than treating it like any other light. On is the renderer as it stands.");

    public static readonly (string Name, string Tooltip) VanillaSky = (
        "Vanilla sky colours",
        "Takes the sky's colours towards the game's own painted sky: its oranges, pinks and purples at sunrise and" +
        " sunset. The sky keeps its brightness, and what it lights takes its colour with it, the sun's light included." +
        " 0% is the sky the atmosphere gives.");

    public static readonly (string Name, string Tooltip) Puddles = (
        "Puddles",
        "How wet the ground gets in the rain: stone and wood darken and gleam, puddles gather in hollows and between" +
        " cobbles, and soil and grass soak most of it up. 100% is as wet as the weather makes it; lower dries it, and" +
        " 0% turns it off.");

    public static readonly (string Name, string Tooltip) WaterWaves = (
        "Waves",
        "How steep the waves on water are, as a percentage of their design. The wind still makes them rougher or" +
        " calmer. 0% is a flat mirror, 200% twice as steep.");

    /// <summary>
    /// 0% takes the colour from the climate and 100% is the open ocean's blue everywhere; values
    /// between move towards the ocean blue.
    /// </summary>
    public static readonly (string Name, string Tooltip) SeaBlue = (
        "Sea blue",
        "How blue the sea is. 0% takes its colour from the climate, as the game's own water does: teal where it is cold,"
        + " deep blue where it is hot and dry, green where it is hot and wet, and bluer and clearer out at sea."
        + " Higher moves it towards the open ocean's blue everywhere, the coast and the shallows too; 100% is the"
        + " open ocean's blue wherever you are.");

    public static readonly (string Name, string Tooltip) UnderwaterMurk = (
        "Underwater murk",
        "How murky water is when your eye is under it, as a percentage of the game's own: the water's colour over what" +
        " is far off, the way the game's underwater fog shows it. 0% is clear water, dimmed only by what it absorbs.");

    public static readonly (string Name, string Tooltip) UnderwaterExposure = (
        "Underwater exposure",
        "Added to the exposure while your eye is under water. The exposure adapts to how much light there is, so it" +
        " brightens a dim underwater scene back towards an everyday one; lower this to keep the water darker, raise" +
        " it to see further.");

    /// <summary>
    /// AvoidClipNames lists Lights only first, the choice this tooltip names as the default.
    /// </summary>
    public static readonly (string Name, string Tooltip) AvoidClip = (
        "Keep held items out of walls",
        "Which held items are moved back out of a wall you push them into. A light inside a wall lights nothing, so" +
        " lights only is the default; all moves tools too, none leaves everything where the game puts it.");

    public static readonly (string Name, string Tooltip) HandsInFront = (
        "Hands in front of the world",
        "In first person, your arms and what they hold are drawn in front of everything, as the game draws them, so a" +
        " tool never disappears into a wall. Lights are not: they stay in the world to light it.");

    public static readonly (string Name, string Tooltip) HeldItemParticles = (
        "Held item particles",
        "The embers, flames and smoke of a torch, lamp or candle somebody carries. The game gives held items none; off," +
        " the mod spawns none either.");

    /// <summary>
    /// This row and OwnBodyPlain are the same idea for immersive and for plain first person. Only
    /// the immersive one lets you see your head in reflections.
    /// </summary>
    public static readonly (string Name, string Tooltip) OwnBodyImmersive = (
        "Your body, immersive",
        "In immersive first person, your whole body is in the scene for everything but your own eye: it casts your" +
        " shadow, and you see yourself in mirrors, glass and water, head and all.");

    public static readonly (string Name, string Tooltip) TerrainDetailByDistance = (
        "Detail by distance",
        "Trace distant chunks at the detail the game itself draws there: grass and small plants fade out with distance, as they do without" +
        " ray tracing. Off, every chunk is traced at full detail however far away. Measured no faster on an RTX 5080, so" +
        " off by default; worth trying on a slower card.");

    /// <summary>
    /// Its cost figure depends on far terrain: about 0.07 ms a frame with it on, less without it.
    /// </summary>
    public static readonly (string Name, string Tooltip) WorldEdge = (
        "Dark caves at the view distance",
        "Keeps a cave that runs past your view distance dark. Off, light that leaves the loaded" +
        " world through its side counts as sky however deep it starts, so a big cave that reaches the" +
        " edge is lit by daylight from its far end. On, light that leaves below the land there is" +
        " blocked. Costs about 0.07 ms a frame with the far terrain on, less without.");

    public static readonly (string Name, string Tooltip) OwnBodyPlain = (
        "Your body, first person",
        "In plain first person, your body is in the scene for everything but your own eye: it casts your shadow, and you see yourself in" +
        " mirrors, glass and water. You still see only your arms.");

    /// <summary>
    /// Each perception row scales one of the game's effects, with 100% the game's strength and 0%
    /// off. TestEffect forces the same effects on at full strength so they can be judged.
    /// </summary>
    public static readonly (string Name, string Tooltip) PerceptionWarp = (
        "Glitch: bent space",
        "How strongly temporal instability and storms bend the camera's rays through a drifting field, so the world" +
        " appears to warp, more with distance, while its light stays right. 100% is the game's own strength; 0% turns it off.");

    public static readonly (string Name, string Tooltip) PerceptionRust = (
        "Glitch: rust",
        "How strongly temporal instability and storms rust the surfaces around you: redder, darker and rougher, creeping." +
        " 100% is the game's own strength; 0% turns it off.");

    public static readonly (string Name, string Tooltip) PerceptionDrunk = (
        "Drunkenness",
        "How strongly being drunk doubles what you see and sets the focus wandering. 100% is the game's own strength; 0% turns it off.");

    public static readonly (string Name, string Tooltip) PerceptionPsychedelic = (
        "Mushrooms",
        "How strongly eating mushrooms such as liberty caps and blue meanies splits colours into rainbows at every edge." +
        " The rainbows are noisy by nature, so turn this down if they are too much. 100% is the game's own strength; 0% turns it off.");

    public static readonly (string Name, string Tooltip) PerceptionFrost = (
        "Cold",
        "How strongly freezing frosts the edges of your view, like a frosted lens. 100% is the game's own strength; 0% turns it off.");

    public static readonly (string Name, string Tooltip) PerceptionDamage = (
        "Damage overlay",
        "How strongly the red vignette towards whatever hurt you, and the sepia of low health, show. 100% is the game's own" +
        " strength; 0% turns it off.");

    // Light colour: the light's tint, separate from how bright it is
    public static readonly (string Name, string Tooltip) TorchColour = (
        "Torches",
        "The colour of torches' light, as a colour temperature: lower is redder, higher whiter. 1900 K is a candle's" +
        " flame, 2700 K a household bulb's. All the way left is the colour the torch's flame is painted, a deep" +
        " orange-red. The light is as bright whatever its colour, and it costs nothing.");

    /// <summary>
    /// The later light-colour rows begin "The same for" and rely on TorchColour's explanation of
    /// the kelvin scale and of its leftmost end. Lanterns at 3400 K and candles at 1900 K are
    /// quoted as their own colours.
    /// </summary>
    public static readonly (string Name, string Tooltip) LanternColour = (
        "Lanterns",
        "The same for lanterns and the paper lantern. Their own colour is 3400 K.");

    public static readonly (string Name, string Tooltip) OilLampColour = (
        "Oil lamps",
        "The same for oil lamps. Their own colour is the amber of their painted flame.");

    public static readonly (string Name, string Tooltip) CandleColour = (
        "Candles",
        "The same for candles and chandeliers. Their own colour is 1900 K.");

    public static readonly (string Name, string Tooltip) FireColour = (
        "Fire",
        "The same for firepits and fire's own flames.");

    /// <summary>
    /// Off treats every face as a thin pane; panes are thin either way, which is why they barely
    /// change.
    /// </summary>
    public static readonly (string Name, string Tooltip) SolidGlass = (
        "Solid glass",
        "An experiment: glass blocks, panes and ice bend light as water does, as if each were solid glass, so the view" +
        " through a glass block shifts and its sides can mirror. Off treats every face as a thin pane, which lets the" +
        " view through straight. Panes are thin either way, so they barely change. It costs little.");

    public static readonly (string Name, string Tooltip) RoughGlass = (
        "Rough glass",
        "Satin and frosted glass soften what is seen through them, as real frosted glass does. Off, every glass face" +
        " is traced as if polished, so a frosted pane breaks the view into speckle instead of blurring it. Clear glass" +
        " is the same either way.");

    public static readonly (string Name, string Tooltip) GlassBodyLight = (
        "Light through glass bodies",
        "Milky glass and stone that let light through, such as opal, alabaster and onyx, glow when lit from behind." +
        " Only materials that ask for it do this, so vanilla glass and ice look the same either way. Where such glass" +
        " fills the view it costs about a millisecond a frame; elsewhere nothing.");

    public static readonly (string Name, string Tooltip) HistoryMask = (
        "Clear history on block changes",
        "Where a block just changed (a ground storage item picked up, a block broken), the pixels that changed start" +
        " their temporal history again, so nothing ghosts there. On is the renderer as it stands.");

    /// <summary>
    /// The value label comes from DenoiserCeilingValue. The 6-stop default is 2^6 = 64 times paper
    /// white, and zero or below reads off.
    /// </summary>
    public static readonly (string Name, string Tooltip) DenoiserCeiling = (
        "Denoiser highlight ceiling",
        "How bright a pixel may be when it reaches the denoiser, in stops above paper white. Ray Reconstruction goes" +
        " grainy over the whole picture while a torch's or lamp's flame is in view in the dark; a ceiling keeps it" +
        " crisp. 6 stops, the default, changes little on screen; off is the renderer as it was.");

    public static readonly (string Name, string Tooltip) PathsPerPixel = (
        "Paths per pixel",
        "Whole paths traced through each pixel every frame and averaged: less noise of every kind, at about that many" +
        " times the cost of the tracing. For seeing what more rays buy. 1 is the renderer as it stands.");

    /// <summary>
    /// The presets set it: one in two on Low and Medium, three in four on High, and every pixel on
    /// Ultra, the three entries of BounceRateNames.
    /// </summary>
    public static readonly (string Name, string Tooltip) BounceRate = (
        "Bounces traced",
        "How many pixels follow the light on past the first surface they see, each frame. Fewer is faster, and Ray" +
        " Reconstruction fills in the rest from the frames before and the pixels around, with more shimmer in the" +
        " light from the sky and from other surfaces, most of all in motion and in dim caves. Sunlight, lamp light," +
        " reflections and everything you see directly stay at every pixel. The quality presets set it: one in two" +
        " on Low and Medium, three in four on High, every pixel on Ultra.");

    /// <summary>
    /// Custom comes last and is the state the Preset tooltip says any hand change falls into.
    /// </summary>
    public static readonly IReadOnlyList<(QualityPreset Choice, string Name)> PresetNames =
    [
        (QualityPreset.Low, "Low"),
        (QualityPreset.Medium, "Medium"),
        (QualityPreset.High, "High"),
        (QualityPreset.Ultra, "Ultra"),
        (QualityPreset.Custom, "Custom"),
    ];

    /// <summary>
    /// With 16 cells a side, the default two-block cell covers 32 blocks a side. A one-block cell
    /// would cover 16, which is why smaller cells reach less of the world.
    /// </summary>
    public static readonly (string Name, string Tooltip) RegirCellSize = (
        "Light cell size",
        "Light reuse draws its candidates from small cells around you that choose their lights afresh every frame by" +
        " how bright each would be there (ReGIR). Smaller cells know better which lamp is nearest and cover less" +
        " of the world around you (16 cells a side). Two blocks is the renderer as it stands.");

    public static readonly (string Name, string Tooltip) LightDistance = (
        "Light distance",
        "How far from you light reuse finds lamps. A lamp farther away lights what you see only by the light it" +
        " bounces, so the ground and walls round a distant lantern stay dark. Farther reaches more distant lamps," +
        " but nearer ones get fewer of the draws and their light is noisier, most of all where there are many lamps" +
        " or a lot of lava. 64 blocks is the renderer as it stands.");

    /// <summary>
    /// Ray Reconstruction comes first as the mode the Upscaler tooltip calls what the renderer is
    /// built for; Off comes last.
    /// </summary>
    public static readonly IReadOnlyList<(Upscaler Value, string Name)> UpscalerNames = [
        (Settings.Upscaler.DlssRayReconstruction, "DLSS Ray Reconstruction"),
        (Settings.Upscaler.DlssSuperResolution, "DLSS Super Resolution"),
        (Settings.Upscaler.Off, "Off"),
    ];

    public static readonly IReadOnlyList<(LightReuse Value, string Name)> LightReuseNames = [
        (Settings.LightReuse.Full, "Full"),
        (Settings.LightReuse.DirectAndIndirect, "Direct and bounced light"),
        (Settings.LightReuse.Direct, "Direct light only"),
        (Settings.LightReuse.Off, "Off"),
    ];

    public static readonly IReadOnlyList<(EmitterLight Value, string Name)> EmitterLightNames = [
        (Settings.EmitterLight.DirectAndBounce, "Direct and first bounce"),
        (Settings.EmitterLight.Direct, "Direct only"),
        (Settings.EmitterLight.Off, "Off"),
    ];

    public static readonly IReadOnlyList<(FarTerrainShape Value, string Name)> FarTerrainShapeNames = [
        (Settings.FarTerrainShape.Voxels, "Blocks"),
        (Settings.FarTerrainShape.Smooth, "Smooth"),
        (Settings.FarTerrainShape.Off, "Off"),
    ];

    public static readonly IReadOnlyList<(FarTerrainFaces Value, string Name)> FarTerrainFacesNames = [
        (Settings.FarTerrainFaces.Vanilla, "Game-style"),
        (Settings.FarTerrainFaces.Lit, "Sunlit"),
        (Settings.FarTerrainFaces.Plain, "Even"),
    ];

    public static readonly IReadOnlyList<(FoliageRays Value, string Name)> FoliageRaysNames = [
        (Settings.FoliageRays.AllRays, "Every ray"),
        (Settings.FoliageRays.FirstBounce, "Up to the first bounce"),
        (Settings.FoliageRays.CameraAndShadows, "What you see and its shadows"),
    ];

    /// <summary>
    /// FSR 3 makes one frame, the DLSS entries run from 2x to 6x, and Off comes first. Each label's
    /// multiple counts the traced frame as well as the made ones.
    /// </summary>
    public static readonly IReadOnlyList<(FrameGeneration Value, string Name)> FrameGenerationNames = [
        (Settings.FrameGeneration.Off, "Off"),
        (Settings.FrameGeneration.Fsr3, "AMD FSR 3"),
        (Settings.FrameGeneration.Dlss2x, "DLSS 2x"),
        (Settings.FrameGeneration.Dlss3x, "DLSS 3x"),
        (Settings.FrameGeneration.Dlss4x, "DLSS 4x"),
        (Settings.FrameGeneration.Dlss5x, "DLSS 5x"),
        (Settings.FrameGeneration.Dlss6x, "DLSS 6x"),
    ];

    /// <summary>
    /// Runs from DLAA, traced at full size, down to Ultra Performance, the smallest trace.
    /// </summary>
    public static readonly IReadOnlyList<(DlssMode Value, string Name)> DlssModeNames = [
        (Settings.DlssMode.Dlaa, "DLAA (full size)"),
        (Settings.DlssMode.Quality, "Quality"),
        (Settings.DlssMode.Balanced, "Balanced"),
        (Settings.DlssMode.Performance, "Performance"),
        (Settings.DlssMode.UltraPerformance, "Ultra Performance"),
    ];

    public static readonly IReadOnlyList<(ToneMapping Value, string Name)> ToneMappingNames = [
        (ToneMapping.Standard, "Standard"),
        (ToneMapping.Gt7, "GT7"),
        (ToneMapping.Filmic, "Filmic"),
        (ToneMapping.Agx, "AgX"),
    ];

    public static readonly IReadOnlyList<(HdrOutput Value, string Name)> HdrNames = [
        (HdrOutput.Auto, "Automatic"),
        (HdrOutput.ForceSdr, "Off (SDR)"),
    ];

    public static readonly IReadOnlyList<(OceanWaves Value, string Name)> OceanWavesNames = [
        (Settings.OceanWaves.Off, "Off"),
        (Settings.OceanWaves.Shading, "Shading"),
        (Settings.OceanWaves.Geometry, "Waves near you"),
    ];

    public static readonly IReadOnlyList<(CausticsLook Value, string Name)> CausticsNames = [
        (CausticsOff, "Off"),
        (CausticsLook.Smooth, "Smooth"),
        (CausticsLook.Texelated, "Texelated"),
    ];

    public static readonly (string Name, string Tooltip) WaterSteps = (
        "Water steps",
        "Draws the water's surface in steps, so each texel of it tilts on its own and the texel grid shows in its" +
        " reflections, the way texelated caustics and shadows are drawn. Higher makes bigger steps: from about" +
        " 200% the waves on the open sea turn into flat patches with sharp glints. Off leaves the waves smooth" +
        " from texel to texel. It costs nothing measurable.");

    public static readonly IReadOnlyList<(ShadowLook Value, string Name)> ShadowLookNames = [
        (Settings.ShadowLook.Smooth, "Smooth"),
        (Settings.ShadowLook.Texelated, "Texelated"),
    ];

    /// <summary>
    /// Ordered from most to least work, matching the order the BounceRate tooltip gives for the
    /// presets, from Ultra down to Low.
    /// </summary>
    public static readonly IReadOnlyList<(BounceRate Value, string Name)> BounceRateNames = [
        (Settings.BounceRate.EveryPixel, "Every pixel"),
        (Settings.BounceRate.ThreeQuarters, "Three in four"),
        (Settings.BounceRate.Half, "One in two"),
    ];

    public static readonly IReadOnlyList<(CloudQuality Value, string Name)> CloudQualityNames = [
        (Settings.CloudQuality.Low, "Low"),
        (Settings.CloudQuality.Medium, "Medium"),
        (Settings.CloudQuality.High, "High"),
        (Settings.CloudQuality.Ultra, "Ultra"),
    ];

    public static readonly IReadOnlyList<(CloudStyle Value, string Name)> CloudStyleNames = [
        (Settings.CloudStyle.Smooth, "Smooth"),
        (Settings.CloudStyle.Crisp, "Crisp"),
    ];

    /// <summary>
    /// Off is SmoothParticlesOff, the -1 value, not a named member of SmoothParticleShapes.
    /// </summary>
    public static readonly IReadOnlyList<(SmoothParticleShapes Value, string Name)> SmoothParticlesNames = [
        (SmoothParticlesOff, "Off"),
        (SmoothParticleShapes.FlatOnly, "2D only"),
        (SmoothParticleShapes.FlatAndCubes, "2D and 3D"),
    ];

    public static readonly IReadOnlyList<(AvoidClip Value, string Name)> AvoidClipNames = [
        (Settings.AvoidClip.LightsOnly, "Lights only"),
        (Settings.AvoidClip.All, "All"),
        (Settings.AvoidClip.None, "None"),
    ];

    /// <summary>
    /// TemporalGlitch combines the Bent space and Rust entries that follow it; each of those is
    /// also offered on its own.
    /// </summary>
    public static readonly IReadOnlyList<(TestEffect Value, string Name)> TestEffectNames = [
        (Settings.TestEffect.None, "None"),
        (Settings.TestEffect.NightVision, "Night vision mask"),
        (Settings.TestEffect.TemporalGlitch, "Temporal storm (bent space and rust)"),
        (Settings.TestEffect.BentSpace, "Bent space"),
        (Settings.TestEffect.Rust, "Rust"),
        (Settings.TestEffect.Drunk, "Drunk (double vision)"),
        (Settings.TestEffect.Frost, "Freezing (frosted lens)"),
        (Settings.TestEffect.Psychedelic, "Psychedelic (dispersion)"),
        (Settings.TestEffect.Damage, "Damage vignette"),
        (Settings.TestEffect.LowHealth, "Low health (sepia)"),
    ];

    /// <summary>
    /// None shows the normal picture; each other entry replaces it with one internal buffer.
    /// </summary>
    public static readonly IReadOnlyList<(DebugView Value, string Name)> DebugViewNames = [
        (Settings.DebugView.None, "None"),
        (Settings.DebugView.LuminanceFalseColour, "Luminance in nits (false colour)"),
        (Settings.DebugView.NoisyInput, "Before denoising"),
        (Settings.DebugView.DiffuseAlbedo, "Diffuse albedo"),
        (Settings.DebugView.SpecularAlbedo, "Specular albedo"),
        (Settings.DebugView.Normals, "Normals"),
        (Settings.DebugView.Roughness, "Roughness"),
        (Settings.DebugView.MotionVectors, "Motion vectors"),
        (Settings.DebugView.Depth, "Depth"),
    ];
}
