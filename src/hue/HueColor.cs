/*
 * Converts between the hue and saturation in [0,1] used by SOLNOTEC lights and the CIE xy
 * chromaticity that Hue lights take, and between Kelvin and mirek for color temperature. toXY
 * turns hue and saturation into RGB at full value, linearizes it with the sRGB curve, multiplies
 * it into XYZ and normalizes to x and y. fromXY runs the inverse matrix, re-applies the sRGB curve
 * and recovers hue and saturation, so brightness is lost in both directions.
 */
using System;

namespace SOLNOTEC.Devices
{
    public static class HueColor
    {
        public const int mirekMin = 153; //6535K in mirek
        public const int mirekMax = 500; // 2000K in mirek

        public static void toXY(double h, double s, out double x, out double y) //Convert hue and sat [0..1] to CIE XY [0..1]
        {
            double r, g, b;
            HSVtoRGB(h, s, out r, out g, out b);

            r = toGammaRGB(r);
            g = toGammaRGB(g);
            b = toGammaRGB(b);

            double sum;
            double X = r * 0.664511 + g * 0.154324 + b * 0.162028;
            double Y = r * 0.283881 + g * 0.668433 + b * 0.047685;
            double Z = r * 0.000088 + g * 0.072310 + b * 0.986039;
            sum = X + Y + Z;
            // Results are rounded to four decimals. A zero sum falls back to fixed coordinates
            // instead of dividing by zero.
            x = sum > 0D ? Math.Round(X / sum, 4) : 0.3227;
            y = sum > 0D ? Math.Round(Y / sum, 4) : 0.3290;
        }

        public static void fromXY(double x, double y, out double h, out double s) //Convert CIE XY [0..1] to hue and sat [0..1]
        {
            h = 0D;
            s = 0D;

            // A y of zero or less cannot be normalized, so hue and saturation stay at 0.
            if (y <= 0D) return;

            // Y is taken as 1, so X and Z are scaled by 1/y and only the color direction survives,
            // not the absolute luminance.
            double X = x / y;

            double r, g, b, max, delta, min;
            double Z = (1D - x - y) / y;

            r = X * 1.656492 + -0.354851 + Z * -0.255038;
            g = X * -0.707196 + 1.655397 + Z * 0.036152;
            b = X * 0.051713 + -0.121364 + Z * 1.011530;

            r = gammaToRGB(Math.Max(0D, r));
            g = gammaToRGB(Math.Max(0D, g));
            b = gammaToRGB(Math.Max(0D, b));

            // Channels are scaled so the largest is 1, and saturation is 1 minus the smallest. For
            // example, a normalized (1, 0.5, 0.2) gives s = 0.8, and since r is the maximum, h =
            // 60*((0.5-0.2)/0.8) = 22.5 degrees, which becomes 0.0625.
            max = Math.Max(r, Math.Max(g, b));
            if (max <= 0D) return;
            r /= max;
            g /= max;
            b /= max;

            min = Math.Min(r, Math.Min(g, b));
            delta = 1D - min;
            s = delta;

            if (delta < 0.0001)
            {
                s = 0D;
                return;
            }

            if (r >= 1D) h = 60D * ((g - b) / delta % 6D);
            else if (g >= 1D) h = 60D * ((b - r) / delta + 2D);
            else h = 60D * ((r - g) / delta + 4D);

            if (h < 0D) h += 360D;

            h = Math.Max(0D, Math.Min(1D, h / 360D));
        }

        public static int toMirek(int kelvin)
        {
            // Zero or negative Kelvin maps to the warmest end. Otherwise 1,000,000 / K is clamped
            // to [153, 500]: 2700K gives 370, and 10000K gives 100, which is clamped to 153.
            if (kelvin <= 0) return mirekMax;

            return Math.Max(mirekMin, Math.Min(mirekMax, (int)Math.Round(1000000D / kelvin)));
        }

        public static int toKelvin(int mirek)
        {
            // This direction has no clamping. 370 mirek gives 2703K and 153 gives 6536K; zero or
            // negative input returns 0.
            if (mirek <= 0) return 0;

            return (int)Math.Round(1000000D / mirek);
        }

        private static void HSVtoRGB(double h, double s, out double r, out double g, out double b) //Values are clamped between 0 and 1
        {
            // Inputs outside [0,1] are clamped, and hue 1 wraps to 0 degrees. Adding 1 - s at the
            // end fixes the largest channel at 1, so value is always full: h 0.5 with s 0.5 gives
            // (0.5, 1, 1).
            double sh = Math.Max(0D, Math.Min(1D, h)) * 360D % 360D;
            double ss = Math.Max(0D, Math.Min(1D, s));
            double sx = ss * (1D - Math.Abs((sh / 60D) % 2D - 1D));
            double sm = 1D - ss;

            if (sh < 60D)
            {
                r = ss;
                g = sx;
                b = 0D;
            }
            else if (sh < 120D)
            {
                r = sx;
                g = ss;
                b = 0D;
            }
            else if (sh < 180D)
            {
                r = 0D;
                g = ss;
                b = sx;
            }
            else if (sh < 240D)
            {
                r = 0D;
                g = sx;
                b = ss;
            }
            else if (sh < 300D)
            {
                r = sx;
                g = 0D;
                b = ss;
            }
            else
            {
                r = ss;
                g = 0D;
                b = sx;
            }

            r = r + sm;
            g = g + sm;
            b = b + sm;
        }

        private static double toGammaRGB(double v) => v > 0.04045 ? Math.Pow((v + 0.055) / 1.055, 2.4) : v / 12.92;

        private static double gammaToRGB(double v) => v <= 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(v, 1 / 2.4) - 0.055;
    }
}
