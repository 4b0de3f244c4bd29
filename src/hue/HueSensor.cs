using System;

using SOLNOTEC.BaseClass;

using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    public enum HueSensorKind
    {
        motion,
        contact,
        battery
    }

    public class HueSensor : SOLNOTECRelayDevice, IHueDevice
    {
        private HueBridge bridge;
        public HueBridge Bridge => bridge;
        private void SetBridge(HueBridge b) => bridge = b;

        private HueSensorKind kind;
        public HueSensorKind Kind => kind;

        private string deviceId = string.Empty;
        public string DeviceId => deviceId;
        internal void SetDeviceId(string b) => deviceId = b;

        private bool present = true;
        public bool isPresent { get => present; set => present = value; }

        private bool reachable = true;
        public bool isReachable { get => reachable; set => reachable = value; }

        private double? temperature;
        public double? Temperature => temperature;

        private int? lightLevel;
        public int? LightLevel => lightLevel;

        public string TextOn => Kind == HueSensorKind.motion ? "Motion" : Kind == HueSensorKind.contact ? "Open" : "Low";
        public string TextOff => Kind == HueSensorKind.motion ? "No motion" : Kind == HueSensorKind.contact ? "Closed" : "Normal";

        internal HueSensor(HueBridge b, string d, HueSensorKind e)
        {
            SetBridge(b);
            kind = e;
            ID = d;
            Address = b.Address;
            Manufacturer = "Philips";
            Model = "Hue.Sensor";
            hasTransition = false;
            state = SOLNOTECMoveState.opened;
            isAvailable = true;
            isInitialized = true;
        }

        public override string ToString() => "[" + ID + "] " + Name + " is " + (isAvailable ? string.Empty : " /!\\unavailable") +
            (isOn ? TextOn : TextOff) + (Temperature.HasValue ? " " + Temperature + "C" : string.Empty) + (LightLevel.HasValue ? " " + LightLevel + "lx" : string.Empty);

        internal void SyncStatus(JObject b)
        {
            onConsole?.Invoke("HueSensor : StatusSync " + ID);

            try
            {
                switch (b?.Value<string>("type"))
                {
                    case "motion":
                        bool? j = (b["motion"] as JObject)?.Value<bool?>("motion");
                        if (j.HasValue) SetState(j.Value);
                        break;
                    case "contact":
                        string k = (b["contact_report"] as JObject)?.Value<string>("state");
                        if (k != null) SetState(k == "no_contact");
                        break;
                    case "device_power":
                        string l = (b["power_state"] as JObject)?.Value<string>("battery_state");
                        if (l != null) SetState(l != "normal");
                        break;
                    case "temperature":
                        temperature = (b["temperature"] as JObject)?.Value<double?>("temperature") ?? temperature;
                        break;
                    case "light_level":
                        int? m = (b["light"] as JObject)?.Value<int?>("light_level");
                        if (m.HasValue) lightLevel = (int)Math.Round(Math.Pow(10D, (m.Value - 1) / 10000D)); // Hue light level is 10000 * log10(lux) + 1
                        break;
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("HueSensor : StatusSync " + ID, ex);
            }
        }

        private void SetState(bool b)
        {
            isOn = b;
            state = b ? SOLNOTECMoveState.closed : SOLNOTECMoveState.opened;
        }
    }
}
