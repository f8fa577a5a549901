/*
 * Plain mutable holder for one photo's options, with public fields defaulting to values like 4
 * paths per pixel and 70 field of view.
 */
namespace VsRtx.Scene;

internal sealed class PhotoSettings
{
    public int ApertureCm;
    public int PathsPerPixel = 4;

    public float FocusDistance = 4f;

    public float ExposureStops;
    public int FieldOfView = 70;

    public bool WorldTime = true;
    public float HourOfDay = 12f;

    public int SettleFrames = 30;
    public bool HidePlayer;

    public bool Compare;
}
