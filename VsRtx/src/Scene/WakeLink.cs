/*
 * Turns swimmers and boats on still water into a short, rolling list of wake marks that native
 * code reads as plain floats. Each Fill walks the loaded entities and keeps, per entity, the
 * position and time of its last mark. It adds a mark when the entity has moved far enough or
 * waited long enough. It then drops records of entities not seen this call and marks past their
 * life, and writes the newest marks out five floats each. Clear forgets both the marks and the
 * records.
 */
using System.Numerics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsRtx.Scene;

/// <summary>
/// Leaves a wake behind whatever is in the still water: entities that swim, and boats. It watches the world
/// rather than being told — no event crosses into native code, only a few numbers and the clock.
/// </summary>
/// <remarks>
/// Only still water counts: the top water block of the column must be full. A boat marks the water half its hull
/// behind its position, against its travel, and spaces its marks by time as well as by distance.
/// </remarks>
internal sealed class WakeLink
{
    /// <summary>
    /// Caps the marks written per call, so the buffer given to Fill must hold MaxPoints × 5 = 160
    /// floats.
    /// </summary>
    public const int MaxPoints = 32;

    /// <summary>Seconds a mark lasts.</summary>
    private const double Life = 3.0;

    /// <summary>Metres between marks.</summary>
    private const double Spacing = 0.3;

    /// <summary>Seconds between marks left by something standing still.</summary>
    private const double IdleSeconds = 1.2;

    /// <summary>Metres from the camera beyond which nothing leaves marks.</summary>
    private const double Reach = 48.0;

    /// <summary>Strength of a mark left by something standing still, which leaves no wash: a fraction of one under way.</summary>
    private const float IdleStrength = 0.15f;

    /// <summary>Full-strength speed in metres per second.</summary>
    private const double FullSpeed = 4.0;

    /// <summary>Period, in blocks, that mark positions are wrapped to.</summary>
    private const int LatticeBlocks = 64;

    /// <summary>Height of the still water surface above the base of a full top water block.</summary>
    private const float StillSurfaceHeight = 0.875f;

    private const double BoatSpacingSeconds = 0.15;

    private readonly ICoreClientAPI api;
    /// <summary>
    /// Marks in the order they were made, oldest first, so trimming from the front keeps the
    /// newest.
    /// </summary>
    private readonly List<Point> points = [];
    /// <summary>
    /// Last mark per entity id. An entry is dropped at the end of any Fill in which its entity no
    /// longer qualifies, so the entity starts over when it returns.
    /// </summary>
    private readonly Dictionary<long, Mark> last = [];
    private readonly List<long> gone = [];

    public WakeLink(ICoreClientAPI api) => this.api = api;

    /// <summary>
    /// Writes up to <see cref="MaxPoints" /> points at <c>into</c> and returns how many.
    /// </summary>
    public unsafe int Fill(float* into, Vec3d camera)
    {
        var now = api.World.ElapsedMilliseconds / 1000.0;
        foreach (var mark in last.Values)
        {
            mark.Seen = false;
        }

        foreach (var entity in api.World.LoadedEntities.Values)
        {
            // Boats count whether or not they report being in liquid; other entities must be
            // swimming or have their feet in liquid.
            var isBoat = entity.Properties?.Class == "EntityBoat";
            if (!isBoat && !entity.Swimming && !entity.FeetInLiquid)
            {
                continue;
            }

            // Comparing squared distances skips a square root: 48 m gives 2304. StillSurface also
            // yields the water height the mark sits at.
            if (entity.Pos.SquareDistanceTo(camera) > Reach * Reach || !StillSurface(entity, isBoat, out var surfaceY))
            {
                continue;
            }

            var x = entity.Pos.X;
            var z = entity.Pos.Z;

            if (isBoat)
            {
                // Marks go at the stern: half the hull behind the position, against the direction of travel.
                var speed = Math.Sqrt((entity.Pos.Motion.X * entity.Pos.Motion.X)
                    + (entity.Pos.Motion.Z * entity.Pos.Motion.Z));
                var cuboid = entity.CollisionBox;
                var half = cuboid == null ? 0.75 : 0.5 * Math.Max(cuboid.XSize, cuboid.ZSize);
                if (speed > 1e-4)
                {
                    x -= entity.Pos.Motion.X / speed * half;
                    z -= entity.Pos.Motion.Z / speed * half;
                }
            }

            // An entity seen for the first time gets a record and a faint mark at once; with zero
            // distance and zero elapsed time, the check below then skips it.
            if (!last.TryGetValue(entity.EntityId, out var mark))
            {
                last[entity.EntityId] = mark = new Mark { X = x, Z = z, Time = now };
                points.Add(new Point(x, z, surfaceY, now, IdleStrength));
            }

            mark.Seen = true;

            var moved = Math.Sqrt(((x - mark.X) * (x - mark.X)) + ((z - mark.Z) * (z - mark.Z)));
            var dTime = now - mark.Time;
            // A boat's spacing grows to the distance it covers in 0.15 s: 1.2 m in 0.2 s (6 m/s)
            // needs 0.9 m, while at 1 m/s it stays 0.3 m. Other entities always use 0.3 m.
            var needed = isBoat && dTime > 0 ? Math.Max(Spacing, BoatSpacingSeconds * moved / dTime) : Spacing;
            // Too close: a boat always waits, while others wait only until 1.2 s have passed and
            // then leave an idle mark in place.
            if (moved < needed && (isBoat || dTime < IdleSeconds))
            {
                continue;
            }

            // Strength is speed over 4 m/s, clamped to 0.15..1: 0.5 m in 0.25 s is 2 m/s, which
            // gives 0.5. A mark reached by time alone gets 0.15.
            var strength = moved >= needed && dTime > 0
                ? (float)Math.Clamp(moved / dTime / FullSpeed, IdleStrength, 1.0)
                : IdleStrength;
            points.Add(new Point(x, z, surfaceY, now, strength));
            mark.X = x;
            mark.Z = z;
            mark.Time = now;
        }

        gone.Clear();
        foreach (var (id, mark) in last)
        {
            if (!mark.Seen)
            {
                gone.Add(id);
            }
        }

        foreach (var id in gone)
        {
            last.Remove(id);
        }

        // Drops marks 3 s old or older, and any stamped later than now, which a clock that went
        // backwards would leave.
        points.RemoveAll(p => now - p.Time >= Life || now < p.Time);
        if (points.Count > MaxPoints)
        {
            points.RemoveRange(0, points.Count - MaxPoints);
        }

        for (var i = 0; i < points.Count; i++)
        {
            var p = points[i];
            into[i * 5] = (float)Lattice(p.X);
            into[(i * 5) + 1] = p.SurfaceY;
            into[(i * 5) + 2] = (float)Lattice(p.Z);
            into[(i * 5) + 3] = (float)(now - p.Time);
            into[(i * 5) + 4] = p.Strength;
        }

        return points.Count;
    }

    public void Clear()
    {
        points.Clear();
        last.Clear();
    }

    /// <summary>
    /// Wraps into [0, 64) for negatives too: -3.5 gives -3.5 + 64 = 60.5. The small result keeps
    /// its fraction when narrowed to float.
    /// </summary>
    private static double Lattice(double coordinate) =>
        ((coordinate % LatticeBlocks) + LatticeBlocks) % LatticeBlocks;

    /// <summary>
    /// Walks up through at most four water or salt water blocks and takes the last one as the top.
    /// If water goes on above the fourth, the fourth is still the top. Fails when the start block
    /// holds no such water.
    /// </summary>
    private bool StillSurface(Entity entity, bool fromBelow, out float surfaceY)
    {
        surfaceY = 0;
        var accessor = api.World.BlockAccessor;
        var position = entity.Pos.AsBlockPos;
        if (fromBelow)
        {
            // A boat floats above the water: start one block below it.
            position.Down(1);
        }

        Block? top = null;
        var topInternal = 0;
        for (var column = 0; column < 4; column++)
        {
            var block = accessor.GetBlock(position, BlockLayersAccess.Fluid);
            if (block.LiquidCode is not ("water" or "saltwater"))
            {
                break;
            }

            top = block;
            topInternal = position.InternalY;
            position.Up(1);
        }

        // Only a full top water block counts as still water.
        if (top is null || top.LiquidLevel != 7)
        {
            return false;
        }

        surfaceY = topInternal + StillSurfaceHeight;
        return true;
    }

    private readonly record struct Point(double X, double Z, float SurfaceY, double Time, float Strength);

    private sealed class Mark
    {
        public double X;
        public double Z;
        public double Time;
        public bool Seen;
    }
}
