/*
 * Computes a display colour for a colour temperature. It sums Planck's spectral radiance at 1 nm
 * steps from 360 to 830 nm against analytic colour-matching lobes, converts the XYZ totals to
 * linear BT.2020, clamps negatives and divides by luma. ToRec2020 is the only entry point and
 * calls the three observer functions and Lobe once per wavelength. Nothing is stored between
 * calls, so calls may come in any order.
 */
using System;

namespace VsRtx.Capture;

/// <summary>
/// The colour of a black body: Planck's law integrated against the 1931 standard observer, then
/// XYZ to BT.2020, clamped to non-negative channels and normalised to luma 1.
/// </summary>
public static class Blackbody
{
    /// <summary> Linear BT.2020 &lt;r,g,b&gt; for a colour temperature in kelvin. </summary>
    public static (float R, float G, float B) ToRec2020(double kelvin)
    {
        // A NaN fails every comparison, so it would slip past both range tests without the
        // explicit IsNaN check.
        if (kelvin < 500 || kelvin > 40000 || double.IsNaN(kelvin))
        {
            // Outside 500..40000 K the colour is unspecified rather than merely unusual, so
            // refuse rather than return a plausible wrong answer.
            throw new ArgumentOutOfRangeException(nameof(kelvin), kelvin, "A colour temperature between 500 and 40,000 K is expected.");
        }

        double x = 0, y = 0, z = 0;
        // This gives 471 samples. The 2hc² factor and the 1 nm step width are left out, because
        // the final division by luma cancels any constant scale.
        for (int nm = 360; nm <= 830; nm++)
        {
            double lambda = nm * 1e-9;
            // Lambda is in metres, and the constant is the second radiation constant hc/k in
            // metre-kelvins.
            double value = 1 / (Math.Pow(lambda, 5) * (Math.Exp(0.01438776877 / (lambda * kelvin)) - 1));
            x += value * ObserverX(nm);
            y += value * ObserverY(nm);
            z += value * ObserverZ(nm);
        }

        // CIE XYZ to BT.2020.
        double r = 1.7166511880 * x - 0.3556707838 * y - 0.2533662814 * z;
        double g = -0.6666843518 * x + 1.6164812366 * y + 0.0157685458 * z;
        double b = 0.0176398574 * x - 0.0427706133 * y + 0.9421031212 * z;

        // A negative channel is not light.
        r = Math.Max(r, 0);
        g = Math.Max(g, 0);
        b = Math.Max(b, 0);

        // Normalise to luma 1 with the BT.2020 coefficients.
        double luma = 0.2627 * r + 0.6780 * g + 0.0593 * b;
        // After this step 0.2627·R + 0.6780·G + 0.0593·B equals 1, so only the hue and saturation
        // carry information.
        return ((float)(r / luma), (float)(g / luma), (float)(b / luma));
    }

    // The 1931 colour-matching functions in Wyman, Sloan and Shirley's multi-lobe form.
    private static double ObserverX(double nm) => 1.056 * Lobe(nm, 599.8, 37.9, 31.0) + 0.362 * Lobe(nm, 442.0, 16.0, 26.7) - 0.065 * Lobe(nm, 501.1, 20.4, 26.2);
    private static double ObserverY(double nm) => 0.821 * Lobe(nm, 568.8, 46.9, 40.5) + 0.286 * Lobe(nm, 530.9, 16.3, 31.1);
    private static double ObserverZ(double nm) => 1.217 * Lobe(nm, 437.0, 11.8, 36.0) + 0.681 * Lobe(nm, 459.0, 26.0, 13.8);

    private static double Lobe(double nm, double mean, double sigmaBelow, double sigmaAbove)
    {
        // The curve is a Gaussian with a different width on each side of its peak. For example,
        // ObserverX's first lobe at 620 nm uses sigmaAbove 31.0: t = 20.2 / 31 ≈ 0.652, which
        // gives exp(−0.212) ≈ 0.81.
        double t = (nm - mean) / (nm < mean ? sigmaBelow : sigmaAbove);
        return Math.Exp(-0.5 * t * t);
    }
}
