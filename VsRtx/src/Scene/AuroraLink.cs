/*
 * Each frame, Update picks an aurora strength, builds the native aurora struct with a wrapped time
 * counter and a base height from the map size, and passes it to the native core. The strength is
 * zero when the aurora is disabled, the environment override when that is positive, and otherwise
 * cold times night darkness. The climate is read only every so often and kept in fields between
 * frames, and Stop clears that reading. Once the native entry point is found missing, every later
 * Update returns at once.
 */
using System;
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VsRtx.Scene;

/// <summary>
/// Calls VsRtx.Live's aurora function with what the game's own aurora renderer draws with, so
/// a `_live` render has the aurora where it has it in game. An older core has no entry point,
/// and then this leaves the aurora out everywhere.
///
/// The strength comes from the cold at the camera and the darkness of the sky.
/// `VS_RTX_LIVE_AURORA` overrides it: `0` is off, and a positive number is the strength,
/// clamped to 1.
/// </summary>
internal sealed class AuroraLink
{
    private const string LogPrefix = "[vspt] ";
    private const float Height = 200f;
    private const float ClimateEvery = 0.51f;
    private const float CounterWrap = 579f;

    private readonly ICoreClientAPI api;
    private readonly bool enabled;
    private readonly float forced;
    private readonly BlockPos at = new(0);
    private float sinceClimate = ClimateEvery;
    private float temperature;
    private bool haveClimate;
    private bool missing;

    public float Strength { get; private set; }

    public AuroraLink(ICoreClientAPI api)
    {
        string setting = Environment.GetEnvironmentVariable("VS_RTX_LIVE_AURORA");
        // An unset variable is null and so leaves the aurora on; only the exact text 0 turns it
        // off.
        enabled = setting != "0";
        // A value that does not parse, or is not above zero, leaves forced at 0, which means the
        // computed strength is used; for example 2 becomes 1, and -1 falls back to the computed
        // strength.
        forced = float.TryParse(setting, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) && value > 0
            ? Math.Clamp(value, 0, 1)
            : 0;
        this.api = api;
    }

    /// <summary>Sends this frame's aurora; safe before the first frame and once there is no core.</summary>
    public void Update(nint live, float deltaTime)
    {
        // A zero handle means there is no core yet, so nothing is sent; missing never goes back to
        // false, so a core without the call is tried only once.
        if (live == 0 || missing) return;

        float strength = !enabled ? 0 : forced > 0 ? forced : StrengthNow(deltaTime);
        Strength = strength;

        AuroraNative.Aurora aurora = new()
        {
            Strength = strength,
            Counter = Counter(),
            // The aurora's base sits a tenth of the map's height above its top.
            BaseWorldY = 1.1 * api.World.BlockAccessor.MapSizeY + 0.5,
            Height = Height
        };

        try
        {
            AuroraNative.SetAurora(live, in aurora);
        }
        catch (EntryPointNotFoundException)
        {
            // An older core has no such call. The aurora is then left out, once.
            missing = true;
            api.Logger.Notification($"{LogPrefix}The native core is older than this mod and has no aurora call; the aurora is left out.");
        }
    }

    /// <summary>Forgets the last climate reading and gets a new one properly on the next frame.</summary>
    public void Stop()
    {
        haveClimate = false;
        sinceClimate = ClimateEvery;
        Strength = 0;
    }

    /// <summary>The aurora's strength in this world and at this time of day.</summary>
    private float StrengthNow(float deltaTime)
    {
        sinceClimate += deltaTime;

        // The summed deltaTime limits the climate lookup to about once every 0.51 seconds; the
        // initial value and Stop start it at the limit, so the first call with a positive
        // deltaTime reads at once.
        if (sinceClimate > ClimateEvery)
        {
            sinceClimate = 0;

            Vec3d camera = api.World.Player?.Entity?.CameraPos;
            // With no player entity the timer is still reset, so the old reading is kept and the
            // next try waits a full interval.
            if (camera != null)
            {
                // The climate is picked at sea level under the camera, so that it does not
                // change with the camera's height.
                at.X = (int)camera.X;
                at.Y = api.World.SeaLevel;
                at.Z = (int)camera.Z;

                ClimateCondition climate = api.World.BlockAccessor.GetClimateAt(at, EnumGetClimateMode.WorldGenValues);
                if (climate != null)
                {
                    temperature = climate.Temperature;
                    haveClimate = true;
                }
            }
        }

        // Until one reading succeeds, the strength stays 0.
        if (!haveClimate) return 0;

        // The cold ramps from -5 °C to -20 °C, and the sky's darkness is one minus its
        // brightness times 1.5.
        float cold = GameMath.Clamp((Math.Max(0, -temperature) - 5) / 15, 0, 1);
        float night = GameMath.Clamp(1 - 1.5f * api.World.Calendar.DayLightStrength, 0, 1);

        // For example -12.5 °C gives cold (12.5 - 5) / 15 = 0.5, and a daylight of 0.4 gives night
        // 1 - 0.6 = 0.4, so the strength is 0.2.
        return night * cold;
    }

    /// <summary>
    /// The game's aurora's time counter, scaled by the speed of time and wrapped back to zero,
    /// so that the stripes keep sliding.
    /// </summary>
    private float Counter()
    {
        double speed = api.World.Calendar.SpeedOfTime / 60;
        // With SpeedOfTime 60 the speed is 1, so 10,000 elapsed milliseconds give 2; the modulo
        // keeps the value that is cast to float small.
        return (float)(api.InWorldEllapsedMilliseconds / 5000 * speed % CounterWrap);
    }
}
