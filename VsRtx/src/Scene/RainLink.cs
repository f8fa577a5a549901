/*
 * The rain the traced view shows at the eye: the game's rainfall where the player stands, less the
 * share that falls as snow, and nothing where the eye is under cover (below the column's rain
 * height). The ground's wetness follows it slowly, soaking within about a minute of rain and drying
 * over about ten, and drives the puddle darkening; at zero the core leaves the puddles dry.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsRtx.Scene;

/// <summary>Sends the rain at the eye and the ground's wetness with each frame.</summary>
internal sealed class RainLink(ICoreClientAPI api, RainHeights columns)
{
    const float SoakPerSecond = 1f / 60f, DryPerSecond = 1f / 600f;

    WeatherSystemClient? weather;

    /// <summary>The ground's wetness, 0 (dry) to 1 (soaked).</summary>
    public float Wetness { get; private set; }

    /// <summary>Rain at the eye this frame, 0 to 1.</summary>
    public float Rain { get; private set; }

    public void Fill(ref LiveNative.Frame frame, Vec3d eye, float deltaTime)
    {
        weather ??= api.ModLoader.GetModSystem<WeatherSystemClient>();
        var rain = 0f;
        if (weather?.clientClimateCond is { } climate)
        {
            var blended = weather.BlendedWeatherData;
            var snow = CloudWeather.SnowShare((int)(blended?.BlendedPrecType ?? EnumPrecipitationType.Auto), climate.Temperature, blended?.snowThresholdTemp ?? 4f);
            rain = Math.Clamp(climate.Rainfall, 0f, 1f) * (1f - snow);
        }
        // A column whose map has not come yet counts as open sky.
        var roof = columns.At((int)Math.Floor(eye.X), (int)Math.Floor(eye.Z), 0);
        Rain = roof > eye.Y ? 0f : rain;
        // The ground soaks toward the rain falling on it and dries when it stops.
        var step = (rain > Wetness ? SoakPerSecond : DryPerSecond) * Math.Max(0f, deltaTime);
        Wetness = rain > Wetness ? Math.Min(rain, Wetness + step) : Math.Max(rain, Wetness - step);
        frame.Rain = Rain;
        frame.PuddleWetness = Wetness;
    }
}
