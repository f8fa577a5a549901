/*
 * Links the game's cloud renderer to a ray traced view through reflection. Resolve finds the
 * renderer that matches the current cloudRenderMode and compiles fast field readers.
 * TryGetPlacement reports where the tile field sits, and ReadTiles copies the committed tiles into
 * a dense buffer with nine values per tile. Pack merges that deck with a far field when one is
 * kept, CloudTileBlend eases every value against what was shown last, and only then is the fade
 * applied to opaqueness. ReadSky gathers drift, wind, thunder and climate for the same frame, and
 * every read stops for good once the renderer's members no longer match.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using OpenTK.Windowing.GraphicsLibraryFramework;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using Vintagestory.GameContent;
using Vintagestory.Server;

namespace VsRtx.Scene
{
    /// <summary>
    /// Reads the game's cloud tiles for a ray traced view. Volumetric clouds come from the cloud map of
    /// FluffyClouds.FluffyCloudsModSystem, classic clouds from the game's own cloud renderer. Both are
    /// square, CloudTileLength tiles each side, scrolling with the wind from a centre the game commits
    /// after filling its tiles off thread.
    /// </summary>
    internal sealed class CloudLink
    {
        /// <summary>
        /// Every reflective lookup uses these flags, so both public and private instance members of
        /// the game's types are found.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        const string LogPrefix = "[vspt] ";
        /// <summary>
        /// How close thickness and opaqueness must be to their targets, as a fraction of the full
        /// short range, for a tile to count as settled; 0.02 is about 655 of 32767 raw units.
        /// </summary>
        const float SettledWithin = 0.02f;

        /// <summary>How far, in blocks, the clouds must reach around the view; zero or less keeps the game's own deck.</summary>
        public int Reach { get; set; }

        readonly ICoreClientAPI api;
        /// <summary>
        /// renderer stays null until Resolve has found every member it needs; the weather and
        /// volumetric systems are kept once found.
        /// </summary>
        object? weatherSystem, fluffySystem, renderer;
        /// <summary>
        /// Starts at -1 so the first Resolve always looks the renderer up.
        /// </summary>
        int resolvedMode = -1;
        FieldInfo? tilesField, committedStateField, offThreadStateField, tileLengthField,
            windOffsetXField, windOffsetZField, centreField, windTileXField, windTileZField;
        PropertyInfo? tileSizeProperty, cloudLevelProperty;
        /// <summary>
        /// Compiled readers for the tile's short fields; the two target readers may stay null, and
        /// then every tile counts as settled.
        /// </summary>
        Func<object, short>? gridX, gridZ, thickness, opaqueness, thin, undulating, brightness,
            targetThickness, targetOpaqueness;
        Func<object, float>? cloudSpeedX, cloudSpeedZ;
        /// <summary>
        /// packed is the buffer ReadTiles hands out and overwrites on its next call; game holds the
        /// deck in its own grid with nine floats per tile, of which only the first five are
        /// written.
        /// </summary>
        float[] packed = Array.Empty<float>(), game = Array.Empty<float>();
        bool[] settled = Array.Empty<bool>();
        /// <summary>
        /// packedFrom records each field tile's source (0 none, 1 deck, 2 far field); goneOf holds
        /// each tile's fade until it is applied after blending.
        /// </summary>
        byte[] packedFrom = Array.Empty<byte>();
        float[] goneOf = Array.Empty<float>();
        /// <summary>
        /// A stride of 9 matches the row width of packed.
        /// </summary>
        readonly CloudTileBlend blend = new(FarClouds.Stride);
        /// <summary>
        /// gaveUp stops all reading for the rest of the object's life; waitingForCommit limits the
        /// between-grids note to one log line per wait.
        /// </summary>
        bool gaveUp, waitingForCommit;
        string? lastWhyNot;
        CloudJumpProbe? probe;
        bool loggedPack;

        /// <summary>
        /// The clouds beyond the game's own deck, used when the view reaches further than it.
        /// </summary>
        FarClouds? far;
        /// <summary>
        /// Read once at construction: far clouds are on unless the variable is exactly "0".
        /// </summary>
        readonly bool farWanted = Environment.GetEnvironmentVariable("VS_RTX_FAR_CLOUDS") != "0";

        public CloudLink(ICoreClientAPI api)
        {
            this.api = api;
        }

        /// <summary>
        /// Where the field sits: how many tiles it holds across, their size, the voxel position of its corner,
        /// the cloud level's height and a key for the grid the committed tiles lie on. When a far field is kept,
        /// the field is widened to cover the reach and the far field is asked for that size.
        /// </summary>
        public bool TryGetPlacement(out int tilesAcross, out float tileSize, out double originX, out double originZ,
            out float levelY, out long gridKey)
        {
            // Every output is set first, so each false return leaves them defined.
            tilesAcross = 0;
            tileSize = 0f;
            originX = originZ = 0;
            levelY = 0f;
            gridKey = 0;
            if (!Resolve())
                return false;

            try
            {
                tilesAcross = (int)tileLengthField!.GetValue(renderer)!;
                tileSize = (int)tileSizeProperty!.GetValue(renderer)!;
                var committed = committedStateField!.GetValue(renderer!)!;
                var centre = centreField!.GetValue(committed)!;
                var gridCentreX = (int)centre.GetType().GetField("X")!.GetValue(centre)!;
                var gridCentreZ = (int)centre.GetType().GetField("Z")!.GetValue(centre)!;
                var windX = (double)windOffsetXField!.GetValue(renderer!)!;
                var windZ = (double)windOffsetZField!.GetValue(renderer!)!;
                // The deck's corner: its centre tile, less half the deck, plus the wind.
                originX = ((gridCentreX - tilesAcross / 2 - 0.5) * tileSize) + windX;
                // Worked through with 50 tiles, centre 10, tile size 32 and wind 5.0: (10 - 25 -
                // 0.5) * 32 + 5 = -491. The halving is integer division, so a 51 tile deck also
                // subtracts 25.
                originZ = ((gridCentreZ - tilesAcross / 2 - 0.5) * tileSize) + windZ;
                // The key is the committed state's anchor, so a caller can compare keys to see
                // that the committed grid has changed.
                gridKey = Anchor(committed);
                // CloudLevelRel is scaled by the map height: 0.95 on a 256 high map gives 243.2,
                // plus 0.5 gives 243.7.
                levelY = (float)cloudLevelProperty!.GetValue(weatherSystem!)! * api.World.BlockAccessor.MapSizeY + 0.5f;
                // Checked after the reads, so a renderer that is not sized yet reports no
                // placement instead of an empty field.
                if (tilesAcross <= 0 || tileSize <= 0)
                    return false;
                if (far is not null)
                {
                    // Reach 1000 with 32 block tiles asks for ceil(2.5 * 1000 / 32) = 79 tiles,
                    // more than a 50 tile deck, so the field grows to 79; a reach needing fewer
                    // tiles keeps the deck's size.
                    var across = Reach > 0 ? Math.Max(tilesAcross, (int)Math.Ceiling(2.5 * Reach / tileSize)) : tilesAcross;
                    // The deck is centred in the wider field: 79 / 2 - 50 / 2 = 14 tiles, which
                    // moves the corner back 448 blocks on both axes; Pack uses the same offset, so
                    // the two agree.
                    var offset = across / 2 - tilesAcross / 2;
                    originX -= offset * (double)tileSize;
                    originZ -= offset * (double)tileSize;
                    // Each placement read sends the far field the committed centre, the wind tile
                    // offsets, the tile size and the widened width.
                    far.Request(gridCentreX, gridCentreZ, (int)windTileXField!.GetValue(committed)!,
                        (int)windTileZField!.GetValue(committed)!, (int)tileSize, across);
                    tilesAcross = across;
                }
                return true;
            }
            catch (Exception e) when (e is InvalidCastException or NullReferenceException or TargetException)
            {
                GiveUp($"its cloud state could not be read: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Every tile of the field as dense rows of nine values, one row per tile: the deck's thickness,
        /// opaqueness, thin and undulating modes and brightness, followed by the far field's values where
        /// it has them. Returns null while the game is between grids.
        /// </summary>
        public float[]? ReadTiles(int tilesAcross, float fade = 0f, Func<int, int, float>? fadeAt = null)
        {
            // Resolve runs on every call, so a change of cloudRenderMode is picked up between
            // frames.
            if (!Resolve())
                return null;

            // The committed generation is the one being drawn; the off thread one is being filled.
            var side = (int)tileLengthField!.GetValue(renderer!)!;
            var all = tilesField!.GetValue(renderer!) as Array;
            // A field narrower than the deck would leave no room for it, so such a call gets null,
            // as a missing or odd-sized tile array does.
            if (all is null || all.Length != side * side || tilesAcross < side)
            {
                WhyNot($"the cloud tiles are {(all is null ? "missing" : all.Length.ToString(CultureInfo.InvariantCulture))}, not {(side * side).ToString(CultureInfo.InvariantCulture)}");
                return null;
            }

            // game and settled are reallocated only when the deck's tile count changes, and packed
            // only when the requested field size changes.
            if (game.Length != all.Length * FarClouds.Stride)
            {
                game = new float[all.Length * FarClouds.Stride];
                settled = new bool[all.Length];
            }
            if (packed.Length != tilesAcross * tilesAcross * FarClouds.Stride) packed = new float[tilesAcross * tilesAcross * FarClouds.Stride];

            try
            {
                var committed = committedStateField!.GetValue(renderer!)!;
                var pending = offThreadStateField!.GetValue(renderer!)!;
                // Tiles laid out for a grid that is not committed yet are not read.
                if (Anchor(pending) != Anchor(committed))
                    return PutOff();

                // Cleared on every call, so a deck slot that no tile lands in reads as zero rather
                // than last frame's value.
                Array.Clear(game);
                foreach (var item in all)
                {
                    if (item is null)
                        continue;

                    // Grid offsets are relative to the centre tile: in a 50 wide deck an offset of
                    // -25 lands in column 0 and 24 in column 49, and anything outside is dropped.
                    var tileX = gridX!(item) + side / 2;
                    var tileZ = gridZ!(item) + side / 2;
                    if (tileX >= 0 && tileZ >= 0 && tileX < side && tileZ < side)
                    {
                        var i = (tileZ * side + tileX) * FarClouds.Stride;
                        // Each short is divided by short.MaxValue, so 32767 becomes 1 and 16384
                        // about 0.5.
                        game[i] = thickness!(item) / (float)short.MaxValue;
                        game[i + 1] = opaqueness!(item) / (float)short.MaxValue;
                        game[i + 2] = thin!(item) / (float)short.MaxValue;
                        game[i + 3] = undulating!(item) / (float)short.MaxValue;
                        game[i + 4] = brightness!(item) / (float)short.MaxValue;
                        // Whether the tile has reached the thickness and opaqueness it is moving towards.
                        settled[tileZ * side + tileX] = targetThickness is null || targetOpaqueness is null
                            || (Math.Abs(game[i] - targetThickness(item) / (float)short.MaxValue) <= SettledWithin
                                && Math.Abs(game[i + 1] - targetOpaqueness(item) / (float)short.MaxValue) <= SettledWithin);
                    }
                }
                // A commit while the tiles were read would mix two grids.
                if (Anchor(pending) != Anchor(committed))
                    return PutOff();

                // The centre and wind offsets are read after the second check, so they describe
                // the same grid the tiles were read for.
                var centre = centreField!.GetValue(committed)!;
                var gridCentreX = (int)centre.GetType().GetField("X")!.GetValue(centre)!;
                var gridCentreZ = (int)centre.GetType().GetField("Z")!.GetValue(centre)!;
                var windX = (int)windTileXField!.GetValue(committed)!;
                var windZ = (int)windTileZField!.GetValue(committed)!;

                var now = Stopwatch.GetTimestamp();
                Pack(side, tilesAcross, gridCentreX, gridCentreZ, windX, windZ, fade, fadeAt);

                // Logged once, for how long packing holds the main thread.
                if (!loggedPack && far?.Ready is not null)
                {
                    loggedPack = true;
                    api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}Clouds: packing the field, {tilesAcross} tiles across, took {Stopwatch.GetElapsedTime(now).TotalMilliseconds:F2} ms on the main thread."));
                }
                // A successful read ends the wait, so the next grid change logs its note again.
                waitingForCommit = false;
                // The caller gets the shared buffer, which stays valid only until the next call.
                return packed;
            }
            catch (Exception e) when (e is InvalidCastException or NullReferenceException or TargetException)
            {
                GiveUp($"its cloud tiles could not be read: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Writes each tile of the field from the game's deck where it is settled and not replaced by the far
        /// field, and from the far field elsewhere, then eases the values against the last field and applies
        /// the fade to the opaqueness.
        /// </summary>
        void Pack(int gameAcross, int across, int centreX, int centreZ, int windX, int windZ, float fade, Func<int, int, float>? fadeAt)
        {
            // Cleared so a tile with no source stays zero and is marked 0 in packedFrom.
            Array.Clear(packed);
            // The ring replaces deck tiles only when Reach is positive; level fills columns 5 to 8
            // whenever the far field is ready, whatever the reach.
            var ring = Reach > 0 ? far?.Ready : null;
            var level = far?.Ready;
            // The probe is created on the first pack and kept.
            var jumpProbe = probe ??= new CloudJumpProbe(api);
            // packedFrom and goneOf are resized together with the field.
            if (packedFrom.Length != across * across) { packedFrom = new byte[across * across]; goneOf = new float[across * across]; }
            Array.Clear(packedFrom);
            // This is the same offset as in TryGetPlacement: with 79 and 50, field column 14 is
            // deck column 0.
            var offset = across / 2 - gameAcross / 2;
            for (var zz = 0; zz < across; zz++)
            {
                var gz = zz - offset;
                for (var xx = 0; xx < across; xx++)
                {
                    var gx = xx - offset;
                    float[]? data = null;
                    var at = 0;
                    var inWindow = gx >= 0 && gz >= 0 && gx < gameAcross && gz < gameAcross;
                    // The far field's replacement test uses the tile's grid position relative to
                    // the centre.
                    var replacedByFar = ring is not null && Replaces(ring, centreX + xx - across / 2, centreZ + zz - across / 2);
                    var i = inWindow ? gz * gameAcross + gx : -1;
                    // With no ring, every in-window tile comes from the deck. With a ring, the
                    // deck is used only where its tile is settled and not replaced; any other tile
                    // comes from the ring if the ring covers it, or is left with no source.
                    if (inWindow && (ring is null || (!replacedByFar && settled[i])))
                    {
                        data = game;
                        at = i * FarClouds.Stride;
                    }
                    else if (ring is not null)
                    {
                        // The ring lookup shifts by the difference between the deck's and the
                        // ring's wind offsets, then subtracts the ring's corner. With a deck
                        // offset of 3 and a ring offset of 1, each tile reads two ring columns
                        // lower.
                        var ringX = centreX + xx - across / 2 - (windX - ring.WindX) - ring.CornerX;
                        var ringZ = centreZ + zz - across / 2 - (windZ - ring.WindZ) - ring.CornerZ;
                        if (ringX >= 0 && ringZ >= 0 && ringX < ring.Across && ringZ < ring.Across)
                        {
                            data = ring.Values;
                            at = (ringZ * ring.Across + ringX) * FarClouds.Stride;
                        }
                    }

                    if (data is not null)
                    {
                        // CloudTileBlend treats both marks as having a value; only 0 means none.
                        packedFrom[zz * across + xx] = data == game ? CloudJumpProbe.FromGame : CloudJumpProbe.FromFar;
                        // Where the deck is used and the ring also covers the tile, both readings
                        // of thickness and opaqueness go to the probe.
                        if (data == game && ring is not null)
                        {
                            var ringX = centreX + xx - across / 2 - (windX - ring.WindX) - ring.CornerX;
                            var ringZ = centreZ + zz - across / 2 - (windZ - ring.WindZ) - ring.CornerZ;
                            if (ringX >= 0 && ringZ >= 0 && ringX < ring.Across && ringZ < ring.Across)
                            {
                                var farAt = (ringZ * ring.Across + ringX) * FarClouds.Stride;
                                jumpProbe.GameAgainstFar(game[at], game[at + 1], ring.Values[farAt], ring.Values[farAt + 1]);
                            }
                        }
                        var o = (zz * across + xx) * FarClouds.Stride;
                        packed[o] = data[at]; packed[o + 1] = data[at + 1]; packed[o + 2] = data[at + 2];
                        packed[o + 3] = data[at + 3]; packed[o + 4] = data[at + 4];
                        // Reached only for deck tiles that are not yet settled, because unreplaced
                        // settled tiles took the deck branch above.
                        if (inWindow && !replacedByFar && data != game)
                            packed[o + 4] = game[i * FarClouds.Stride + 4]; // the deck's own brightness, where the far tile stands in for an unsettled one

                        if (level is not null)
                        {
                            var levelX = centreX + xx - across / 2 - (windX - level.WindX) - level.CornerX;
                            var levelZ = centreZ + zz - across / 2 - (windZ - level.WindZ) - level.CornerZ;
                            if (levelX >= 0 && levelZ >= 0 && levelX < level.Across && levelZ < level.Across)
                            {
                                // Adding Weather selects the far field's own columns 5 to 8 for the same
                                // tile, which are copied into the same columns here.
                                var farAt = (levelZ * level.Across + levelX) * FarClouds.Stride + FarClouds.Weather;
                                packed[o + FarClouds.Weather] = level.Values[farAt]; packed[o + FarClouds.Weather + 1] = level.Values[farAt + 1];
                                packed[o + FarClouds.Weather + 2] = level.Values[farAt + 2]; packed[o + FarClouds.Weather + 3] = level.Values[farAt + 3];
                            }
                        }
                        // Each tile's fade is the larger of the overall fade and fadeAt for that
                        // field tile; it is stored now and applied only after blending.
                        goneOf[zz * across + xx] = fadeAt is null ? fade : Math.Max(fade, fadeAt(xx, zz));
                    }
                }
            }
            // Blend runs before the fade, so both the eased values and what Blend keeps as shown
            // leave the fade out; a change of fade therefore takes effect at once instead of being
            // eased.
            Blend(across, centreX, centreZ, windX, windZ);
            // The probe sees the blended values before the fade.
            jumpProbe.Sent(packed, packedFrom, FarClouds.Stride, across, centreX, centreZ, windX, windZ);
            // Only opaqueness, column 1, is faded: a fade of 0.25 keeps 75 percent of it.
            for (var o = 0; o < across * across; o++)
                packed[o * FarClouds.Stride + 1] *= 1f - goneOf[o];
        }

        /// <summary>
        /// Eases every tile's values from what the same tile was given on the last field, positioned by the
        /// deck's corner on the tile grid, so that a change of source does not step in one frame.
        /// </summary>
        void Blend(int across, int centreX, int centreZ, int windX, int windZ)
        {
            // The deck's corner is centreX - across / 2 - windX. If the wind offset rises by one,
            // the corner drops by one, and field column x takes its last shown value from the
            // previous field's column x - 1.
            blend.Blend(
                packed, packedFrom, across,
                centreX - across / 2 - windX, centreZ - across / 2 - windZ,
                Environment.TickCount64);
        }

        static bool Replaces(FarClouds.Ring ring, int worldX, int worldZ)
        {
            // World positions are made ring-local by subtracting the ring's corner; only positions
            // inside its square whose Replaces flag is set count.
            var x = worldX - ring.CornerX; var z = worldZ - ring.CornerZ;
            return x >= 0 && z >= 0 && x < ring.Across && z < ring.Across && ring.Replaces[z * ring.Across + x];
        }

        bool Resolve()
        {
            // Once given up, no lookup is tried again.
            if (gaveUp) return false;

            // The mode is read on every call and is 1 when the setting is absent.
            var mode = api.Settings.Int.Get("cloudRenderMode", 1);
            // The cached members stay valid while the mode is unchanged and a renderer was found.
            if (renderer is not null && mode == resolvedMode) return true;

            // Clearing renderer first means any false return below leaves ReadTiles and
            // TryGetPlacement inactive until a later Resolve succeeds.
            renderer = null;
            resolvedMode = mode;
            if (mode is not (1 or 2)) return false; // neither volumetric nor classic clouds: nothing to read

            // With ??= the weather system is searched for until found, then kept across mode
            // changes.
            weatherSystem ??= api.ModLoader.GetModSystem("Vintagestory.GameContent.WeatherSystemClient");
            if (weatherSystem is null)
                return WhyNot("the weather system is not there yet");

            // The far field is created at most once, and only when the weather system is a
            // WeatherSystemBase.
            if (farWanted && far is null && weatherSystem is WeatherSystemBase sim)
                far = new FarClouds(api, sim);

            var weatherType = weatherSystem.GetType();
            object? owner;
            if (mode == 1)
            {
                fluffySystem ??= api.ModLoader.GetModSystem("FluffyClouds.FluffyCloudsModSystem");
                if (fluffySystem is null)
                    return WhyNot("volumetric clouds, but FluffyClouds.FluffyCloudsModSystem is not loaded");

                // Volumetric tiles are read from the mod's map field and classic tiles from the
                // cloudRenderer field; both owners are then read by the same member names.
                owner = fluffySystem.GetType().GetField("map", Any)?.GetValue(fluffySystem);
            }
            else
            {
                owner = weatherType.GetField("cloudRenderer", Any)?.GetValue(weatherSystem);
            }

            if (owner is null)
                return WhyNot(mode == 1
                    ? "volumetric clouds, but FluffyClouds has no cloud map yet"
                    : "classic clouds, but the weather system has no cloud renderer yet");

            var rendererType = owner.GetType();
            tilesField = rendererType.GetField("Tiles", Any);
            committedStateField = rendererType.GetField("committedState", Any);
            offThreadStateField = rendererType.GetField("offThreadState", Any);
            tileLengthField = rendererType.GetField("CloudTileLength", Any);
            tileSizeProperty = rendererType.GetProperty("CloudTileSize", Any);
            windOffsetXField = rendererType.GetField("windOffsetX", Any);
            windOffsetZField = rendererType.GetField("windOffsetZ", Any);
            cloudLevelProperty = weatherType.GetProperty("CloudLevelRel", Any);

            var stateType = committedStateField?.FieldType;
            centreField = stateType?.GetField("CenterTilePos", Any);
            windTileXField = stateType?.GetField("WindTileOffsetX", Any);
            windTileZField = stateType?.GetField("WindTileOffsetZ", Any);

            // The tile type is the element type of the Tiles array field.
            var tileType = tilesField?.FieldType.GetElementType();
            gridX = ShortReader(tileType, "GridXOffset");
            gridZ = ShortReader(tileType, "GridZOffset");
            thickness = ShortReader(tileType, "SelfThickness");
            opaqueness = ShortReader(tileType, "CloudOpaqueness");
            thin = ShortReader(tileType, "ThinCloudMode");
            undulating = ShortReader(tileType, "UndulatingCloudMode");
            brightness = ShortReader(tileType, "Brightness");
            // The target and cloud speed readers are left out of the check below, so missing ones
            // only turn off the settled test or the drift.
            targetThickness = ShortReader(tileType, "TargetThickness");
            targetOpaqueness = ShortReader(tileType, "TargetCloudOpaquenes");
            cloudSpeedX = FloatReader(rendererType, "cloudSpeedX");
            cloudSpeedZ = FloatReader(rendererType, "cloudSpeedZ");

            // Any missing required member, or an off thread state of a different type from the
            // committed one, ends reading for good; Anchor reads both states through the same
            // fields.
            if (tilesField is null || committedStateField is null || offThreadStateField is null
                || offThreadStateField.FieldType != stateType || tileLengthField is null
                || tileSizeProperty is null || windOffsetXField is null || windOffsetZField is null
                || cloudLevelProperty is null || centreField is null || windTileXField is null
                || windTileZField is null || gridX is null || gridZ is null || thickness is null
                || opaqueness is null || thin is null || undulating is null || brightness is null)
            {
                GiveUp("the game's cloud renderer is not shaped as it was in 1.22.7");
                return false;
            }

            // renderer is set last, so a partly resolved owner is never used.
            renderer = owner;
            // Resetting the last reason lets a later wait be logged again.
            lastWhyNot = null;
            api.Logger.Notification($"{LogPrefix}Clouds: reading the game's cloud tiles from {owner.GetType().FullName} (cloudRenderMode {resolvedMode.ToString(CultureInfo.InvariantCulture)}).");
            return true;
        }

        /// <summary>
        /// Where a state's centre tile sits against its wind offset: two states with the same anchor lay
        /// their tiles on the same grid.
        /// </summary>
        long Anchor(object state)
        {
            var center = centreField!.GetValue(state)!;
            var centerType = center.GetType();
            var cx = (int)centerType.GetField("X")!.GetValue(center)!;
            var cz = (int)centerType.GetField("Z")!.GetValue(center)!;
            var windX = (int)windTileXField!.GetValue(state)!;
            var windZ = (int)windTileZField!.GetValue(state)!;
            // Puts windX - cx in the high 32 bits and windZ - cz in the low 32. For example, windX
            // 3 and cx 10 give -7 as unsigned bits in the high half. The uint casts stop a
            // negative Z difference from filling the high half with sign bits.
            return ((long)(uint)(windX - cx) << 32) | (uint)(windZ - cz);
        }

        float[]? PutOff()
        {
            // Logs once per wait; the flag is cleared by the next successful read.
            if (!waitingForCommit)
            {
                waitingForCommit = true;
                api.Logger.VerboseDebug($"{LogPrefix}Clouds: the game has moved its tiles for a grid it has not committed yet; the read waits for it.");
            }

            return null;
        }

        /// <summary>
        /// The weather the clouds show: their drift, the wind at the cloud level and at sea level, the thunder
        /// density around the player, the rain cloud overlay, the temperature and the precipitation settings.
        /// </summary>
        public bool ReadSky(float cloudLevelY, out CloudWeather.Facts facts)
        {
            facts = default;
            // Facts are given only with a resolved renderer and the client weather system with
            // both its player weather data and its climate condition.
            if (!Resolve() || weatherSystem is not WeatherSystemClient client || client.WeatherDataAtPlayer is not { } data || client.clientClimateCond is not { } climate)
                return false;

            // Drift is zero while paused; otherwise cloud speed is scaled by SpeedOfTime / 60, so
            // a SpeedOfTime of 60 passes the speed through unchanged.
            var days = api.IsGamePaused ? 0f : api.World.Calendar.SpeedOfTime / 60f;
            var driftX = cloudSpeedX is null ? 0f : cloudSpeedX(renderer!) * days;
            var driftZ = cloudSpeedZ is null ? 0f : cloudSpeedZ(renderer!) * days;

            var sims = data.AdjacentSims;
            // A missing neighbouring sim, or one without a weather event, counts as no thunder.
            float ThunderAt(int i) => sims.Length <= i ? 0f : CloudWeather.Thunder(sims[i]?.CurWeatherEvent?.State?.LightningRate ?? 0f);
            // The four corner densities are blended bilinearly by the player's position weights
            // within the sims.
            var density = (float)GameMath.BiLerp(
                ThunderAt(0), ThunderAt(1), ThunderAt(2), ThunderAt(3),
                data.LerpLeftRight, data.LerpTopBot);
            var blended = client.BlendedWeatherData;
            // Without blended weather data, the lightning minimum temperature falls back to 0, the
            // precipitation type to Auto and the snow threshold to 4.
            facts = new CloudWeather.Facts(
                driftX, driftZ, (float)data.GetWindSpeed(cloudLevelY),
                (float)data.GetWindSpeed(api.World.SeaLevel),
                density, climate.RainCloudOverlay, climate.Temperature, blended?.lightningMinTemp ?? 0f,
                (int)(blended?.BlendedPrecType ?? EnumPrecipitationType.Auto),
                blended?.snowThresholdTemp ?? 4f);
            return true;
        }

        static Func<object, float>? FloatReader(Type? type, string field)
        {
            // Compiles a typed field read once, so per-frame reads skip reflection; it returns
            // null when the field is missing or not a float, and throws InvalidCastException when
            // given an object of another type.
            if (type?.GetField(field, Any) is not { } found || found.FieldType != typeof(float))
                return null;

            var owner = Expression.Parameter(typeof(object), "owner");
            return Expression.Lambda<Func<object, float>>(
                Expression.Field(Expression.Convert(owner, type), found), owner).Compile();
        }

        static Func<object, short>? ShortReader(Type? type, string field)
        {
            // Used once per tile per field. It returns null unless the field exists and is exactly
            // a short, and a wrong object throws InvalidCastException, which ReadTiles catches.
            if (type?.GetField(field, Any) is not { } found || found.FieldType != typeof(short))
                return null;

            var instance = Expression.Parameter(typeof(object), "tile");
            return Expression.Lambda<Func<object, short>>(
                Expression.Field(Expression.Convert(instance, type), found), instance).Compile();
        }

        bool WhyNot(string why)
        {
            // The mode is part of the line, so the same reason under a new mode is logged again.
            var line = $"{why} (cloudRenderMode {resolvedMode.ToString(CultureInfo.InvariantCulture)})";
            // Logs only when the reason changes, so a retry every frame does not repeat it. The
            // result is always false, so callers can return it directly.
            if (line != lastWhyNot)
            {
                lastWhyNot = line;
                api.Logger.Notification($"{LogPrefix}Clouds: not yet: {line}.");
            }
            return false;
        }

        void GiveUp(string why)
        {
            // This is permanent: Resolve checks the flag first, so every later call returns false.
            gaveUp = true;
            api.Logger.Warning($"{LogPrefix}No clouds in the ray traced view: {why}.");
        }
    }

    /// <summary>
    /// Keeps what was last shown of every tile and lets each value move toward its new reading by no more
    /// than a fixed amount a second.
    /// </summary>
    internal sealed class CloudTileBlend
    {
        /// <summary>
        /// How far each value may move toward its new reading in a second.
        /// </summary>
        public const float PerSecond = 0.02f;

        // What was shown last, per tile, in the last field's own deck coordinates.
        readonly int stride;
        /// <summary>
        /// The last field's corner on the tile grid, used to find each tile's shown value after the
        /// deck has moved.
        /// </summary>
        int shownAcross, shownDeckX, shownDeckZ;
        float[] shown = [];
        bool[] shownKnown = [];
        /// <summary>
        /// long.MinValue marks that nothing has been shown yet, so the first Blend carries nothing
        /// over.
        /// </summary>
        long shownAt = long.MinValue;
        /// <summary>
        /// Scratch flags for the current field, reused while the size stays the same.
        /// </summary>
        bool[] known = [];

        public CloudTileBlend(int stride)
        {
            // The number of floats per tile, which must match the layout of values.
            this.stride = stride;
        }

        /// <summary>
        /// Blends every tile of the field toward what was last shown of it, at most <see cref="PerSecond"/>
        /// a second for every value it carries; a tile with no value this field keeps what was shown.
        /// </summary>
        public void Blend(float[] values, byte[] hasValue, int across, int deckX, int deckZ, long nowMilliseconds)
        {
            var n = across * across;
            if (values.Length < n * stride || hasValue.Length < n)
                throw new ArgumentException("The field's values and their sources are fewer than its tiles.");

            var continuing = shownAt != long.MinValue && shownKnown.Length == shownAcross * shownAcross;
            // A 16 ms frame allows 0.02 * 0.016 = 0.00032 per value. Elapsed time is clamped to 2
            // s, so a long pause allows at most 0.04, and a clock that steps back allows 0.
            var step = continuing
                ? PerSecond * Math.Clamp((nowMilliseconds - shownAt) / 1000f, 0f, 2f)
                : 0f;

            if (known.Length != n)
                known = new bool[n];
            for (var z = 0; z < across; z++)
            {
                // With deckZ one less than last time, row z reads the shown row z - 1, and row 0
                // falls outside and is not carried.
                var py = deckZ + z - shownDeckZ;
                for (var x = 0; x < across; x++)
                {
                    var px = deckX + x - shownDeckX;
                    var c = z * across + x;
                    var has = hasValue[c] != 0;
                    // A value is carried only from a tile that was known last time and lies inside
                    // the last field.
                    var carried = continuing && px >= 0 && py >= 0 && px < shownAcross && py < shownAcross && shownKnown[py * shownAcross + px];
                    if (carried)
                    {
                        var to = c * stride;
                        var from = (py * shownAcross + px) * stride;
                        for (var k = 0; k < stride; k++)
                        {
                            var prev = shown[from + k];
                            // A tile without a value keeps the one shown; one with a value moves toward it by at most a step.
                            values[to + k] = has ? prev + Math.Clamp(values[to + k] - prev, -step, step) : prev;
                        }
                    }
                    // A tile that is neither carried nor given a value stays unknown, so its zeros
                    // are never eased from on the next call.
                    known[c] = carried || has;
                }
            }

            // shown and shownKnown are reallocated together, which keeps the length check in
            // continuing true after a resize.
            if (shown.Length != n * stride)
            {
                shown = new float[n * stride];
                shownKnown = new bool[n];
            }
            // The blended values are stored, so the next call eases from what was actually shown.
            Array.Copy(values, shown, n * stride);
            Array.Copy(known, shownKnown, n);
            shownAcross = across;
            shownDeckX = deckX;
            shownDeckZ = deckZ;
            shownAt = nowMilliseconds;
        }
    }
}
