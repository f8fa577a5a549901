/*
 * Turns the game's rope cloth simulations into posed instances for the tracer. Each frame, Collect
 * calls Ready, which lazily finds the cloth manager and tesselates one rope section mesh.
 * ResendIfNeeded then decides whether the slots need that mesh again, and every active
 * simulation's UpdateMesh fills the shared MeshData's custom floats with per-section rows. Each
 * row whose translation is within reach takes the next slot id, gets the mesh if its slot lacks
 * it, then its matrix through the sink. Any failure sets stopped, and nothing in this class clears
 * it again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsRtx.Scene;

/// <summary>
/// Ropes, which the game draws from its cloth simulations rather than from the block lists
/// the rest of the scene is built from.
///
/// Each active simulation lays its sections' matrices out over a shared buffer. Each section
/// within reach is posed as one slot with the mesh of the rope section shape.
/// </summary>
internal sealed class RopeLink : IPoseSource
{
    private const string LogPrefix = "[vspt] ";

    /// <summary>Twenty floats per section; the sixteen of its matrix sit last.</summary>
    private const int SectionFloats = 20;

    /// <summary>
    /// Index of the matrix within a row: 20 - 16 = 4, so section n's matrix runs from float 20n + 4
    /// to float 20n + 19.
    /// </summary>
    private const int MatrixOffset = SectionFloats - 16;

    /// <summary>The most sections laid out or posed in one frame.</summary>
    private const int MaxSections = 1024;

    /// <summary>Room past the limit for the simulation that crosses it.</summary>
    private const int SectionsMargin = 4096;

    /// <summary>The size of the buffer the simulations lay their sections out over.</summary>
    private const int BufferFloats = (MaxSections + SectionsMargin) * SectionFloats;

    /// <summary>The shape of one rope section.</summary>
    private const string SectionShape = "shapes/item/ropesection.json";

    private const string RopeItem = "rope";

    /// <summary>The cloth manager's rope simulations.</summary>
    private static readonly FieldInfo? SystemsField =
        typeof(ClothManager).GetField("clothSystems", BindingFlags.Instance | BindingFlags.NonPublic);

    private readonly ICoreClientAPI api;

    /// <summary>Off when VS_RTX_LIVE_ROPES is 0.</summary>
    private readonly bool trace;

    /// <summary>
    /// How far a rope section can sit from the camera and still be traced:
    /// VS_RTX_LIVE_ROPE_RANGE, or 64 blocks.
    /// </summary>
    private readonly double reach;

    /// <summary>The buffer the simulations lay their section matrices out over.</summary>
    private readonly MeshData buffer;

    /// <summary>
    /// For this long after the first section was posed, the slot meshes are re-sent every
    /// <see cref="ResendEveryMs"/>; after it, only when the item atlas changes.
    /// </summary>
    private const long SettleMs = 15000;

    private const long ResendEveryMs = 1000;

    /// <summary>The matrix copied out for one section.</summary>
    private readonly float[] model;

    private ClothManager? cloth;

    /// <summary>The one mesh posed through every slot.</summary>
    private MeshData? section;

    /// <summary>How many slots have been sent that mesh since the last re-send.</summary>
    private int slotsWithMesh;

    /// <summary>The item atlas's textures when the slots were last sent their mesh.</summary>
    private long atlasSignature;

    /// <summary>When the first section was posed.</summary>
    private long firstPosedMs;

    /// <summary>
    /// When ResendIfNeeded last reset the slots; it spaces the re-sends while the ropes settle.
    /// </summary>
    private long resentMs;

    private bool stopped;

    private bool meshRefused;

    /// <summary>The game's buffer came back shorter than the rows it published suggested.</summary>
    private bool overflowLogged;

    /// <summary>Logged once that the simulations are not where they were expected.</summary>
    private bool fieldsMissingLogged;

    public RopeLink(ICoreClientAPI api)
    {
        trace = Environment.GetEnvironmentVariable("VS_RTX_LIVE_ROPES") != "0";
        string? range = Environment.GetEnvironmentVariable("VS_RTX_LIVE_ROPE_RANGE");
        // An unparsable, zero or negative range falls back to 64. The parse is culture-invariant,
        // so "32.5" gives 32.5 blocks under any locale.
        reach = double.TryParse(range, NumberStyles.Float, CultureInfo.InvariantCulture, out double chosen)
            && chosen > 0
                ? chosen
                : 64.0;
        buffer = new MeshData(growingList: false)
        {
            CustomFloats = new CustomMeshDataPartFloat(BufferFloats)
        };
        model = new float[16];
        atlasSignature = -1L;

        this.api = api;

        // SystemsField is a .NET string lookup; null if it is not there.
        if (!trace || SystemsField is null)
        {
            if (trace)
                api.Logger.Notification(
                    "{0}The cloth manager does not keep its rope simulations where this game version was expected to, so ropes are not ray traced.",
                    LogPrefix);
            // Stopped from the start, so Collect returns at once; with tracing turned off nothing
            // is logged.
            stopped = true;
        }
    }

    public int Posed { get; private set; }

    /// <summary>The simulations hold the world's ropes; nothing needs releasing.</summary>
    public void Stop()
    {
        cloth = null;
        section = null;
        slotsWithMesh = 0;
        atlasSignature = -1L;
        firstPosedMs = 0;
    }

    /// <summary>
    /// Marks every slot for a fresh mesh when the item atlas changed, and at the cadence
    /// while the ropes are settling.
    /// </summary>
    private void ResendIfNeeded()
    {
        // The count seeds the signature and each texture id is folded in with a factor of 31. Two
        // textures with ids 5 and 7 give (2 * 31 + 5) * 31 + 7 = 2084.
        long signature = api.ItemTextureAtlas.AtlasTextures.Count;
        foreach (var texture in api.ItemTextureAtlas.AtlasTextures)
            signature = signature * 31 + texture.TextureId;

        long now = api.ElapsedMilliseconds;
        // Settling needs the first pose to have happened less than 15 s ago and at least 1 s since
        // the last reset. Say the first pose was at 0 s, the last reset at 2.8 s and it is now 3.5
        // s: the gap is 0.7 s, so nothing is re-sent until 3.8 s.
        bool settling = firstPosedMs > 0 && now - firstPosedMs < SettleMs
                        && now - resentMs >= ResendEveryMs;

        if (signature == atlasSignature && !settling)
            return;

        atlasSignature = signature;
        resentMs = now;
        // With zero slots holding the mesh, Collect sends it again to every slot it poses this
        // frame.
        slotsWithMesh = 0;
    }

    public void Collect(IPoseSink sink, Vec3d camera, float deltaTime)
    {
        // Reset first so a frame that returns early reports zero.
        Posed = 0;

        if (stopped || !Ready())
            return;

        ResendIfNeeded();

        var systems = SystemsField?.GetValue(cloth) as IEnumerable<KeyValuePair<int, ClothSystem>>;

        if (systems is null)
        {
            if (!fieldsMissingLogged)
            {
                fieldsMissingLogged = true;
                api.Logger.Warning(
                    "[vspt] The cloth manager's rope simulations are not a dictionary in this game version, so ropes are not ray traced.");
            }

            stopped = true;
            return;
        }

        float[] floats = buffer.CustomFloats.Values;

        int counted = 0;

        // Every active simulation lays its sections out after the ones before it.
        buffer.CustomFloats.Count = 0;
        foreach (var entry in systems)
        {
            ClothSystem system = entry.Value;
            if (!system.Active)
                continue;

            // Checked before the simulation runs, so the last one taken may push counted past
            // 1024; the buffer's margin holds that overflow.
            if (counted >= MaxSections)
                break;

            try
            {
                // The return is added as a number of sections. An index overflow abandons this and
                // all later simulations for the frame, but sections already counted are still
                // posed.
                counted += system.UpdateMesh(buffer, deltaTime);
            } catch (IndexOutOfRangeException)
            {
                if (!overflowLogged)
                {
                    overflowLogged = true;
                    api.Logger.Warning(
                        "[vspt] More rope in one simulation than the instance buffer holds; it is not ray traced.");
                }

                break;
            }

            // Keeps Count in step with the rows counted so far after each simulation.
            buffer.CustomFloats.Count = counted * SectionFloats;
        }

        double limit = reach * reach;

        // Slots are numbered by posed sections, not by row, so a section out of reach takes no
        // slot and the next one gets that id.
        for (int row = 0; row < counted && Posed < MaxSections; row++)
        {
            int offset = row * SectionFloats + MatrixOffset;
            // Stops if the counted rows would run past the end of the floats array.
            if (offset + 16 > floats.Length)
                break;

            // Elements 12 to 14 of the matrix are the translation. The sum is also tested for
            // being finite, because a NaN makes the reach comparison false and would otherwise
            // pass.
            float x = floats[offset + 12];
            float y = floats[offset + 13];
            float z = floats[offset + 14];

            // The matrices are camera-relative, so the reach is checked on the translation.
            if (x * x + y * y + z * z > limit || !float.IsFinite(x + y + z))
                continue;

            long id = SectionId(Posed);

            // Slots below slotsWithMesh already have the mesh; after a reset to zero, each slot is
            // sent it again as it is reached.
            if (Posed >= slotsWithMesh)
            {
                // A refusal stops ropes for good, part-way through the frame, and Posed keeps the
                // count reached so far.
                if (!sink.SendMesh(id, section!, false))
                {
                    if (!meshRefused)
                    {
                        meshRefused = true;
                        api.Logger.Warning(
                            "[vspt] The rope section's mesh was refused by the tracer, so ropes are not ray traced.");
                    }

                    stopped = true;
                    return;
                }

                slotsWithMesh = Posed + 1;
            }

            // The row's own copy, since the buffer is laid out again next frame.
            Array.Copy(floats, offset, model, 0, 16);

            sink.Pose(id, model, null);

            Posed++;
        }

        // A zero firstPosedMs means nothing was posed yet; the time set here opens the settling
        // window in ResendIfNeeded.
        if (Posed > 0 && firstPosedMs == 0)
        {
            firstPosedMs = api.ElapsedMilliseconds;
            api.Logger.Notification(
                FormattableString.Invariant(
                    $"{LogPrefix}Ropes traced: {Posed} sections of {counted} in the first frame that had any."));
        }
    }

    /// <summary>Looks the cloth manager up and builds the one-section mesh the first time a caller asks.</summary>
    private bool Ready()
    {
        // Looked up on every call until found; the null-conditional allows for a missing
        // ModLoader.
        cloth ??= api.ModLoader?.GetModSystem<ClothManager>(true);

        if (cloth is null)
            return false;

        if (section is not null)
            return true;

        var item = api.World.GetItem(new AssetLocation(RopeItem));
        // A missing item or shape leaves section null, so the next frame tries again. A
        // tesselation with no vertices stops ropes for good.
        var shape = item is null ? null : Shape.TryGet(api, SectionShape);
        if (item is null || shape is null)
            return false;

        api.Tesselator.TesselateShape(item, shape, out MeshData tesselated);

        if (tesselated is null || tesselated.VerticesCount == 0)
        {
            stopped = true;

            api.Logger.Warning(
                "[vspt] The rope section shape tesselated to nothing, so ropes are not ray traced.");

            return false;
        }
        section = tesselated;

        return true;
    }

    /// <summary>One id per slot, counting down from a fixed negative base.</summary>
    private static long SectionId(int slot)
    {
        // Slot 0 gets the base itself and slot n gets the base minus n, so no two slots share an
        // id.
        return -6597069766656L - slot;
    }
}
