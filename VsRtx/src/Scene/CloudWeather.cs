/*
 * Turns weather readings into eased cloud-rendering values, and also supplies static helpers for
 * pattern shape traits and for blending climate data from nearby stations. Update derives a target
 * storm amount, snow share and wind strength from a Facts snapshot, through Storm, Gale, SnowShare
 * and Ramp. It then moves the stored properties toward those targets by a fraction that grows with
 * elapsed time. The primed flag is the only state carried between calls, and it makes the very
 * first Update snap straight to the targets. StandInWeights produces the normalised weights that
 * BlendClimate expects, so call StandInWeights first.
 */
#nullable enable

using System;

namespace VsRtx.Scene
{
    /// <summary>
    /// The player's weather, turned into the cloud drift, the wind strength, the storm amount and the snow share.
    /// Everything is a pure function of the facts, and the result is eased toward them rather than set from them.
    /// </summary>
    internal sealed class CloudWeather
    {
        /// <summary>
        /// The heaviest lightning rate weather produces; <see cref="Thunder"/> saturates at it.
        /// </summary>
        public const float HeaviestLightningRate = 0.01f;

        /// <summary>
        /// How long the derived values take to settle on new conditions.
        /// </summary>
        public const float EaseSeconds = 8f;

        // Derived state, eased toward the facts. The first read only primes it: a restart mid-storm shouldn't
        // watch the storm ramp itself in for eight seconds.
        private bool primed;

        // ------------------------------------------------------------------------- the trait lookups

        /// <summary>
        /// The shape traits a weather <em>pattern</em> gives the coverage pass, as two 0..1 amounts:
        /// <c>Towering</c> — how far the cloud reaches upward; <c>High</c> — how high the layer sits.
        /// Cumulonimbus towers fully; stratus, nimbostratus, overcast, clearsky, rainoverlay and haze are
        /// flat low sheets.
        /// </summary>
        public static Traits PatternTraits(string code, float thinMode, float heightMul)
        {
            // A null code becomes empty, which matches no family and falls through to the
            // unnamed-band rules below.
            string name = code ?? "";

            // Every family test is a case-insensitive prefix match, so "Cumulus2" and "CUMULUS"
            // both count as cumulus.
            bool starts(string prefix) => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

            // The named families first.
            if (starts("cumulonimbus")) return new Traits(Towering: 1f, High: 0f);
            // The first match wins; "cirr" covers any name starting with those letters, such as
            // cirrus or cirrostratus.
            if (starts("altocumulus")) return new Traits(Towering: 0.15f, High: 0.5f);
            if (starts("altostratus")) return new Traits(Towering: 0f, High: 0.5f);
            if (starts("cirr")) return new Traits(Towering: 0f, High: 1f);
            if (starts("stratocumulus")) return new Traits(Towering: 0.1f, High: 0f);
            if (starts("scumulus")) return new Traits(Towering: 0.25f, High: 0f);
            if (starts("cumulus")) return new Traits(Towering: 0.35f, High: 0f);
            // Haze is matched anywhere in the name, not just at the start, but only after the
            // families above, so "cumulushaze" still reads as cumulus.
            if (starts("stratus") || starts("nimbostratus") || starts("overcast") || starts("clearsky") || starts("rainoverlay") || name.Contains("haze", StringComparison.OrdinalIgnoreCase))
                return new Traits(Towering: 0f, High: 0f);

            // An unnamed band: a thin climate reads flat, a height multiplier above one reads taller.
            if (thinMode >= 0.5f) return new Traits(Towering: 0f, High: 0f);
            // Any thinMode of 0.5 or more has already returned flat. Otherwise heightMul 1.2 gives
            // 0.35 and exactly 1 gives 0.15, because the test is strictly above one.
            return new Traits(Towering: heightMul > 1f ? 0.35f : 0.15f, High: 0f);
        }

        // ------------------------------------------------------------------------ the facts' derivatives

        /// <summary>
        /// How loudly the sky rumbles, 0..1, read off the lightning rate against the heaviest weather's own rate.
        /// </summary>
        public static float Thunder(float lightningRate) => Math.Clamp(Finite(lightningRate) / HeaviestLightningRate, 0f, 1f);

        /// <summary>
        /// How stormy the sky is, 0..1: the thunder amount, ramped in by the rain-cloud density (0.15..0.5) and by
        /// the temperature across the lowest thunder temperature (±2°).
        /// </summary>
        public static float Storm(float thunder, float rainCloud, float temperature, float lowestTemperature)
            => Math.Clamp(Finite(thunder), 0f, 1f) * Ramp(rainCloud, 0.15f, 0.5f) * Ramp(temperature, lowestTemperature - 2f, lowestTemperature + 2f);

        /// <summary>
        /// The <c>Towering</c> input the coverage pass reads: the larger of the patterns' own amount and the storm
        /// amount, clamped to 0..1.
        /// </summary>
        public static float Towering(float patterns, float storm) => Math.Clamp(Math.Max(Finite(patterns), Finite(storm)), 0f, 1f);

        /// <summary>
        /// How much of the precipitation arrives as snow: type 1 is all snow, type 3 is snow when the temperature is
        /// below <paramref name="snowBelow"/>, and every other type gives none.
        /// </summary>
        public static float SnowShare(int precipitationType, float temperature, float snowBelow) => precipitationType switch
        {
            1 => 1f,
            3 => temperature < snowBelow ? 1f : 0f,
            _ => 0f
        };

        /// <summary>
        /// How gale-like the standing wind is, 0..1: 0 at a sea-level wind of 0.6 and 1 at 1.2.
        /// </summary>
        public static float Gale(float seaLevelWind) => Ramp(seaLevelWind, 0.6f, 1.2f);

        // ------------------------------------------------------------------------ the climate stations

        /// <summary>
        /// Weights for a ground point among the climate stations' positions — inverse-square, softened by one —
        /// normalised to sum 1.
        /// </summary>
        public static void StandInWeights(ReadOnlySpan<double> heldX, ReadOnlySpan<double> heldZ, double x, double z, Span<double> weights)
        {
            // Every weight lies between 0 and 1 and is positive, so total is zero only when there
            // are no stations. The weights span must be at least as long as heldX, and heldZ must
            // match heldX's length.
            double total = 0;
            for (int i = 0; i < heldX.Length; i++)
            {
                // Adding one keeps a station sitting exactly on the point at weight 1 instead of
                // dividing by zero. For example, stations at distances 0 and 1 get raw weights 1
                // and 0.5, which normalise to 2/3 and 1/3.
                double dx = heldX[i] - x, dz = heldZ[i] - z;
                weights[i] = 1.0 / (dx * dx + dz * dz + 1.0);
                total += weights[i];
            }

            for (int i = 0; i < heldX.Length; i++)
                weights[i] = total > 0 ? weights[i] / total : 0.0;
        }

        /// <summary>
        /// The four climate bytes the stations blend into: each byte lane is one weighted sum, rounded and
        /// clamped to 0..255.
        /// </summary>
        public static int BlendClimate(ReadOnlySpan<int> climates, ReadOnlySpan<double> weights)
        {
            int blended = 0;
            // The lanes are bits 0, 8, 16 and 24, and each one is blended on its own. weights must
            // be at least as long as climates.
            for (int lane = 0; lane < 32; lane += 8)
            {
                double sum = 0;
                for (int i = 0; i < climates.Length; i++)
                    sum += ((climates[i] >> lane) & 0xff) * weights[i];

                // The clamp keeps each lane within one byte even if the weights do not sum to 1.
                // Math.Round rounds halves to even, so weights 0.5/0.5 over bytes 10 and 21 give
                // 15.5, which becomes 16.
                blended |= Math.Clamp((int)Math.Round(sum), 0, 255) << lane;
            }

            return blended;
        }

        /// <summary>The drift — the cloud speed along x, zero until the first read.</summary>
        public float WindX { get; private set; }

        /// <summary>
        /// The cloud drift along z, zero until the first read and likewise not eased.
        /// </summary>
        public float WindZ { get; private set; }

        /// <summary>The eased wind strength, 0..1.5.</summary>
        public float WindStrength { get; private set; }

        /// <summary>Storm amount, 0..1, eased.</summary>
        public float Storminess { get; private set; }

        /// <summary>Snow share, 0..1, eased.</summary>
        public float Snow { get; private set; }

        /// <summary>
        /// Folds a read of the weather into the eased state. <paramref name="deltaTime"/> is wall-clock seconds
        /// since the previous update; the first update snaps to the facts.
        /// </summary>
        public void Update(in Facts facts, float deltaTime)
        {
            // A gale can make a storm even without thunder, scaled by rain-cloud density over
            // 0..0.5. For example, sea-level wind 0.9 gives gale 0.5, and rain cloud 0.25 gives a
            // ramp of 0.5, so the storm is 0.25 unless the thunder-based amount is larger.
            float storm = Math.Max(Storm(facts.Thunder, facts.RainCloud, facts.Temperature, facts.LowestThunderTemperature), Gale(facts.SeaLevelWind) * Ramp(facts.RainCloud, 0f, 0.5f));
            float snow = SnowShare(facts.PrecipitationType, facts.Temperature, facts.SnowBelow);
            float windStrength = Math.Clamp(Finite(facts.WindStrength), 0f, 1.5f);

            // Each update closes deltaTime/8 of the gap: 0.5 s closes 6.25%, and 8 s or more snaps
            // to the target. A negative or non-finite deltaTime gives 0, which leaves the eased
            // values unchanged. The first update always uses 1.
            float blend = primed ? Math.Clamp(Finite(deltaTime) / EaseSeconds, 0f, 1f) : 1f;
            primed = true;

            // The drift is taken as-is, not eased.
            WindX = Finite(facts.CloudSpeedX);
            WindZ = Finite(facts.CloudSpeedZ);
            // Because blend never exceeds 1, each eased value moves toward its target without
            // overshooting it.
            WindStrength += (windStrength - WindStrength) * blend;
            Storminess += (storm - Storminess) * blend;
            Snow += (snow - Snow) * blend;
        }

        /// <summary>Clamped linear ramp from <paramref name="from"/> (0) to <paramref name="to"/> (1).</summary>
        private static float Ramp(float value, float from, float to) => Math.Clamp(Finite((Finite(value) - from) / (to - from)), 0f, 1f);

        /// <summary>
        /// Non-finite values count as zero. In Ramp, the outer call also catches a zero-width
        /// range, where to equals from and the division yields infinity or NaN, so the ramp returns
        /// 0 instead.
        /// </summary>
        private static float Finite(float value) => float.IsFinite(value) ? value : 0f;

        /// <summary>
        /// What a weather pattern asks of the coverage pass — see <see cref="PatternTraits"/>. Both in
        /// <c>0..1</c>.
        /// </summary>
        public readonly record struct Traits(float Towering, float High);

        /// <summary>
        /// The weather scalars the update works from.
        /// </summary>
        /// <param name="CloudSpeedX">The cloud drift along x.</param>
        /// <param name="CloudSpeedZ">The cloud drift along z.</param>
        /// <param name="WindStrength">The standing wind strength.</param>
        /// <param name="SeaLevelWind">The sea-level wind, fed to <see cref="Gale"/>.</param>
        /// <param name="Thunder">The thunder amount, 0..1.</param>
        /// <param name="RainCloud">The rain-cloud density.</param>
        /// <param name="Temperature">The player's temperature.</param>
        /// <param name="LowestThunderTemperature">The temperature around which thunderstorms ramp in.</param>
        /// <param name="PrecipitationType">The engine's precipitation type, read by <see cref="SnowShare"/>.</param>
        /// <param name="SnowBelow">The temperature below which type-3 precipitation counts as snow.</param>
        public readonly record struct Facts(
            float CloudSpeedX,
            float CloudSpeedZ,
            float WindStrength,
            float SeaLevelWind,
            float Thunder,
            float RainCloud,
            float Temperature,
            float LowestThunderTemperature,
            int PrecipitationType,
            float SnowBelow);
    }
}
