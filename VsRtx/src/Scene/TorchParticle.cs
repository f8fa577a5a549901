/*
 * Builds three kinds of torch flame particle from the game's own flame properties and gives the
 * particle system per-spawn values through IParticlePropertiesProvider. Each spawn first takes its
 * colour, which draws a fresh heat between 0 and 1 into the instance. Velocity, size and life then
 * read that same heat, so all of one particle's values lean the same way, toward the cool or the
 * hot end of its Look. The base NatFloat ranges set in Make cover the same cool-to-hot spans, and
 * Copy gives a separate instance with its own heat.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VsRtx.Scene;

/// <summary>
/// Torch flame particles for the path tracer: a steady core, a larger body and a few sparks.
/// Each kind has a cool and a hot look; the heat is drawn when the colour is taken and mixes
/// the two ends for colour, size, life and rise.
/// </summary>
internal sealed class TorchParticle : AdvancedParticleProperties, IParticlePropertiesProvider
{
    public const float HeldShare = 0.6f;

    private readonly Kind kind;
    private readonly Look look;
    /// <summary>
    /// Shared by the provider members of one spawn: GetRgbaColor must run before GetVelocity, Size
    /// and LifeLength, or they reuse the previous spawn's heat, which is 0 before any colour is
    /// taken.
    /// </summary>
    private float heat;

    private TorchParticle(Kind kind, Look look)
    {
        this.kind = kind;
        this.look = look;
    }

    public static TorchParticle Core(AdvancedParticleProperties vanilla)
        => Make(Kind.Core, CoreLook, vanilla, perTick: 3f, spread: 0.03f, spreadUp: 0.02f);

    public static TorchParticle Body(AdvancedParticleProperties vanilla)
        => Make(Kind.Body, BodyLook, vanilla, perTick: 4.5f, spread: 0.045f, spreadUp: 0.02f);

    public static TorchParticle Sparks(AdvancedParticleProperties vanilla)
        => Make(Kind.Spark, SparkLook, vanilla, perTick: 0.1f, spread: 0.03f, spreadUp: 0.01f);

    /// <summary>
    /// Builds one kind from the vanilla flame: its position offsets keep their centre, with the
    /// spread given here.
    /// </summary>
    private static TorchParticle Make(Kind kind, Look look, AdvancedParticleProperties vanilla,
        float perTick, float spread, float spreadUp)
    {
        bool spark = kind == Kind.Spark;
        // In this initializer, VertexFlags keeps vanilla's bits above the low eight, replaces
        // those eight with 128 or 200 and adds 4096. Quantity is exactly perTick for flames but
        // perTick plus or minus perTick for sparks, so 0.1 gives 0 to 0.2. Size and LifeLength are
        // centred between cool and hot with half their gap as spread, so the core's size of 0.24 ±
        // 0.04 covers 0.2 to 0.28.
        var particle = new TorchParticle(kind, look)
        {
            ParticleModel = spark ? EnumParticleModel.Cube : EnumParticleModel.Quad,
            VertexFlags = (vanilla.VertexFlags & ~255)
                | (spark ? 128 : 200)
                | 4096,
            WindAffectednes = spark ? 0.3f : vanilla.WindAffectednes,

            Quantity = NatFloat.createUniform(perTick, spark ? perTick : 0f),
            SelfPropelled = !spark,
            TerrainCollision = spark,              // sparks hit the ground and bounce; a flame never should
            Bounciness = spark ? 0.25f : 0f,
            DieInLiquid = true,

            GravityEffect = spark
                ? NatFloat.createUniform(0.3f, 0.05f)  // sparks fall, the flame rises
                : NatFloat.createUniform(kind == Kind.Body ? -0.08f : -0.05f, 0.02f),

            OpacityEvolve = spark
                ? EvolvingNatFloat.NoValueSet
                : EvolvingNatFloat.create(EnumTransformFunction.CLAMPEDPOSITIVESINUS, MathF.PI),
            SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, kind switch
            {
                Kind.Core => -0.08f,                // a steadier column
                Kind.Body => -0.26f,
                _ => -0.15f,
            }),
            // green falls over the particle's life by GreenCoolBy, red by BlueCoolBy
            GreenEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -look.GreenCoolBy),
            RedEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -look.BlueCoolBy),

            Size = NatFloat.createUniform((look.CoolSize + look.HotSize) / 2,
                MathF.Abs(look.CoolSize - look.HotSize) / 2),

            LifeLength = NatFloat.createUniform((look.CoolLife + look.HotLife) / 2,
                MathF.Abs(look.CoolLife - look.HotLife) / 2),
        };
        // Needs at least three vanilla offsets, and only their centres are kept, so the spread
        // given here replaces vanilla's; the vertical spread is smaller than the sideways one for
        // every kind.
        particle.PosOffset = new[]
        {
            NatFloat.createUniform(vanilla.PosOffset[0].avg, spread),
            NatFloat.createUniform(vanilla.PosOffset[1].avg, spreadUp),
            NatFloat.createUniform(vanilla.PosOffset[2].avg, spread),
        };
        return particle;
    }

    /// <summary>
    /// Rebuilds each NatFloat from its avg and var, while the evolve settings, kind and look are
    /// passed along as they are; heat starts again at 0 in the copy.
    /// </summary>
    public TorchParticle Copy() => new(kind, look)
    {
        ParticleModel = ParticleModel,
        VertexFlags = VertexFlags,
        WindAffectednes = WindAffectednes,
        Quantity = NatFloat.createUniform(Quantity.avg, Quantity.var),
        SelfPropelled = SelfPropelled,
        TerrainCollision = TerrainCollision,
        Bounciness = Bounciness,
        DieInLiquid = DieInLiquid,
        GravityEffect = NatFloat.createUniform(GravityEffect.avg, GravityEffect.var),
        OpacityEvolve = OpacityEvolve,
        SizeEvolve = SizeEvolve,
        GreenEvolve = GreenEvolve,
        RedEvolve = RedEvolve,
        Size = NatFloat.createUniform(Size.avg, Size.var),
        LifeLength = NatFloat.createUniform(LifeLength.avg, LifeLength.var),
        PosOffset = Array.ConvertAll(PosOffset, n => NatFloat.createUniform(n.avg, n.var)),
    };

    /// <summary>
    /// Draws a new sample from the Quantity range on every read.
    /// </summary>
    float IParticlePropertiesProvider.Quantity => Quantity.nextFloat();

    /// <summary>
    /// Draws this spawn's heat and returns the colour mixed between the cool and the hot end of
    /// the look.
    /// </summary>
    public int GetRgbaColor(ICoreClientAPI capi)
    {
        heat = Random.Shared.NextSingle();
        // At heat 0.5 for the core, green mixes to 232.5 and halves to 116, and blue mixes to
        // 157.5 and halves to 78. The halved blue goes in the low byte, green in the next, a fixed
        // 255 in the third and the look's alpha in the top byte.
        int green = (int)(Mix(look.CoolGreen, look.HotGreen) / 2);
        return (int)(Mix(look.CoolBlue, look.HotBlue) / 2)
            + (green << 8)
            + (255 << 16)
            + (look.Alpha << 24);
    }

    /// <summary>
    /// Rise mixed by heat with some jitter, a random sideways drift, and a pull back toward the
    /// emitter's centre where the look converges.
    /// </summary>
    public Vec3f GetVelocity(Vec3d pos)
    {
        // Every look rises less when hot. The factor jitters the mix by ±15%, so a body particle
        // at heat 0.5 gets 0.35, scaled to between 0.2975 and 0.4025.
        float rise = Mix(look.CoolRise, look.HotRise) * (0.85f + 0.3f * Random.Shared.NextSingle());

        // Each horizontal axis gets its own drift, somewhere between −Sideways and +Sideways.
        float hx = look.Sideways * Signed(), hz = look.Sideways * Signed();
        // Sparks have Converge 0 and skip the pull, as does a null position.
        if (look.Converge > 0 && pos is not null)
        {
            // The pull grows with the distance from the emitter's centre, which is basePos plus
            // the offset's average: a core particle 0.02 east of it loses 0.03 from hx.
            hx -= (float)(pos.X - (basePos.X + PosOffset[0].avg)) * look.Converge;
            hz -= (float)(pos.Z - (basePos.Z + PosOffset[2].avg)) * look.Converge;
        }
        // Drift and rise are added onto the inherited base velocity.
        return new Vec3f(baseVelocity.X + hx, baseVelocity.Y + rise, baseVelocity.Z + hz);
    }

    /// <summary>
    /// Every look is smaller when hot, and the factor jitters the mixed size by ±10%.
    /// </summary>
    float IParticlePropertiesProvider.Size
        => Mix(look.CoolSize, look.HotSize) * (0.9f + 0.2f * Random.Shared.NextSingle());

    /// <summary>
    /// Hot particles live shorter, with ±15% jitter, so a spark at heat 1 lives 0.085 to 0.115.
    /// </summary>
    float IParticlePropertiesProvider.LifeLength
        => Mix(look.CoolLife, look.HotLife) * (0.85f + 0.3f * Random.Shared.NextSingle());

    /// Between the cool and the hot value, by the current heat.
    private float Mix(float cool, float hot) => cool + (hot - cool) * heat;

    /// <summary>
    /// Uniform between −1 and 1.
    /// </summary>
    private static float Signed() => (2 * Random.Shared.NextSingle()) - 1;

    /// <summary>
    /// Alpha is an int because it goes straight into the colour's top byte; the other fields are
    /// either mixed by heat or used as scales.
    /// </summary>
    private readonly record struct Look(float CoolLife, float HotLife, float CoolRise, float HotRise,
        float CoolSize, float HotSize, float Sideways, float CoolGreen, float HotGreen,
        float CoolBlue, float HotBlue, float GreenCoolBy, float BlueCoolBy,
        float Converge, int Alpha);

    private enum Kind { Core, Body, Spark }

    /// <summary>
    /// The first two positional arguments are CoolLife and HotLife. Of the three looks, the core
    /// has the lowest rise and sideways drift and the strongest pull to the centre.
    /// </summary>
    private static readonly Look CoreLook = new(0.09f, 0.06f, CoolRise: 0.18f, HotRise: 0.08f,
        CoolSize: 0.28f, HotSize: 0.2f, Sideways: 0.02f, CoolGreen: 225, HotGreen: 240,
        CoolBlue: 140, HotBlue: 175, GreenCoolBy: 40, BlueCoolBy: 70, Converge: 1.5f, Alpha: 240);

    private static readonly Look BodyLook = new(0.14f, 0.09f, CoolRise: 0.45f, HotRise: 0.25f,
        CoolSize: 0.38f, HotSize: 0.26f, Sideways: 0.05f, CoolGreen: 175, HotGreen: 215,
        CoolBlue: 70, HotBlue: 115, GreenCoolBy: 125, BlueCoolBy: 65, Converge: 1.2f, Alpha: 225);

    /// <summary>
    /// With Converge 0, sparks drift sideways freely by up to ±0.6 per axis.
    /// </summary>
    private static readonly Look SparkLook = new(0.2f, 0.1f, CoolRise: 2.2f, HotRise: 1f,
        CoolSize: 0.24f, HotSize: 0.16f, Sideways: 0.6f, CoolGreen: 210, HotGreen: 240,
        CoolBlue: 110, HotBlue: 150, GreenCoolBy: 150, BlueCoolBy: 110, Converge: 0, Alpha: 255);
}
