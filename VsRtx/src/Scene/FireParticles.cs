/*
 * Replaces the `fire` block's three particle spawners with custom ones once block textures are
 * loaded, and registers an async spawner that adds more particles at live fire spots. Start hooks
 * the event, and Replace swaps the slots. One shared FireSites collects the positions that the
 * ember, flare and smoke spawners pass through their Quantity getter. FireSites.Tick drops cells
 * not reported for 250 ms and spawns bed and steady flame batches at randomly chosen remembered
 * points. A flame-kind FireParticle draws one heat value in GetRgbaColor, and Mix then reuses that
 * value for velocity, size and life.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VsRtx.Scene;

// Swaps the particles of the `fire` block for embers, flames and smoke.
// Flames and embers report where they spawn, and an async spawner adds coals
// and steady flames at the places the fire was recently heard.
internal static class FireParticles {
    private static readonly AssetLocation FireCode = new("fire");

    public static void Start(ICoreClientAPI api) {
        ArgumentNullException.ThrowIfNull(api);

        // Set VS_RTX_FIRE_PARTICLES=0 to leave `fire` with the particles it
        // shipped with.
        if (Environment.GetEnvironmentVariable("VS_RTX_FIRE_PARTICLES") == "0") return;

        // Replace runs only when BlockTexturesLoaded fires; the environment check above happens
        // just once, in Start.
        api.Event.BlockTexturesLoaded += () => Replace(api);
    }

    private static void Replace(ICoreClientAPI api) {
        TorchParticles.Replace(api);

        // Only a block with exactly three particle slots is changed, so the three replacements
        // line up one to one; any other count is logged and the block is left unchanged.
        if (api.World.GetBlock(FireCode) is not { ParticleProperties.Length: 3 } block) {
            api.Logger.Warning("[vspt] Fire particles: the fire block is missing or not vanilla's three slots; left as it is.");
            return;
        }

        // The three spawners and the async spawner all share this one FireSites, so positions
        // reported by the block's spawners decide where Tick spawns.
        var sites = new FireSites();
        block.ParticleProperties = [
            FireParticle.Embers(sites),
            FireParticle.Flares(sites),
            FireParticle.Smoke(sites),
        ];
        // Tick ages sites by Environment.TickCount64 rather than by the dt it is given.
        api.Event.RegisterAsyncParticleSpawner(sites.Tick);
    }
}

// Remembers the last few spawn positions in each block cell the fire was heard
// in, timestamped so a cell that has gone quiet is dropped after a quarter of a
// second.
internal sealed class FireSites {
    /// <summary>
    /// Each site keeps its last 12 reported positions in a ring buffer and overwrites the oldest.
    /// </summary>
    private const int Samples  = 12;
    /// <summary>
    /// A site not reported for more than 250 ms is removed on the next Tick.
    /// </summary>
    private const long ForgetMs = 250;

    // Per spawner tick and site.
    private const int BedBatches     = 3;
    /// <summary>
    /// Per Tick and site there are 3 bed batches of 2 particles and 1 steady batch of 3, which
    /// gives 6 bed and 3 steady particles, the values of BedPerTick and FlamesPerTick.
    /// </summary>
    private const int BedPerBatch    = 2;
    private const int FlameBatches   = 1;
    private const int FlamesPerBatch = 3;

    public const int BedPerTick = 6;
    public const int FlamesPerTick = 3;

    /// <summary>
    /// These property objects are reused: each batch sets basePos before spawning. Their fixed
    /// perSpawn makes Quantity return before reporting, so they never feed positions back into the
    /// sites.
    /// </summary>
    private readonly FireParticle bed;
    private readonly FireParticle flames;

    /// <summary>
    /// Sites are keyed by integer block cell.
    /// </summary>
    private readonly Dictionary<(int, int, int), Site> sites = [];
    /// <summary>
    /// Expired keys are buffered here because the dictionary cannot be modified while it is being
    /// enumerated; the list is cleared after each use.
    /// </summary>
    private readonly List<(int, int, int)> gone = [];

    public FireSites() {
        bed = FireParticle.Bed(perSpawn: BedPerBatch);
        flames = FireParticle.Steady(perSpawn: FlamesPerBatch);
    }

    /// <summary>
    /// Math.Floor, not a cast, picks the cell, so negative coordinates land in the right cell:
    /// (10.7, 64.2, -3.4) goes to (10, 64, -4), where a cast would give -3.
    /// </summary>
    public void Heard(Vec3d at) {
        var cell = ((int)Math.Floor(at.X), (int)Math.Floor(at.Y), (int)Math.Floor(at.Z));
        // A new Site is filled right below, so every stored site has Count of at least 1.
        if (!sites.TryGetValue(cell, out Site site)) sites[cell] = site = new();

        // A new Vec3d is stored, so later changes to the caller's vector do not move the recorded
        // point.
        site.Points[site.Next] = new Vec3d(at.X, at.Y, at.Z);
        // Next wraps modulo 12 onto the oldest slot, and Count caps at 12, so sampling only
        // reaches filled slots.
        site.Next = (site.Next + 1) % Samples;
        site.Count = Math.Min(site.Count + 1, Samples);
        site.Heard = Environment.TickCount64;
    }

    public bool Tick(float dt, IAsyncParticleManager manager) {
        long now = Environment.TickCount64;

        foreach ((var cell, Site site) in sites) {
            // A site is kept while now minus Heard is at most 250; heard at 1000, it is still kept
            // at 1250 and removed at 1251.
            if (now - site.Heard <= ForgetMs) continue;

            gone.Add(cell);
        }
        foreach (var cell in gone) {
            sites.Remove(cell);
        }
        gone.Clear();

        // Each batch is one spawn at a recorded position chosen at random.
        foreach (Site site in sites.Values) {
            for (int batch = 0; batch < BedBatches; batch++) {
                // Random.Shared.Next(site.Count) picks only filled slots, and Count is at least 1
                // for every stored site.
                bed.basePos = site.Points[Random.Shared.Next(site.Count)];
                manager.Spawn(bed);
            }

            for (int batch = 0; batch < FlameBatches; batch++) {
                flames.basePos = site.Points[Random.Shared.Next(site.Count)];
                manager.Spawn(flames);
            }
        }

        return true;
    }

    /// <summary>
    /// Points is the ring buffer, Next is the slot to write, Count is the number of filled slots,
    /// and Heard is the time of the last report in milliseconds.
    /// </summary>
    private sealed class Site {
        public readonly Vec3d[] Points = new Vec3d[Samples];
        public int Count, Next;
        public long Heard;
    }
}

// One of the fire's spawners. Flames draw a heat per batch that picks their
// colour, rise, size and life between a cool and a hot profile.
internal sealed class FireParticle : AdvancedParticleProperties, IParticlePropertiesProvider {
    /// <summary>
    /// Mix blends between these two colours: heat 0 gives Cool and heat 1 gives Hot.
    /// </summary>
    private static readonly (float R, float G, float B) Hot  = (255, 204, 84);   // #ffcc54
    private static readonly (float R, float G, float B) Cool = (240,  74, 14);   // #f04a0e

    /// <summary>
    /// A hot flame is shorter-lived, slower and smaller than a cool one: life 0.04 versus 0.09,
    /// rise 0.9 versus 1.8.
    /// </summary>
    private static readonly Profile FastProfile = new(
        CoolLife:   0.09f, HotLife:   0.040f,
        CoolRise:   1.80f, HotRise:   0.90f,
        CoolSize:   0.42f, HotSize:   0.25f,
        Sideways:   0.10f, Buoyancy: -0.25f, Shrink: -0.18f,
        Glow:       200,
        HotBias:    1.0f);

    /// <summary>
    /// HotBias 0.5 takes the square root of the random draw, which skews heat upward; a draw of
    /// 0.25 becomes heat 0.5.
    /// </summary>
    private static readonly Profile BedProfile = new(
        CoolLife:   0.18f, HotLife:   0.100f,
        CoolRise:   0.45f, HotRise:   0.15f,
        CoolSize:   0.50f, HotSize:   0.30f,
        Sideways:   0.06f, Buoyancy: -0.04f, Shrink: -0.25f,
        Glow:       120,
        HotBias:    0.5f);

    private readonly record struct Profile(
        float CoolLife, float HotLife,
        float CoolRise, float HotRise,
        float CoolSize, float HotSize,
        float Sideways, float Buoyancy, float Shrink,
        int Glow,

        // The exponent the random heat is raised to.
        float HotBias);

    /// <summary>
    /// These are the counts Quantity returns per report for each kind.
    /// </summary>
    private const float FlaresPerPick = 30;
    private const float EmbersPerPick = 2;
    private const float SmokePerPick = 0.75f;

    private readonly Kind kind;
    private readonly Profile profile;   // Flame only
    private readonly FireSites sites;
    private readonly float perSpawn;

    /// <summary>
    /// GetRgbaColor draws this value and Mix reads it, so a flame's velocity, size and life follow
    /// the most recent colour draw on this shared object.
    /// </summary>
    private float heat;

    private FireParticle(Kind kind, Profile profile, FireSites sites, float perSpawn) {
        this.kind = kind;
        this.profile = profile;
        this.sites = sites;
        this.perSpawn = perSpawn;

        Quantity         = NatFloat.createUniform(1, 0);
        GravityEffect    = NatFloat.createUniform(0, 0);
    }

    /// <summary>
    /// Among the flame spawners, only Flares carries the sites with perSpawn 0; Steady and Bed use
    /// a fixed count and no sites.
    /// </summary>
    public static FireParticle Flares(FireSites sites) => Flame(FastProfile, sites, 0);

    public static FireParticle Steady(float perSpawn)
        => Flame(FastProfile, null, perSpawn);

    public static FireParticle Bed(float perSpawn)
        => Flame(BedProfile, null, perSpawn);

    /// <summary>
    /// The base NatFloats span the full range from cool to hot through Between. For flames, the
    /// interface overrides compute values from heat instead, and GravityEffect becomes a negative
    /// buoyancy (-0.25 ± 0.0625 for FastProfile).
    /// </summary>
    private static FireParticle Flame(Profile profile, FireSites sites, float perSpawn) {
        var p = new FireParticle(Kind.Flame, profile, sites, perSpawn) {
            ParticleModel = EnumParticleModel.Quad,

            VertexFlags = profile.Glow,
            SelfPropelled = true,

            GravityEffect   = NatFloat.createUniform(profile.Buoyancy, Math.Abs(profile.Buoyancy) / 4),
            OpacityEvolve   = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, -16),
            SizeEvolve      = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, profile.Shrink),
            Size            = Between(profile.CoolSize, profile.HotSize),
            LifeLength      = Between(profile.CoolLife, profile.HotLife),
            Velocity = [
                NatFloat.createUniform(0, profile.Sideways),
                Between(profile.CoolRise, profile.HotRise),
                NatFloat.createUniform(0, profile.Sideways),
            ],
        };

        // For flames, GetRgbaColor returns its own packed colour and never reads these HSVA
        // ranges.
        p.HsvaColor = [
            NatFloat.createUniform(18, 8),
            NatFloat.createUniform(215, 40),
            NatFloat.createUniform(255, 0),
            NatFloat.createUniform(228, 27),
        ];
        // Spawn spread around basePos is ±0.12 horizontally and ±0.04 vertically.
        p.PosOffset = [
            NatFloat.createUniform(0, 0.12f),
            NatFloat.createUniform(0, 0.04f),
            NatFloat.createUniform(0, 0.12f),
        ];

        return p;
    }

    /// <summary>
    /// The overrides fall through to base for non-flame kinds, so embers draw from these ranges
    /// directly, for example a rise of 1.6 ± 0.6 and a life of 0.32 ± 0.08.
    /// </summary>
    public static FireParticle Embers(FireSites sites)
        => new(Kind.Ember, default, sites, 0) {
            ParticleModel = EnumParticleModel.Cube,

            VertexFlags = 110,

            SelfPropelled = true,

            Size         = NatFloat.createUniform(0.4f, 0.1f),
            SizeEvolve   = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -0.3f),
            LifeLength   = NatFloat.createUniform(0.32f, 0.08f),

            Velocity = [
                NatFloat.createUniform(0, 0.35f),
                NatFloat.createUniform(1.6f, 0.6f),
                NatFloat.createUniform(0, 0.35f),
            ],

            HsvaColor = [
                NatFloat.createUniform(12, 3),
                NatFloat.createUniform(225, 20),
                NatFloat.createUniform(255, 0),
                NatFloat.createUniform(255, 0),
            ],
            PosOffset = [
                NatFloat.createUniform(0, 0.2f),
                NatFloat.createUniform(0, 0.05f),
                NatFloat.createUniform(0, 0.2f),
            ],
        };

    /// <summary>
    /// Smoke has no glow flags, grows through SizeEvolve +1.5, and lives 2, far longer than any
    /// flame.
    /// </summary>
    public static FireParticle Smoke(FireSites sites)
        => new(Kind.Smoke, default, sites, 0) {
            ParticleModel = EnumParticleModel.Quad,
            VertexFlags = 0,

            OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, -16),

            Size          = NatFloat.createUniform(0.3f, 0.05f),
            SizeEvolve    = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, 1.5f),
            LifeLength    = NatFloat.createUniform(2, 0),
            Velocity = [
                NatFloat.createUniform(0, 0.05f),
                NatFloat.createUniform(0.3f, 0.1f),
                NatFloat.createUniform(0, 0.05f),
            ],

            HsvaColor = [
                NatFloat.createUniform(0, 0),
                NatFloat.createUniform(0, 0),
                NatFloat.createUniform(40, FlaresPerPick),
                NatFloat.createUniform(220, 50),
            ],
            PosOffset = [
                NatFloat.createUniform(0, 0.2f),
                NatFloat.createUniform(0, 0.1f),
                NatFloat.createUniform(0, 0.2f),
            ],
        };

    // A fixed count when one was given; otherwise the spawn position is
    // reported to the sites and the kind's own count is used.
    float IParticlePropertiesProvider.Quantity {
        // Fixed-count spawners return perSpawn before any report. A non-positive base Quantity
        // average returns 0 without reporting. Otherwise basePos goes to the sites, if there are
        // any, and the kind's constant count is returned.
        get {
            if (perSpawn > 0) return perSpawn;
            if (Quantity.avg <= 0) return 0;

            sites?.Heard(basePos);

            return kind switch {
                Kind.Flame  => FlaresPerPick,
                Kind.Ember  => EmbersPerPick,
                _           => SmokePerPick,
            };
        }
    }

    /// <summary>
    /// Heat is U raised to HotBias, with U in [0, 1). At heat 0.5, Mix gives R 247.5, G 139, B 49
    /// and alpha 227.5, which Pack truncates to 247, 139, 49, 227.
    /// </summary>
    public int GetRgbaColor(ICoreClientAPI capi) {
        if (kind != Kind.Flame) {
            return base.GetRgbaColor(capi);
        }

        heat = MathF.Pow(Random.Shared.NextSingle(), profile.HotBias);

        float alpha = 200 + 55 * heat;
        return Pack(Mix(Cool.R, Hot.R), Mix(Cool.G, Hot.G), Mix(Cool.B, Hot.B), alpha);
    }

    /// <summary>
    /// Rise is the heat-blended rise times a random 0.8 to 1.2, and each sideways axis gets
    /// ±Sideways. For FastProfile at heat 0.5 this is 1.35 times that range, so 1.08 to 1.62.
    /// </summary>
    public Vec3f GetVelocity(Vec3d pos) {
        if (kind != Kind.Flame) {
            return base.GetVelocity(pos);
        }

        float rise = Mix(profile.CoolRise, profile.HotRise) * (0.8f + 0.4f * Random.Shared.NextSingle());
        return new Vec3f(profile.Sideways * Signed(), rise, profile.Sideways * Signed());
    }

    /// <summary>
    /// Flames use the heat-blended value times a random 0.85 to 1.15, and the life below works the
    /// same way; other kinds draw from their base NatFloat.
    /// </summary>
    float IParticlePropertiesProvider.Size
        => kind is Kind.Flame
            ? Mix(profile.CoolSize, profile.HotSize) * (0.85f + 0.3f * Random.Shared.NextSingle())
            : base.Size.nextFloat();

    float IParticlePropertiesProvider.LifeLength
        => kind is Kind.Flame
            ? Mix(profile.CoolLife, profile.HotLife) * (0.85f + 0.3f * Random.Shared.NextSingle())
            : base.LifeLength.nextFloat();

    private float Mix(float cool, float hot) => cool + (hot - cool) * heat;

    /// <summary>
    /// The result is a uniform range spanning a and b in either order: Between(0.09, 0.04) is 0.065
    /// ± 0.025.
    /// </summary>
    private static NatFloat Between(float a, float b)
        => NatFloat.createUniform((a + b) / 2, Math.Abs(a - b) / 2);

    private static float Signed() => 2 * Random.Shared.NextSingle() - 1;

    /// <summary>
    /// Packs ARGB with blue in the low byte. Every component must stay within 0 to 255, which the
    /// Hot and Cool colours and the alpha range of 200 to 255 do.
    /// </summary>
    private static int Pack(float r, float g, float b, float a)
        => (int)b | (int)g << 8 | (int)r << 16 | (int)a << 24;

    private enum Kind { Flame, Ember, Smoke }
}
