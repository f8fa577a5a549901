/*
 * Keeps a held item's mesh out of blocks and support beams by nudging its model matrix towards the
 * eye. Apply takes the mesh's cached bounding box, transforms its eight corners into the shared
 * corners buffer, and casts a ray from the eye to each corner. Each ray walks the blocks it
 * crosses and is also tested against the capsules of the beams that FindBeams gathered. A first
 * pass measures a horizontal retreat against walls only; the box is then re-placed with that eased
 * retreat, and a second pass retreats straight towards the eye against any face. Both distances
 * are eased per caller id, and Prune drops ids Apply has stopped seeing.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace VsRtx.Scene;

/// <summary>
/// Holds the first person hand and whatever it carries out of walls, blocks and support beams. Every
/// caller id keeps its own eased offsets, and the bounds come from the item mesh itself.
/// </summary>
internal sealed class HeldItemClamp
{
    /// <summary>
    /// Extra clearance, in blocks, added to every retreat a sunk corner needs.
    /// </summary>
    private const float Margin = 0.03f;
    /// <summary>
    /// Closest the box centre may be pulled to the eye: each retreat is capped at the centre's
    /// distance minus this, so a centre 0.4 away retreats at most 0.25.
    /// </summary>
    private const float NearestToEye = 0.15f;
    /// <summary>
    /// Time constant of the ease back outwards: after 0.1 s only about 37% of the gap remains.
    /// </summary>
    private const float EaseOutSeconds = 0.1f;
    /// <summary>
    /// Ids that Apply has not touched for longer than this are dropped by Prune.
    /// </summary>
    private const long ForgetAfterMs = 2_000;

    /// <summary>
    /// Eased retreats for one caller id.
    /// </summary>
    private sealed class State
    {
        /// <summary>
        /// Eased horizontal retreat from the first pass, in blocks.
        /// </summary>
        public float Level;
        /// <summary>
        /// Eased retreat straight towards the eye from the second pass.
        /// </summary>
        public float ToEye;
        /// <summary>
        /// Clock time of the last Apply for this id, compared by Prune.
        /// </summary>
        public long SeenMs;
    }

    private readonly ICoreClientAPI api;
    /// <summary>
    /// Any value other than "0", including no variable at all, leaves clamping on.
    /// </summary>
    private readonly bool enabled = Environment.GetEnvironmentVariable("VS_RTX_LIVE_HELD_CLAMP") != "0";
    private readonly Dictionary<long, State> states = new();
    /// <summary>
    /// Scratch list reused by Prune, since the dictionary cannot lose keys while it is being
    /// enumerated.
    /// </summary>
    private readonly List<long> stale = new();
    /// <summary>
    /// Bounds are computed once per MeshData instance, and the entry goes away when that mesh is
    /// collected; each array holds min x, y, z, then max x, y, z.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<MeshData, float[]> bounds = new();
    /// <summary>
    /// Scratch position reused by FirstHit for every block lookup.
    /// </summary>
    private readonly BlockPos blockPos = new(0);
    /// <summary>
    /// Eight transformed corners, three values each, written by Corners and read by Pull, so
    /// Corners must run with the intended shift before each Pull.
    /// </summary>
    private readonly double[] corners = new double[24];
    /// <summary>Start and end points of the nearby support beams, six values per beam.</summary>
    private readonly List<double> beams = new();
    /// <summary>
    /// Eye position at the last beam search.
    /// </summary>
    private double beamsX, beamsY, beamsZ;
    /// <summary>
    /// Clock time of the last beam search.
    /// </summary>
    private long beamsMs = long.MinValue;

    /// <summary>
    /// Radius of the capsule each beam is tested as.
    /// </summary>
    private const double BeamRadius = 0.15;
    /// <summary>
    /// Chunks searched on each side of the eye's chunk, giving five per axis.
    /// </summary>
    private const int BeamChunkReach = 2;
    /// <summary>How close to the eye a beam has to pass to be tested at all.</summary>
    private const double BeamNear = 4;
    /// <summary>
    /// Beams are searched again after this long, or sooner once the eye has moved a block.
    /// </summary>
    private const long BeamRefreshMs = 250;

    public HeldItemClamp(ICoreClientAPI api)
    {
        this.api = api;
    }

    /// <summary>
    /// Moves <paramref name="matrix"/> by the distance worth taking so that the hand and what it
    /// carries leave nothing in the way, and returns that distance. <paramref name="eye"/> is the
    /// render camera's offset from the collection camera and <paramref name="deltaTime"/> is in seconds.
    /// </summary>
    public Vec3f Apply(long id, float[] matrix, MeshData mesh, Vec3d camera, Vec3d eye, int dimension, float deltaTime)
    {
        // With clamping disabled, the offset is zero and the matrix is left as it is.
        if (!enabled) return new Vec3f();
        if (!states.TryGetValue(id, out var state)) states[id] = state = new State();
        // Stamping the time keeps Prune from forgetting an id that is still drawn.
        state.SeenMs = api.ElapsedMilliseconds;

        // World position of the render eye, where every ray starts.
        var cameraX = camera.X + eye.X;
        var cameraY = camera.Y + eye.Y;
        var cameraZ = camera.Z + eye.Z;
        FindBeams(cameraX, cameraY, cameraZ, dimension);

        var box = bounds.GetValue(mesh, Bounds);
        // The unshifted corners give the centre, whose horizontal direction from the eye drives
        // the first pass.
        Corners(matrix, box, 0, 0, out var centreX, out var centreY, out var centreZ);
        var towardX = centreX - eye.X;
        var towardZ = centreZ - eye.Z;
        var towardLength = Math.Sqrt(towardX * towardX + towardZ * towardZ);
        float sideways = 0;
        // A centre nearly straight above or below the eye has no horizontal direction, so the
        // target is zero and any retreat eases back out.
        if (towardLength > 1e-4)
        {
            towardX /= towardLength;
            towardZ /= towardLength;
            // Walls only: floor and ceiling hits are left to the second pass. Example cap: a
            // horizontal distance of 0.4 and a needed pull of 0.5 give min(0.5, 0.25) = 0.25.
            sideways = (float)Math.Min(Pull(camera, eye, dimension, towardX, 0, towardZ, true), Math.Max(0, towardLength - NearestToEye));
        }
        else towardX = towardZ = 0;
        state.Level = Ease(state.Level, sideways, deltaTime);

        // The horizontal retreat points from the centre back towards the eye; shiftX holds its x
        // part and shiftZ its z part.
        var shiftX = -towardX * state.Level;
        var shiftZ = -towardZ * state.Level;
        // Re-placing the corners with that shift lets the second pass measure only what is still
        // in the way after the sideways move.
        Corners(matrix, box, shiftX, shiftZ, out centreX, out centreY, out centreZ);
        towardX = centreX - eye.X;
        var towardY = centreY - eye.Y;
        var towardZC = centreZ - eye.Z;
        var away = Math.Sqrt(towardX * towardX + towardY * towardY + towardZC * towardZC);
        float near = 0;
        if (away > 1e-4)
        {
            towardX /= away;
            towardY /= away;
            towardZC /= away;
            // This pass uses the full 3D direction and every face, with the same cap on how close
            // the centre may come.
            near = (float)Math.Min(Pull(camera, eye, dimension, towardX, towardY, towardZC, false), Math.Max(0, away - NearestToEye));
        }
        state.ToEye = Ease(state.ToEye, near, deltaTime);

        // The returned offset is the sum of both eased retreats.
        var result = new Vec3f(
            (float)(shiftX - towardX * state.ToEye),
            (float)(-towardY * state.ToEye),
            (float)(shiftZ - towardZC * state.ToEye));
        // Entries 12 to 14 are the translation of the column-major matrix, which is changed in
        // place.
        matrix[12] += result.X;
        matrix[13] += result.Y;
        matrix[14] += result.Z;
        return result;
    }

    /// <summary>Forgets hands that have stopped being drawn, so they start again instead of popping.</summary>
    public void Prune()
    {
        var now = api.ElapsedMilliseconds;
        stale.Clear();
        foreach (var pair in states)
            if (now - pair.Value.SeenMs > ForgetAfterMs) stale.Add(pair.Key);
        foreach (var id in stale) states.Remove(id);
    }

    /// <summary>
    /// Approaches <paramref name="current"/> towards <paramref name="target"/>: at once when the hand has
    /// to give way further, and eased over time when it may move back towards where it belongs.
    /// </summary>
    private static float Ease(float current, float target, float deltaTime)
    {
        // Larger targets are taken at once so the item never lags into a wall; smaller ones decay
        // exponentially. For example, current 0.2, target 0 and a 0.016 s frame give 0.2 ×
        // exp(-0.16) ≈ 0.17.
        return target < current ? target + (current - target) * MathF.Exp(-deltaTime / EaseOutSeconds) : target;
    }

    /// <summary>
    /// The eight corners of the box transformed by <paramref name="m"/> and shifted by <paramref name="sx"/>
    /// along x and <paramref name="sz"/> along z, returning the centre of them.
    /// </summary>
    private void Corners(float[] m, float[] box, double sx, double sz, out double cx, out double cy, out double cz)
    {
        cx = cy = cz = 0;
        for (var k = 0; k < 8; k++)
        {
            // Bits 0, 1 and 2 of k pick min or max on x, y and z, so k = 5 takes max x, min y and
            // max z.
            var x = box[(k & 1) == 0 ? 0 : 3];
            var y = box[(k & 2) == 0 ? 1 : 4];
            var z = box[(k & 4) == 0 ? 2 : 5];
            // Column-major transform of the corner, with the shift added afterwards in the
            // matrix's output space.
            var px = m[0] * x + m[4] * y + m[8] * z + m[12] + sx;
            var py = m[1] * x + m[5] * y + m[9] * z + m[13];
            var pz = m[2] * x + m[6] * y + m[10] * z + m[14] + sz;
            corners[k * 3] = px;
            corners[k * 3 + 1] = py;
            corners[k * 3 + 2] = pz;
            // Averaging the eight corners gives the centre of the transformed box.
            cx += px / 8;
            cy += py / 8;
            cz += pz / 8;
        }
    }

    /// <summary>
    /// How far along <paramref name="ux"/>,<paramref name="uy"/>,<paramref name="uz"/> the box has to move
    /// so that no corner lies behind the first obstacle on the ray from the eye to it, plus a margin.
    /// With <paramref name="wallsOnly"/>, hits on top or bottom faces are ignored.
    /// </summary>
    private double Pull(Vec3d camera, Vec3d eye, int dimension, double ux, double uy, double uz, bool wallsOnly)
    {
        double pull = 0;
        for (var k = 0; k < 8; k++)
        {
            // Corners are relative to the collection camera, so subtracting the eye offset gives
            // the ray from the render eye.
            var dx = corners[k * 3] - eye.X;
            var dy = corners[k * 3 + 1] - eye.Y;
            var dz = corners[k * 3 + 2] - eye.Z;
            // A result of 1 means nothing lies between the eye and this corner.
            var distance = FirstHit(camera.X + eye.X, camera.Y + eye.Y, camera.Z + eye.Z, dx, dy, dz, dimension, out var vertical);
            if (distance >= 1 || (wallsOnly && vertical)) continue;
            // This is the part of the ray beyond the hit, projected onto the move direction. A
            // corner 0.5 along it, hit at fraction 0.6, needs 0.5 × 0.4 = 0.2, or 0.23 with the
            // margin.
            var shift = (dx * ux + dy * uy + dz * uz) * (1 - distance);
            // The deepest-sunk corner decides the retreat for the whole box.
            pull = Math.Max(pull, shift + Margin);
        }
        return pull;
    }

    /// <summary>
    /// Steps block by block along the ray and returns how far into it the first collision is,
    /// as a fraction of its length. <paramref name="vertical"/> tells whether that hit is on a top
    /// or bottom face.
    /// </summary>
    private double FirstHit(double ox, double oy, double oz, double dx, double dy, double dz, int dimension, out bool vertical)
    {
        vertical = false;
        var blockAccessor = api.World.BlockAccessor;
        // The walk starts in the block holding the eye.
        var x = (int)Math.Floor(ox);
        var y = (int)Math.Floor(oy);
        var z = (int)Math.Floor(oz);

        var stepX = Math.Sign(dx);
        var stepY = Math.Sign(dy);
        var stepZ = Math.Sign(dz);
        // Ray fraction needed to cross one whole block on each axis; an axis the ray does not move
        // along is never picked.
        var crossX = stepX == 0 ? double.MaxValue : 1 / Math.Abs(dx);
        var crossY = stepY == 0 ? double.MaxValue : 1 / Math.Abs(dy);
        var crossZ = stepZ == 0 ? double.MaxValue : 1 / Math.Abs(dz);
        // Ray fraction at which the first block boundary on each axis is reached from the origin.
        var nextX = stepX == 0 ? double.MaxValue : (stepX > 0 ? x + 1 - ox : ox - x) * crossX;
        var nextY = stepY == 0 ? double.MaxValue : (stepY > 0 ? y + 1 - oy : oy - y) * crossY;
        var nextZ = stepZ == 0 ? double.MaxValue : (stepZ > 0 ? z + 1 - oz : oz - z) * crossZ;

        // Fractions run from 0 at the eye to 1 at the corner, and 1 stands for no hit.
        var closest = 1.0;
        double from = 0;
        // The walk stops once the block being entered begins beyond the nearest hit so far, or
        // beyond the ray's end.
        while (from < closest)
        {
            blockPos.SetAndCorrectDimension(x, y, z);
            // Cells whose corrected position falls in another dimension are passed over.
            if (blockPos.dimension == dimension)
            {
                var block = blockAccessor.GetBlock(blockPos);
                // Block id 0 is skipped without asking for collision boxes.
                var boxes = block.Id == 0 ? null : block.GetCollisionBoxes(blockAccessor, blockPos);
                if (boxes != null)
                {
                    foreach (var box in boxes)
                    {
                        // Collision boxes are block-local, so they are offset by the block's
                        // position.
                        var hit = Enter(ox, oy, oz, dx, dy, dz,
                            x + box.X1, y + box.Y1, z + box.Z1, x + box.X2, y + box.Y2, z + box.Z2, out var side);
                        if (hit < closest)
                        {
                            closest = hit;
                            // Axis 1 is y, so the entry face is a top or a bottom.
                            vertical = side == 1;
                        }
                    }
                }
            }

            // The walk steps into the neighbour whose boundary the ray reaches first, recording
            // the fraction where that block begins.
            if (nextX <= nextY && nextX <= nextZ)
            {
                from = nextX;
                nextX += crossX;
                x += stepX;
            }
            else if (nextY <= nextZ)
            {
                from = nextY;
                nextY += crossY;
                y += stepY;
            }
            else
            {
                from = nextZ;
                nextZ += crossZ;
                z += stepZ;
            }
        }

        // Support beams belong to block entities rather than to blocks, so they are tested apart.
        for (var i = 0; i < beams.Count; i += 6)
        {
            var hit = EnterBeam(ox, oy, oz, dx, dy, dz, i, out var beamVertical);
            if (hit < closest)
            {
                closest = hit;
                vertical = beamVertical;
            }
        }
        return closest;
    }

    private void FindBeams(double ex, double ey, double ez, int dimension)
    {
        var now = api.ElapsedMilliseconds;
        var moved = (ex - beamsX) * (ex - beamsX) + (ey - beamsY) * (ey - beamsY) + (ez - beamsZ) * (ez - beamsZ);
        // Beams are reused while they are younger than BeamRefreshMs and the eye has moved less
        // than one block, compared squared.
        if (now - beamsMs < BeamRefreshMs && moved < 1) return;
        beamsMs = now;
        beamsX = ex;
        beamsY = ey;
        beamsZ = ez;
        beams.Clear();

        var accessor = api.World.BlockAccessor;
        // Chunk coordinates of the eye, with 32 blocks per chunk.
        var cx = (int)Math.Floor(ex / 32);
        var cy = (int)Math.Floor(ey / 32);
        var cz = (int)Math.Floor(ez / 32);
        // A beam's ends are not where its block entity is, so the chunks around the eye are searched.
        for (var i = cx - BeamChunkReach; i <= cx + BeamChunkReach; i++)
        for (var j = cy - BeamChunkReach; j <= cy + BeamChunkReach; j++)
        for (var k = cz - BeamChunkReach; k <= cz + BeamChunkReach; k++)
        {
            // Chunks that are not loaded give null and are skipped.
            var entities = accessor.GetChunk(i, j, k)?.BlockEntities;
            if (entities is not { Count: > 0 }) continue;
            foreach (var entity in entities.Values)
            {
                if (entity.Pos.dimension != dimension) continue;
                var behavior = entity.GetBehavior<Vintagestory.GameContent.BEBehaviorSupportBeam>();
                var placed = behavior?.Beams;
                if (placed == null) continue;
                foreach (var beam in placed)
                {
                    var x1 = entity.Pos.X + beam.Start.X;
                    // Beam ends are offsets from the block entity's position, with y taken from
                    // InternalY.
                    var y1 = entity.Pos.InternalY + beam.Start.Y;
                    var z1 = entity.Pos.Z + beam.Start.Z;
                    var x2 = entity.Pos.X + beam.End.X;
                    var y2 = entity.Pos.InternalY + beam.End.Y;
                    var z2 = entity.Pos.Z + beam.End.Z;
                    // Only beams passing within BeamNear of the eye are kept, so FirstHit tests
                    // few.
                    if (SegmentDistance(ex, ey, ez, x1, y1, z1, x2, y2, z2) < BeamNear)
                        beams.AddRange(new[] { x1, y1, z1, x2, y2, z2 });
                }
            }
        }
    }

    /// <summary>How far a point is from the nearest point of the line segment between two others.</summary>
    private static double SegmentDistance(double px, double py, double pz, double ax, double ay, double az, double bx, double by, double bz)
    {
        double vx = bx - ax, vy = by - ay, vz = bz - az;
        var length = vx * vx + vy * vy + vz * vz;
        // The point is projected onto the segment and clamped to its ends, and a zero-length
        // segment uses its start. For point (1,1,0) and segment (0,0,0) to (2,0,0), t = 0.5 and
        // the distance is 1.
        var t = length < 1e-12 ? 0 : Math.Clamp(((px - ax) * vx + (py - ay) * vy + (pz - az) * vz) / length, 0.0, 1.0);
        double dx = ax + vx * t - px, dy = ay + vy * t - py, dz = az + vz * t - pz;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// How far into the ray the beam is first entered, where a beam is a capsule of
    /// <see cref="BeamRadius"/> around its segment: a tube along it and a sphere at each end.
    /// </summary>
    private double EnterBeam(double ox, double oy, double oz, double dx, double dy, double dz, int index, out bool vertical)
    {
        vertical = false;
        // Segment start, and its vector to the end.
        var bx = beams[index]; var by = beams[index + 1]; var bz = beams[index + 2];
        var ex = beams[index + 3] - bx; var ey = beams[index + 4] - by; var ez = beams[index + 5] - bz;
        const double r = BeamRadius;

        var reach = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // A zero-length ray, or one starting inside the capsule, counts as no hit.
        if (reach < 1e-9 || SegmentDistance(ox, oy, oz, bx, by, bz, bx + ex, by + ey, bz + ez) <= r) return 1;

        // With a unit direction, each s below is a distance along the ray, turned into a fraction
        // at the end.
        double ux = dx / reach, uy = dy / reach, uz = dz / reach;
        double wx = ox - bx, wy = oy - by, wz = oz - bz;
        // a is the beam's length squared; b and c project the direction and the start offset onto
        // the beam; d and e are the offset dotted with the direction and with itself.
        var a = ex * ex + ey * ey + ez * ez;
        var b = ex * ux + ey * uy + ez * uz;
        var c = ex * wx + ey * wy + ez * wz;
        var d = ux * wx + uy * wy + uz * wz;
        var e = wx * wx + wy * wy + wz * wz;

        var hit = double.MaxValue;
        double hx = 0, hy = 0, hz = 0;
        // The tube along the line itself.
        var den = a - b * b;
        // A ray parallel to the beam has no tube solution and is left to the end spheres.
        if (den > 1e-12)
        {
            // Setting the ray point's distance from the infinite line equal to r gives den·s² +
            // 2·num·s + term = 0, and the smaller root is the entry.
            var num = a * d - c * b;
            var term = a * e - c * c - r * r * a;
            var disc = num * num - den * term;
            if (disc >= 0)
            {
                // Only the front of it counts, as a ray starting inside was already ruled out.
                var s = (-num - Math.Sqrt(disc)) / den;
                // Position of the hit along the beam, in units of a; outside 0 to a it belongs to
                // an end sphere instead.
                var segment = c + s * b;
                if (s >= 0 && segment > 0 && segment < a)
                {
                    var fraction = segment / a;
                    hit = s;
                    // Hit point minus its projection onto the axis: the outward direction of the
                    // surface, used below to tell top from side.
                    hx = wx + ux * s - ex * fraction;
                    hy = wy + uy * s - ey * fraction;
                    hz = wz + uz * s - ez * fraction;
                }
            }
        }
        // And the spheres capping each end.
        for (var o = 0; o < 2; o++)
        {
            // o = 0 centres the sphere on the start and o = 1 on the end; the offset is measured
            // from that centre.
            double ax = wx - ex * o, ay = wy - ey * o, az = wz - ez * o;
            var pb = ux * ax + uy * ay + uz * az;
            var disc = pb * pb - (ax * ax + ay * ay + az * az - r * r);
            if (disc < 0) continue;
            // Nearer root of the ray-sphere quadratic; it replaces the tube hit only if it is
            // closer.
            var s = -pb - Math.Sqrt(disc);
            if (s < 0 || s >= hit) continue;
            hit = s;
            hx = ax + ux * s;
            hy = ay + uy * s;
            hz = az + uz * s;
        }
        // A hit beyond the ray's length means nothing lies before the corner.
        if (hit >= reach) return 1;
        // A hit mostly from above or below counts as a vertical one.
        vertical = Math.Abs(hy) > Math.Max(Math.Abs(hx), Math.Abs(hz));
        return hit / reach;
    }

    private static double Enter(double ox, double oy, double oz, double dx, double dy, double dz,
        double x1, double y1, double z1, double x2, double y2, double z2, out int axis)
    {
        var near = double.MinValue;
        var far = double.MaxValue;
        axis = 0;
        // Each axis narrows the span of ray fractions inside the box, and a ray parallel to an
        // axis and outside its slab misses.
        if (!Slab(0, ox, dx, x1, x2, ref near, ref far, ref axis)) return 1;
        if (!Slab(1, oy, dy, y1, y2, ref near, ref far, ref axis)) return 1;
        if (!Slab(2, oz, dz, z1, z2, ref near, ref far, ref axis)) return 1;
        // Entry must lie ahead of the origin and before the exit; a ray starting inside gives a
        // negative near and counts as no hit.
        return near >= 0 && near <= far ? near : 1;
    }

    private static bool Slab(int index, double o, double d, double lo, double hi, ref double near, ref double far, ref int axis)
    {
        // A ray parallel to this axis stays in the slab only if its origin already lies within it.
        if (Math.Abs(d) < 1e-12) return o >= lo && o <= hi;
        var a = (lo - o) / d;
        var b = (hi - o) / d;
        // The latest entry over all axes is where the box is entered, and its axis names the face.
        if (Math.Min(a, b) > near)
        {
            near = Math.Min(a, b);
            axis = index;
        }
        // The earliest exit over all axes is where the ray leaves.
        far = Math.Min(far, Math.Max(a, b));
        return true;
    }

    private static float[] Bounds(MeshData mesh)
    {
        // Starts inverted so the first vertex sets both min and max; a mesh with no vertices gets
        // an empty box at its origin instead.
        if (mesh.VerticesCount <= 0) return new float[6];
        var box = new[] { float.MaxValue, float.MaxValue, float.MaxValue, float.MinValue, float.MinValue, float.MinValue };
        for (var i = 0; i < mesh.VerticesCount; i++)
        for (var j = 0; j < 3; j++)
        {
            // Positions are packed as x, y, z per vertex.
            var v = mesh.xyz[i * 3 + j];
            box[j] = Math.Min(box[j], v);
            box[j + 3] = Math.Max(box[j + 3], v);
        }
        return box;
    }
}
