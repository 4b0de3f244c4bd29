using System;

namespace SOLNOTEC.Devices
{
    public static class HueColor
    {
        public const int mirekMin = 153; //6535K in mirek
        public const int mirekMax = 500; // 2000K in mirek

        public static void toXY(double h, double s, out double x, out double y) //Convert hue and sat [0..1] to CIE XY [0..1]
        {
            double g, b, r;
            HSVtoRGB(h, s, out g, out b, out r);

            g = toGammaRGB(g);
            b = toGammaRGB(b);
            r = toGammaRGB(r);

            double q;
            double X = g * 0.664511 + b * 0.154324 + r * 0.162028;
            double Y = g * 0.283881 + b * 0.668433 + r * 0.047685;
            double Z = g * 0.000088 + b * 0.072310 + r * 0.986039;
            q = X + Y + Z;
            x = q > 0D ? Math.Round(X / q, 4) : 0.3227;
            y = q > 0D ? Math.Round(Y / q, 4) : 0.3290;
        }

        public static void fromXY(double x, double y, out double h, out double s) //Convert CIE XY [0..1] to hue and sat [0..1]
        {
            h = 0D;
            s = 0D;

            if (y <= 0D) return;

            double k = x / y;

            double b, g, r, v, tv, tn;
            double z = (1D - x - y) / y;

            b = k * 1.656492 + -0.354851 + z * -0.255038;
            g = k * -0.707196 + 1.655397 + z * 0.036152;
            r = k * 0.051713 + -0.121364 + z * 1.011530;

            b = gammaToRGB(Math.Max(0D, b));
            g = gammaToRGB(Math.Max(0D, g));
            r = gammaToRGB(Math.Max(0D, r));

            v = Math.Max(b, Math.Max(g, r));
            if (v <= 0D) return;
            b /= v;
            g /= v;
            r /= v;

            tn = Math.Min(b, Math.Min(g, r));
            tv = 1D - tn;
            s = tv;

            if (tv < 0.0001)
            {
                s = 0D;
                return;
            }

            if (b >= 1D) h = 60D * ((g - r) / tv % 6D);
            else if (g >= 1D) h = 60D * ((r - b) / tv + 2D);
            else h = 60D * ((b - g) / tv + 4D);

            if (h < 0D) h += 360D;

            h = Math.Max(0D, Math.Min(1D, h / 360D));
        }

        public static int toMirek(int kelvin)
        {
            if (kelvin <= 0) return mirekMax;

            return Math.Max(mirekMin, Math.Min(mirekMax, (int)Math.Round(1000000D / kelvin)));
        }

        public static int toKelvin(int mirek)
        {
            if (mirek <= 0) return 0;

            return (int)Math.Round(1000000D / mirek);
        }

        private static void HSVtoRGB(double h, double s, out double r, out double g, out double b) //Values are clamped between 0 and 1
        {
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
