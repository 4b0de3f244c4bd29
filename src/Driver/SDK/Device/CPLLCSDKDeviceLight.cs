/*
 * Maps the host's light commands onto a light model and reports its state back in host units:
 * level 0 to 100 and colour as degrees and percent, against the model's 0 to 1 fractions.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceLight : CPLLCSDKDevice
    {
        public CPLLCSDKDeviceLight(ICPLLCOwner owner, SOLNOTECLightDevice device)
            : base(owner, device)
        {
            Light = device;
        }

        public SOLNOTECLightDevice Light { get; }

        //  on, off, level [0..100], colour "hue,saturation" [0..360, 0..100], temperature [K], as the light can

        public override void establishActions()
        {
            base.establishActions();
            command("on", v => Light.setOn());
            command("off", v => Light.setOff());
            // Commands exist only for the capabilities set when establishActions runs; a later
            // flag change needs another call.
            if (Light.isDimmable)
            {
                command("level", v =>
                {
                    Light.I = number(v) / 100D;
                    Light.setI();
                });
            }
            if (Light.isColor)
            {
                command("color", v =>
                {
                    // "240,50" gives H = 0.667 and S = 0.5; fewer than two parts or a bad number
                    // throws, and update is skipped.
                    var hs = v.Split(',').Select(number).ToArray();
                    Light.H = hs[0] / 360D;
                    Light.S = hs[1] / 100D;
                    Light.setHSV();
                });
            }
            if (Light.isCCT)
            {
                command("temperature", v =>
                {
                    // The cast truncates: "3000.7" becomes 3000.
                    Light.T = (int)number(v);
                    Light.setT();
                });
            }
        }

        /// <summary>
        /// Invariant culture, so "0.5" parses the same under any host locale; surrounding spaces
        /// are trimmed.
        /// </summary>
        static double number(string v) => double.Parse(v.Trim(), CultureInfo.InvariantCulture);

        protected override void fill(IDictionary<string, string> state)
        {
            (Light as SOLNOTECRelayAsLight)?.sync();
            state["on"] = Light.isOn.ToString();
            // Level 0.75 reports as "75", the inverse of the level command.
            state["level"] = ((int)System.Math.Round(Light.I * 100D)).ToString();
            if (Light.isColor)
            {
                state["color"] = $"{System.Math.Round(Light.H * 360D)},{System.Math.Round(Light.S * 100D)}";
            }
            if (Light.isCCT)
            {
                state["temperature"] = Light.T.ToString();
            }
            state["mode"] = Light.Mode.ToString();
        }
    }
}
