/*
 * Connects a SOLNOTEC light, or a light group, to a Hue light or grouped_light resource. The
 * bridge calls BuildCapabilities to set dimming, color and color-temperature support, and
 * SyncStatus to mirror reported state into isOn, level, H, S, T and Mode. The SOLNOTEC setters
 * build JSON commands that pass through QueueCommand or ApplyLevel and reach Bridge.QueueState via
 * SendCommand. Color or temperature changes requested while a single light is off are held back.
 * They are sent together with brightness and on when the light is next switched on or dimmed.
 */
using System;

using SOLNOTEC.BaseClass;

using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    public class HueLight : SOLNOTECLightDevice, IHueDevice
    {
        private HueBridge bridge;
        public HueBridge Bridge => bridge;
        private void SetBridge(HueBridge b) => bridge = b;

        private bool group = false;
        public bool isGroup => group;
        private void SetGroup(bool b) => group = b;

        private string deviceId = string.Empty;
        public string DeviceId => deviceId;
        internal void SetDeviceId(string id) => deviceId = id;

        private string baseName = string.Empty;
        public string BaseName => baseName;
        internal void SetBaseName(string name) => baseName = name;

        private bool present = true;
        public bool isPresent { get => present; set => present = value; }

        private bool reachable = true;
        public bool isReachable { get => reachable; set => reachable = value; }

        /// <summary>
        /// Holds one deferred color or temperature command for a single light that was off. A newer
        /// one replaces it. RecoverCommand sends it, and a status report showing the light on
        /// discards it.
        /// </summary>
        private JObject pendingCommand;
        /// <summary>
        /// Set by SendColor and SendTemperature; once true, SyncLight stops copying color from a
        /// source light.
        /// </summary>
        private bool colorCommanded;

        /// <summary>
        /// Last nonzero brightness as a fraction in (0,1]. It is kept while the light is off, so
        /// switching on or recovering a command restores it.
        /// </summary>
        private double level = 1;

        internal HueLight(HueBridge bridge, string id, bool group)
        {
            SetBridge(bridge);
            SetGroup(group);
            ID = id;
            Address = bridge.Address;
            Manufacturer = "Philips";
            Model = group ? "Hue.LightGroup" : "Hue.Light";
            cct = new SOLNOTECRange { min = 2000D, max = 6535D };
            T = 2700;
            Mode = SOLNOTECLightMode.hsv;
            isAvailable = true;
            isInitialized = true;
        }

        private string GetResourceType()
        {
            if (!isGroup) return "light";
            return "grouped_light";
        }

        public override string ToString() => string.Format("[{0}] {1}{2}{3} is {4} with {5}% {6} (H:{7}%; S:{8}%; T:{9}K)", ID, Name,
            isGroup ? " (group)" : string.Empty, isAvailable ? string.Empty : " /!\\unavailable", isOn ? "on" : "off", level, Mode,
            H, S, T);

        internal void BuildCapabilities(JObject light, bool merge)
        {
            onConsole?.Invoke("HueLight : BuildCapa " + ID);

            try
            {
                if (!merge)
                {
                    isDimmable = false;
                    isColor = false;
                    isCCT = false;
                }

                if (light["dimming"] is JObject) isDimmable = true;

                if (light["color"] is JObject) isColor = true;

                JObject schema = (light["color_temperature"] as JObject)?["mirek_schema"] as JObject;
                // Without a color_temperature object, isCCT and cct are left as they are, which
                // means not CCT after a non-merge reset.
                if (!(light["color_temperature"] is JObject)) return;

                // The largest mirek is the warmest, lowest Kelvin. Missing schema values fall back
                // to 500 and 153, giving 2000K to 6536K.
                int minKelvin = HueColor.toKelvin(schema?.Value<int?>("mirek_maximum") ?? HueColor.mirekMax);
                int maxKelvin = HueColor.toKelvin(schema?.Value<int?>("mirek_minimum") ?? HueColor.mirekMin);

                // When merging into a light that is already CCT, the range widens to cover both.
                // For example, an existing 2000–6535K plus a schema of 153–454 mirek (6536K–2203K)
                // gives 2000–6536K.
                if (merge && isCCT)
                {
                    minKelvin = (int)Math.Min(minKelvin, cct.min); //Filter mixed kind of CCT driver
                    maxKelvin = (int)Math.Max(maxKelvin, cct.max);
                }

                isCCT = true;

                cct = new SOLNOTECRange { min = minKelvin, max = maxKelvin }; // Mirek maximum gives the Kelvin minimum
            }
            catch (Exception ex)
            {
                onException?.Invoke("HueLight : BuildCapa " + ID, ex);
            }
        }

        internal void SyncLight(HueLight source)
        {
            onConsole?.Invoke("HueLight : LightSync " + ID + " <- " + source?.ID);

            // Nothing is copied from a null source, nor after this light has received its own
            // color or temperature command.
            if (source == null || colorCommanded) return;

            H = source.H;
            S = source.S;
            T = source.T;
            // CCT mode is chosen when this light supports CCT and either the source is in CCT or
            // this light has no color. A CCT-only light copying an HSV source therefore still ends
            // up in CCT.
            Mode = isCCT && (source.Mode == SOLNOTECLightMode.cct || !isColor) ? SOLNOTECLightMode.cct : source.Mode;
        }

        internal void SyncStatus(JObject status)
        {
            onConsole?.Invoke("HueLight : StatusSync " + ID);

            if (status == null) return;

            try
            {
                bool? on = (status["on"] as JObject)?.Value<bool?>("on");
                if (on.HasValue)
                {
                    isOn = on.Value;

                    // A report that the light is on discards any deferred command instead of
                    // sending it.
                    if (isOn) pendingCommand = null;
                }

                double? brightness = (status["dimming"] as JObject)?.Value<double?>("brightness");
                // A reported brightness of 0 leaves level untouched, so the last usable level is
                // kept. Otherwise 45.5 becomes 0.455, clamped to [0.01, 1].
                if (brightness.HasValue && brightness.Value > 0D) level = Math.Max(0.01D, Math.Min(1D, brightness.Value / 100D)); // Avoid Hue 0 is not off bug

                JObject xy = (status["color"] as JObject)?["xy"] as JObject;
                JObject temperature = status["color_temperature"] as JObject;

                // Mode starts from the current value and is overridden in order: xy sets HSV, then
                // a valid mirek sets CCT. Temperature therefore wins when both are present.
                SOLNOTECLightMode mode = Mode;

                if (xy != null)
                {
                    HueColor.fromXY(xy.Value<double?>("x") ?? 0D, xy.Value<double?>("y") ?? 0D, out double hue, out double saturation); //Convert XY to HSV

                    H = hue;
                    S = saturation;
                    mode = SOLNOTECLightMode.hsv;
                }

                if (temperature != null)
                {
                    int? mirek = temperature.Value<int?>("mirek");
                    bool? mirekValid = temperature.Value<bool?>("mirek_valid");
                    // mirek_valid decides when it is present; otherwise having a mirek value
                    // counts as valid. An invalid temperature falls back to HSV on a color light
                    // and keeps the previous mode on a non-color light.
                    bool valid = mirekValid.HasValue ? mirekValid.Value : mirek.HasValue;

                    if (mirek.HasValue && mirek.Value > 0 && valid)
                    {
                        T = HueColor.toKelvin(mirek.Value);
                        mode = SOLNOTECLightMode.cct;
                    }
                    else if (isColor) mode = SOLNOTECLightMode.hsv;
                }

                Mode = mode;
                // Intensity shows brightness only while the light is on. When off it reads 0, but
                // level is kept for the next switch-on.
                I = isOn ? level : 0D;
            }
            catch (Exception ex)
            {
                onException?.Invoke("HueLight : StatusSync " + ID, ex);
            }
        }

        public override void setOn()
        {
            onConsole?.Invoke("HueLight : SetOn " + ID);

            // A deferred command is sent instead of a plain on, because ApplyLevel adds on and
            // brightness to it.
            if (pendingCommand != null)
            {
                RecoverCommand();
                return;
            }

            isOn = true;
            I = level;
            JObject command = new JObject();
            command.Add("on", OnState(true));
            SendCommand(command);
        }

        public override void setOff()
        {
            onConsole?.Invoke("HueLight : SetOff " + ID);

            // Switching off leaves pendingCommand and level as they are.
            isOn = false;
            I = 0D;
            JObject command = new JObject();
            command.Add("on", OnState(false));
            SendCommand(command);
        }

        public void setToggle()
        {
            onConsole?.Invoke("HueLight : SetToggle " + ID);

            if (isOn) setOff();
            else setOn();
        }

        public override void setI()
        {
            onConsole?.Invoke(string.Format("HueLight : SetI {0} {1}", ID, I));

            if (I <= 0D) setOff();

            else
            {
                level = Math.Min(1D, I);
                if (pendingCommand != null)
                {
                    RecoverCommand();
                    return;
                }

                // On a non-dimmable light that is already on, ApplyLevel adds nothing, and
                // SendCommand drops the empty command.
                SendCommand(ApplyLevel(new JObject()));
            }
        }

        public override void setH() // No setHO use, Hue color is done in XY format
        {
            onConsole?.Invoke("HueLight : SetH " + ID);

            SendColor();
        }

        public override void setS() // No setSO use, Hue color is done in XY format
        {
            onConsole?.Invoke("HueLight : SetS " + ID);

            SendColor();
        }

        public override void setHSV()
        {
            onConsole?.Invoke("HueLight : SetHSV " + ID);

            SendColor();
        }

        public override void setT()
        {
            onConsole?.Invoke("HueLight : SetT " + ID);

            SendTemperature();
        }

        public override void setTV()
        {
            onConsole?.Invoke("HueLight : SetTV " + ID);

            SendTemperature();
        }

        public override void setRGB()
        {
            onConsole?.Invoke(string.Format("HueLight : SetRGB {0} {1},{2},{3}", ID, R, G, B));

            double intensity = I;
            SOLNOTECLightDevice.RGBtoHSV(this); //convert back to HSV first
            I = intensity;

            SendColor();
        }

        private void SendColor() //SetHSV
        {
            onConsole?.Invoke(string.Format("HueLight : SetHSV {0} {1},{2} {3}", ID, H, S, I));

            // Lights without color support ignore the request and leave Mode unchanged.
            if (!isColor) return;

            Mode = SOLNOTECLightMode.hsv;
            colorCommanded = true;
            // Only hue and saturation are converted; brightness is added separately by ApplyLevel
            // from level.
            HueColor.toXY(H, S, out double x, out double y);
            JObject command = new JObject();
            JObject color = new JObject();
            JObject xy = new JObject();
            xy.Add("x", x);
            xy.Add("y", y);
            color.Add("xy", xy);
            command.Add("color", color);

            QueueCommand(command);
        }

        private void SendTemperature()
        {
            onConsole?.Invoke(string.Format("HueLight : SetCCT {0} {1} {2}", ID, T, I));

            if (!isCCT) return;

            Mode = SOLNOTECLightMode.cct;
            colorCommanded = true;
            // The requested Kelvin is clamped to the light's cct range before conversion. For
            // example, 1800K on a 2000–6535K light sends 500 mirek.
            int kelvin = (int)Math.Max(cct.min, Math.Min(cct.max, T));
            JObject command = new JObject();
            JObject temperature = new JObject();
            temperature.Add("mirek", HueColor.toMirek(kelvin));
            command.Add("color_temperature", temperature);

            QueueCommand(command);
        }

        private void QueueCommand(JObject command)
        {
            onConsole?.Invoke(string.Format("HueLight : CommandOff {0} {1} {2}", ID, I, isOn ? "on" : "off"));

            // While off with zero intensity, the command is only stored, and only for single
            // lights; for groups it is dropped. Off with a positive I, the command is still sent
            // with on and brightness, which switches the light on.
            if (I <= 0D && !isOn) //Store event if off
            {
                if (!isGroup) pendingCommand = command;
                return;
            }

            if (I > 0D) level = Math.Min(1D, I);

            pendingCommand = null;
            SendCommand(ApplyLevel(command));
        }

        private void RecoverCommand() // Recover event
        {
            onConsole?.Invoke("HueLight : CommandRecover " + ID);

            JObject command = pendingCommand;
            // Cleared before sending, so the same command is not replayed by a later call.
            pendingCommand = null;

            if (command == null) return;

            SendCommand(ApplyLevel(command));
        }

        private JObject ApplyLevel(JObject command) // Adapt command to  level before sending
        {
            if (isDimmable)
            {
                JObject dimming = new JObject();
                // Level becomes a percentage clamped to [1, 100] and rounded to two decimals:
                // level 0.455 sends 45.5, and 0.005 sends 1.
                dimming.Add("brightness", Math.Round(Math.Max(1D, Math.Min(100D, level * 100D)), 2)); // Avoid Hue 0 is not off bug
                command["dimming"] = dimming;
            }

            // on is added only when the light is off. Local state is then marked on with I = level
            // in every case, so each command passing here turns the light on locally.
            if (!isOn) command["on"] = OnState(true);

            isOn = true;
            I = level;

            return command;
        }

        private void SendCommand(JObject command)
        {
            // An empty command, such as one from ApplyLevel with nothing to add, is not queued.
            if (!command.HasValues) return;

            if (TT > 0L)
            {
                JObject dynamics = new JObject();
                dynamics.Add("duration", TT);
                command["dynamics"] = dynamics;
            }

            // GetResourceType picks light or grouped_light so the bridge addresses the right
            // resource kind.
            Bridge.QueueState(GetResourceType(), ID, command);
        }

        /// <summary>
        /// Builds the nested {"on": {"on": value}} shape used for switching.
        /// </summary>
        private static JObject OnState(bool on)
        {
            JObject state = new JObject();
            state.Add("on", on);
            return state;
        }
    }
}
