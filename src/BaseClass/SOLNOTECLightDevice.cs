/*
 * Models a light as on/off, level, hue, saturation, temperature and RGB values plus capability
 * flags. Each set method only logs values already written to the properties, so callers assign
 * first and then call it. RGBtoHSV turns RGB into hue, saturation and level.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECLightMode
    {
        hsv,
        cct
    }

    public class SOLNOTECRange
    {
        public double min;
        public double max;
    }

    public class SOLNOTECLightDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; set; }

        //  level, hue and saturation [0..1], temperature in Kelvin, RGB [0..255], transition in ms

        public double I { get; set; }
        public double H { get; set; }
        public double S { get; set; }
        public int T { get; set; }
        public int R { get; set; }
        public int G { get; set; }
        public int B { get; set; }
        public long TT { get; set; }

        public SOLNOTECLightMode Mode { get; set; }
        /// <summary>
        /// Each light gets its own range instance, so changing one light's limits leaves the others
        /// at 2700 to 6500.
        /// </summary>
        public SOLNOTECRange cct { get; set; } = new SOLNOTECRange { min = 2700D, max = 6500D };

        public bool isDimmable { get; set; } = true;
        public bool isColor { get; set; }
        public bool isCCT { get; set; }

        public virtual void setOn() { onConsole?.Invoke($"{GetType()}.setOn: {Name}"); }
        public virtual void setOff() { onConsole?.Invoke($"{GetType()}.setOff: {Name}"); }
        public virtual void setI() { onConsole?.Invoke($"{GetType()}.setI: {Name}: {I}"); }
        public virtual void setH() { onConsole?.Invoke($"{GetType()}.setH: {Name}: {H}"); }
        public virtual void setS() { onConsole?.Invoke($"{GetType()}.setS: {Name}: {S}"); }
        public virtual void setHSV() { onConsole?.Invoke($"{GetType()}.setHSV: {Name}: {H},{S},{I}"); }
        public virtual void setT() { onConsole?.Invoke($"{GetType()}.setT: {Name}: {T}"); }
        public virtual void setTV() { onConsole?.Invoke($"{GetType()}.setTV: {Name}: {T},{I}"); }
        public virtual void setRGB() { onConsole?.Invoke($"{GetType()}.setRGB: {Name}: {R},{G},{B}"); }

        //  R, G, B -> H, S, I (value)

        public static void RGBtoHSV(SOLNOTECLightDevice light)
        {
            double r = light.R / 255D, g = light.G / 255D, b = light.B / 255D;
            double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), d = max - min;
            double h = 0D;

            // Greys, where all three channels match, have d = 0 and keep hue 0; a tie for max
            // takes the first matching branch, r before g.
            if (d > 0D)
            {
                // Adding 6 before the second modulo keeps hue in [0,6) when g < b, since C# %
                // keeps the sign: R=255, G=0, B=128 gives -0.502, then 5.498, so H is about 0.916.
                if (max == r) h = ((g - b) / d % 6D + 6D) % 6D;
                else if (max == g) h = (b - r) / d + 2D;
                else h = (r - g) / d + 4D;
            }

            light.H = h / 6D;
            light.S = max > 0D ? d / max : 0D;
            light.I = max;
        }
    }
}
