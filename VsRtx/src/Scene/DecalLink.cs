/*
 * Each frame, Collect reads the game's private decal dictionary by reflection. It keeps the decals
 * whose block centre lies within 64 blocks of the camera and whose block id is not 0, and sends at
 * most the sixteen nearest to the native tracer as position, stage and texture rotation. Nothing
 * is sent until DecalAtlas.Follow reports the crack atlas's page. A send happens only when the
 * list differs from the last one sent, and only a successful send is remembered. Any reflection
 * mismatch sets stopped, and Collect then returns at once. Stop forgets what was sent, so a remade
 * tracer is sent the atlas and the list again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace VsRtx.Scene;

/// <summary>
///     The cracks the game shows on a block being broken, handed to the native tracer.
/// </summary>
/// <remarks>
///     <para>
///         The game keeps these itself, in <c>SystemRenderDecals</c>: a block decal, with a
///         position and a stage of the ten break stages.
///     </para>
///     <para>
///         Every frame the list is looked at and the blocks that have one are handed to the native
///         tracer. The atlas of the cracks is handed over once.
///     </para>
///     <para>
///         Only the nearest <see cref="Cap" /> of them within range are handed over.
///     </para>
/// </remarks>
internal sealed partial class DecalLink : IPoseSource
{
    private const string LogPrefix = "[vspt] ";
    /// <summary>
    /// Compared against squared distances, so the limit becomes 4096.
    /// </summary>
    private const double Range = 64;

    internal const int Cap = 16;

    private readonly ICoreClientAPI api;
    private readonly Func<nint> handle;
    private readonly DecalAtlas atlas;

    /// <summary>
    /// Parallel lists, reused every frame: distances[i] is the squared distance of candidates[i],
    /// and the two must always be swapped together.
    /// </summary>
    private readonly List<DecalNative.BlockDamage> candidates = [];
    private readonly List<double> distances = [];
    private readonly DecalNative.BlockDamage[] list = new DecalNative.BlockDamage[Cap];
    private readonly DecalNative.BlockDamage[] lastSent = new DecalNative.BlockDamage[Cap];
    /// <summary>
    /// -1 means nothing has been sent since creation or Stop. It differs from any real count, so
    /// even an empty list is sent then.
    /// </summary>
    private int lastSentCount = -1;

    private FieldInfo? decalsField;
    private FieldInfo? posField;
    private FieldInfo? stageField;
    private bool fieldsMissingLogged;
    private bool stopped;
    private bool unsupportedLogged;
    /// <summary>
    /// The count last logged, so the notification appears only when the count changes.
    /// </summary>
    private int lastCount = -1;

    private readonly int showcaseStage;
    private readonly bool showcaseFeet;
    private readonly bool showcase;

    public DecalLink(ICoreClientAPI api, Func<nint> handle)
    {
        this.api = api;
        this.handle = handle;
        this.atlas = new DecalAtlas(api);

        // "feet" puts the showcase decal under the player instead of on the selected block.
        string? variable = Environment.GetEnvironmentVariable("VS_RTX_SHOWCASE_DECALS");
        // Any other value, unset included, leaves the showcase off.
        this.showcase = variable == "1" || variable == "feet";
        // A stage outside 1 to 9 is clamped, so "12" gives 9; an unset or unparsable value gives
        // 6.
        this.showcaseStage = int.TryParse(
            Environment.GetEnvironmentVariable("VS_RTX_SHOWCASE_DECAL_STAGE"),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out int stage)
            ? Math.Clamp(stage, 1, 9)
            : 6;
        this.showcaseFeet = Environment.GetEnvironmentVariable("VS_RTX_SHOWCASE_DECALS") == "feet";
    }

    /// <summary>
    ///     The blocks with a crack handed to the tracer.
    /// </summary>
    public int Posed { get; private set; }

    public void Collect(IPoseSink sink, Vec3d camera, float deltaTime)
    {
        ArgumentNullException.ThrowIfNull(sink);

        // Reset first, so every early return reports no blocks handed over.
        this.Posed = 0;
        if (this.stopped)
        {
            return;
        }

        nint live = this.handle();
        if (live == 0
            || this.api.World is not ClientMain game
            || game.decalSystem is not { } system)
        {
            return;
        }

        if (this.showcase)
        {
            this.Showcase(game);
        }

        // The atlas before anything can be given a crack to put on it.
        if (!this.atlas.Follow(live) || this.Decals(system) is not { } set)
        {
            return;
        }

        // Nearest first: past the cap, the farthest are left out.
        this.candidates.Clear();
        this.distances.Clear();
        foreach (DictionaryEntry entry in set)
        {
            if (entry.Value is not { } decal)
            {
                continue;
            }

            (BlockPos? position, int stage) = this.Read(decal);
            // Read has already set stopped and logged, so this frame and all later ones send
            // nothing.
            if (position is null)
            {
                return;
            }

            // Measured to the block centre. For a block at (10, 64, 10) and the camera at (10.5,
            // 64.5, 20.5), the squared distance is 0 + 0 + 100 = 100, well inside 4096.
            double dx = position.X + 0.5 - camera.X;
            double dy = position.Y + 0.5 - camera.Y;
            double dz = position.Z + 0.5 - camera.Z;
            double distance = dx * dx + dy * dy + dz * dz;
            if (distance > Range * Range)
            {
                continue;
            }

            // Decals on block id 0, or where no block is returned, are skipped.
            Block block = this.api.World.BlockAccessor.GetBlock(position);
            if (block is null || block.BlockId == 0)
            {
                continue;
            }

            // The texture rotation of a block with randomized rotations follows from its
            // position; 0 for a block that does not randomize them.
            uint rotation = block.RandomizeRotations
                ? (uint)GameMath.Mod(RandomSelector(block, position), 4)
                : 0;

            // The stage is clamped to the atlas's ten cells, 0 to 9.
            this.candidates.Add(new DecalNative.BlockDamage(
                position.X, position.Y, position.Z, (uint)Math.Clamp(stage, 0, 9), rotation));
            this.distances.Add(distance);
        }

        // Partial selection sort: only the first count slots are placed, each pass swapping the
        // nearest remaining candidate into slot sorted. With 20 candidates, 16 passes run and the
        // 4 farthest stay past the cap, unsent.
        int count = Math.Min(this.candidates.Count, Cap);
        for (int sorted = 0; sorted < count; sorted++)
        {
            int nearest = sorted;
            for (int index = sorted + 1; index < this.candidates.Count; index++)
            {
                if (this.distances[index] < this.distances[nearest])
                {
                    nearest = index;
                }
            }

            (this.candidates[sorted], this.candidates[nearest]) =
                (this.candidates[nearest], this.candidates[sorted]);
            (this.distances[sorted], this.distances[nearest]) =
                (this.distances[nearest], this.distances[sorted]);

            this.list[sorted] = this.candidates[sorted];
        }

        // Posed reflects this frame even when nothing new is sent.
        this.Posed = count;
        if (!this.Changed(count) || !this.Send(live, count))
        {
            return;
        }

        // The list is remembered only after a successful send, so a failed send is tried again
        // next frame even if nothing changed.
        this.lastSentCount = count;
        Array.Copy(this.list, this.lastSent, count);
        // A drop to zero updates lastCount without a log line.
        if (count != this.lastCount)
        {
            this.lastCount = count;
            if (count > 0)
            {
                this.api.Logger.Notification(string.Create(
                    CultureInfo.InvariantCulture,
                    $"{LogPrefix}Cracks: {count} block being broken handed to the tracer."));
            }
        }
    }

    /// <summary>
    ///     Called whenever the tracer is dropped and may be made again.
    /// </summary>
    public void Stop()
    {
        this.atlas.Stop();

        // The tracer starts empty when it is remade, so the next frame has to send again.
        this.lastSentCount = -1;
    }

    /// <summary>
    /// True when the count differs from the last send, or any entry differs by the struct's Equals.
    /// </summary>
    private bool Changed(int count)
    {
        if (count != this.lastSentCount)
        {
            return true;
        }

        for (int index = 0; index < count; index++)
        {
            if (!this.list[index].Equals(this.lastSent[index]))
            {
                return true;
            }
        }

        return false;
    }

    private IDictionary? Decals(SystemRenderDecals system)
    {
        // The field is private to the game, so it is found by reflection.
        this.decalsField ??= typeof(SystemRenderDecals).GetField(
            "decals", BindingFlags.Instance | BindingFlags.NonPublic);

        // A missing field leaves decalsField null, and a value that is not a dictionary fails the
        // pattern; both fall through to the warning.
        if (this.decalsField?.GetValue(system) is IDictionary set)
        {
            return set;
        }

        // fieldsMissingLogged is shared with Read, so at most one of the two warnings is ever
        // written.
        if (!this.fieldsMissingLogged)
        {
            this.fieldsMissingLogged = true;
            this.api.Logger.Warning(
                $"{LogPrefix}SystemRenderDecals does not keep its decals where this game version was expected to, so the cracks on a block being broken are not ray traced.");
        }

        // Stopping here keeps the failed lookup from being repeated every frame.
        this.stopped = true;
        return null;
    }

    private (BlockPos? Position, int Stage) Read(object decal)
    {
        Type type = decal.GetType();
        // The fields are looked up on the first decal's type and reused for every later decal.
        this.posField ??= type.GetField("pos");
        this.stageField ??= type.GetField("AnimationStage");

        // The stage must box an int; any other type counts as a mismatch.
        if (this.posField?.GetValue(decal) is not BlockPos position
            || this.stageField?.GetValue(decal) is not int stage)
        {
            if (!this.fieldsMissingLogged)
            {
                this.fieldsMissingLogged = true;
                this.api.Logger.Warning(
                    $"{LogPrefix}A block decal does not have the fields this game version was expected to have, so the cracks are not ray traced.");
            }

            this.stopped = true;
            return (null, 0);
        }

        return (position, stage);
    }

    /// <summary>
    /// Y enters the hash only for XYZ randomization, so otherwise blocks stacked in one column
    /// share a rotation.
    /// </summary>
    private static int RandomSelector(Block block, BlockPos position) =>
        GameMath.MurmurHash3(
            position.X,
            block.RandomizeAxes == EnumRandomizeAxes.XYZ ? position.Y : 0,
            position.Z);

    // -------------------------------------------------------------------- showcase only

    private long showcaseNextMs;
    private int showcaseTries;

    /// <summary>
    ///     Puts a break decal of its own on a block, while none is being sent.
    /// </summary>
    /// <remarks>
    ///     Off unless the showcase variable is set: the game only shows these while a block is
    ///     being broken.
    /// </remarks>
    private void Showcase(ClientMain game)
    {
        // At most eight tries, and none once a non-empty list has been sent, including one built
        // from a showcase decal.
        if (this.showcaseTries >= 8 || this.lastSentCount > 0)
        {
            return;
        }

        long now = this.api.ElapsedMilliseconds;
        // The first call only arms the timer, six seconds ahead.
        if (this.showcaseNextMs == 0)
        {
            this.showcaseNextMs = now + 6000;
            return;
        }

        BlockPos? target = this.showcaseFeet
            ? this.api.World.Player?.Entity?.Pos?.AsBlockPos.DownCopy()
            : game.BlockSelection?.Position;

        if (now < this.showcaseNextMs || game.decalSystem is not { } system || target is null)
        {
            return;
        }

        // Further tries follow every 1.5 s until one of the limits above is reached.
        this.showcaseNextMs = now + 1500;
        this.showcaseTries++;

        MethodInfo? method = typeof(SystemRenderDecals).GetMethod(
            "AddBlockBreakDecal", BindingFlags.Instance | BindingFlags.NonPublic);
        if (method is null)
        {
            // Using up the tries turns the showcase off, rather than warning again every 1.5 s.
            this.showcaseTries = 8;
            this.api.Logger.Warning(
                $"{LogPrefix}VS_RTX_SHOWCASE_DECALS: this game version has no AddBlockBreakDecal to call.");
            return;
        }

        // Called with the block position and the clamped stage, in that order.
        method.Invoke(system, [target, this.showcaseStage]);
        this.api.Logger.Notification(string.Create(
            CultureInfo.InvariantCulture,
            $"{LogPrefix}VS_RTX_SHOWCASE_DECALS: put a stage {this.showcaseStage} decal on {target} (try {this.showcaseTries})."));
    }
}
