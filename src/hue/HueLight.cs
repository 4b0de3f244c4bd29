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
        internal void SetDeviceId(string b) => deviceId = b;

        private string baseName = string.Empty;
        public string BaseName => baseName;
        internal void SetBaseName(string b) => baseName = b;

        private bool present = true;
        public bool isPresent { get => present; set => present = value; }

        private bool reachable = true;
        public bool isReachable { get => reachable; set => reachable = value; }

        private JObject pendingCommand;
        private bool colorCommanded;

        private double level = 1;

        internal HueLight(HueBridge b, string d, bool e)
        {
            SetBridge(b);
            SetGroup(e);
            ID = d;
            Address = b.Address;
            Manufacturer = "Philips";
            Model = e ? "Hue.LightGroup" : "Hue.Light";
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

        internal void BuildCapabilities(JObject b, bool d)
        {
            onConsole?.Invoke("HueLight : BuildCapa " + ID);

            try
            {
                if (!d)
                {
                    isDimmable = false;
                    isColor = false;
                    isCCT = false;
                }

                if (b["dimming"] is JObject j) isDimmable = true;

                if (b["color"] is JObject k) isColor = true;

                JObject l = (b["color_temperature"] as JObject)?["mirek_schema"] as JObject;
                if (!(b["color_temperature"] is JObject m)) return;

                int n = HueColor.toKelvin(l?.Value<int?>("mirek_maximum") ?? HueColor.mirekMax);
                int o = HueColor.toKelvin(l?.Value<int?>("mirek_minimum") ?? HueColor.mirekMin);

                if (d && isCCT)
                {
                    n = (int)Math.Min(n, cct.min); //Filter mixed kind of CCT driver
                    o = (int)Math.Max(o, cct.max);
                }

                isCCT = true;

                cct = new SOLNOTECRange { min = n, max = o }; // Mirek maximum gives the Kelvin minimum
            }
            catch (Exception ex)
            {
                onException?.Invoke("HueLight : BuildCapa " + ID, ex);
            }
        }

        internal void SyncLight(HueLight b)
        {
            onConsole?.Invoke("HueLight : LightSync " + ID + " <- " + b?.ID);

            if (b == null || colorCommanded) return;

            H = b.H;
            S = b.S;
            T = b.T;
            Mode = isCCT && (b.Mode == SOLNOTECLightMode.cct || !isColor) ? SOLNOTECLightMode.cct : b.Mode;
        }

        internal void SyncStatus(JObject b)
        {
            onConsole?.Invoke("HueLight : StatusSync " + ID);

            if (b == null) return;

            try
            {
                bool? j = (b["on"] as JObject)?.Value<bool?>("on");
                if (j.HasValue)
                {
                    isOn = j.Value;

                    if (isOn) pendingCommand = null;
                }

                double? k = (b["dimming"] as JObject)?.Value<double?>("brightness");
                if (k.HasValue && k.Value > 0D) level = Math.Max(0.01D, Math.Min(1D, k.Value / 100D)); // Avoid Hue 0 is not off bug

                JObject l = (b["color"] as JObject)?["xy"] as JObject;
                JObject m = b["color_temperature"] as JObject;

                SOLNOTECLightMode n = Mode;

                if (l != null)
                {
                    HueColor.fromXY(l.Value<double?>("x") ?? 0D, l.Value<double?>("y") ?? 0D, out double o, out double q); //Convert XY to HSV

                    H = o;
                    S = q;
                    n = SOLNOTECLightMode.hsv;
                }

                if (m != null)
                {
                    int? r = m.Value<int?>("mirek");
                    bool? t = m.Value<bool?>("mirek_valid");
                    bool u = t.HasValue ? t.Value : r.HasValue;

                    if (r.HasValue && r.Value > 0 && u)
                    {
                        T = HueColor.toKelvin(r.Value);
                        n = SOLNOTECLightMode.cct;
                    }
                    else if (isColor) n = SOLNOTECLightMode.hsv;
                }

                Mode = n;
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

            if (pendingCommand != null)
            {
                RecoverCommand();
                return;
            }

            isOn = true;
            I = level;
            JObject j = new JObject();
            j.Add("on", OnState(true));
            SendCommand(j);
        }

        public override void setOff()
        {
            onConsole?.Invoke("HueLight : SetOff " + ID);

            isOn = false;
            I = 0D;
            JObject j = new JObject();
            j.Add("on", OnState(false));
            SendCommand(j);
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

            double i = I;
            SOLNOTECLightDevice.RGBtoHSV(this); //convert back to HSV first
            I = i;

            SendColor();
        }

        private void SendColor() //SetHSV
        {
            onConsole?.Invoke(string.Format("HueLight : SetHSV {0} {1},{2} {3}", ID, H, S, I));

            if (!isColor) return;

            Mode = SOLNOTECLightMode.hsv;
            colorCommanded = true;
            HueColor.toXY(H, S, out double j, out double k);
            JObject l = new JObject();
            JObject m = new JObject();
            JObject n = new JObject();
            n.Add("x", j);
            n.Add("y", k);
            m.Add("xy", n);
            l.Add("color", m);

            QueueCommand(l);
        }

        private void SendTemperature()
        {
            onConsole?.Invoke(string.Format("HueLight : SetCCT {0} {1} {2}", ID, T, I));

            if (!isCCT) return;

            Mode = SOLNOTECLightMode.cct;
            colorCommanded = true;
            int j = (int)Math.Max(cct.min, Math.Min(cct.max, T));
            JObject k = new JObject();
            JObject l = new JObject();
            l.Add("mirek", HueColor.toMirek(j));
            k.Add("color_temperature", l);

            QueueCommand(k);
        }

        private void QueueCommand(JObject b)
        {
            onConsole?.Invoke(string.Format("HueLight : CommandOff {0} {1} {2}", ID, I, isOn ? "on" : "off"));

            if (I <= 0D && !isOn) //Store event if off
            {
                if (!isGroup) pendingCommand = b;
                return;
            }

            if (I > 0D) level = Math.Min(1D, I);

            pendingCommand = null;
            SendCommand(ApplyLevel(b));
        }

        private void RecoverCommand() // Recover event
        {
            onConsole?.Invoke("HueLight : CommandRecover " + ID);

            JObject j = pendingCommand;
            pendingCommand = null;

            if (j == null) return;

            SendCommand(ApplyLevel(j));
        }

        private JObject ApplyLevel(JObject b) // Adapt command to  level before sending
        {
            if (isDimmable)
            {
                JObject j = new JObject();
                j.Add("brightness", Math.Round(Math.Max(1D, Math.Min(100D, level * 100D)), 2)); // Avoid Hue 0 is not off bug
                b["dimming"] = j;
            }

            if (!isOn) b["on"] = OnState(true);

            isOn = true;
            I = level;

            return b;
        }

        private void SendCommand(JObject b)
        {
            if (!b.HasValues) return;

            if (TT > 0L)
            {
                JObject j = new JObject();
                j.Add("duration", TT);
                b["dynamics"] = j;
            }

            Bridge.QueueState(GetResourceType(), ID, b);
        }

        private static JObject OnState(bool b)
        {
            JObject j = new JObject();
            j.Add("on", b);
            return j;
        }
    }
}
