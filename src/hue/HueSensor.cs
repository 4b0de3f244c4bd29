/*
 * Models one Hue sensor as a relay device and keeps it current from CLIP v2 resource objects
 * passed to SyncStatus. SyncStatus branches on each object's type rather than on Kind: motion,
 * contact and battery objects set the on/off state through SetState, and temperature and
 * light-level objects only update the optional readings. TextOn, TextOff and ToString turn that
 * state into words that fit the sensor's kind.
 */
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
        internal void SetDeviceId(string id) => deviceId = id;

        private bool present = true;
        public bool isPresent { get => present; set => present = value; }

        private bool reachable = true;
        public bool isReachable { get => reachable; set => reachable = value; }

        private double? temperature;
        public double? Temperature => temperature;

        private int? lightLevel;
        public int? LightLevel => lightLevel;

        /// <summary>
        /// Kind picks the word for isOn, so a contact sensor that is on reads "Open". Any kind
        /// other than motion or contact gets the battery words.
        /// </summary>
        public string TextOn => Kind == HueSensorKind.motion ? "Motion" : Kind == HueSensorKind.contact ? "Open" : "Low";
        public string TextOff => Kind == HueSensorKind.motion ? "No motion" : Kind == HueSensorKind.contact ? "Closed" : "Normal";

        internal HueSensor(HueBridge bridge, string id, HueSensorKind kind)
        {
            SetBridge(bridge);
            this.kind = kind;
            ID = id;
            // The bridge must not be null, because its Address is read here and copied once at
            // construction.
            Address = bridge.Address;
            Manufacturer = "Philips";
            Model = "Hue.Sensor";
            hasTransition = false;
            // The sensor starts in the opened move state, which is the one SetState(false) gives.
            state = SOLNOTECMoveState.opened;
            isAvailable = true;
            isInitialized = true;
        }

        /// <summary>
        /// Example: ID "3", Name "Hall", available, a motion sensor that is on, with temperature
        /// 21.5 and no light level, gives "[3] Hall is Motion 21.5C".
        /// </summary>
        public override string ToString() => "[" + ID + "] " + Name + " is " + (isAvailable ? string.Empty : " /!\\unavailable") +
            (isOn ? TextOn : TextOff) + (Temperature.HasValue ? " " + Temperature + "C" : string.Empty) + (LightLevel.HasValue ? " " + LightLevel + "lx" : string.Empty);

        internal void SyncStatus(JObject status)
        {
            onConsole?.Invoke("HueSensor : StatusSync " + ID);

            try
            {
                // A null status gives a null type, which matches no case, so nothing changes.
                switch (status?.Value<string>("type"))
                {
                    case "motion":
                        bool? motion = (status["motion"] as JObject)?.Value<bool?>("motion");
                        if (motion.HasValue) SetState(motion.Value);
                        break;
                    case "contact":
                        string contact = (status["contact_report"] as JObject)?.Value<string>("state");
                        // "no_contact" means the contact is open, which counts as on.
                        if (contact != null) SetState(contact == "no_contact");
                        break;
                    case "device_power":
                        string battery = (status["power_state"] as JObject)?.Value<string>("battery_state");
                        // Any battery_state other than "normal" counts as on.
                        if (battery != null) SetState(battery != "normal");
                        break;
                    case "temperature":
                        // A missing temperature keeps the previous reading.
                        temperature = (status["temperature"] as JObject)?.Value<double?>("temperature") ?? temperature;
                        break;
                    case "light_level":
                        int? level = (status["light"] as JObject)?.Value<int?>("light_level");
                        // Worked example: a level of 20001 gives 10^(20000/10000) = 100 lx. A
                        // level of 1 gives 10^0 = 1 lx, and 0 also rounds to 1.
                        if (level.HasValue) lightLevel = (int)Math.Round(Math.Pow(10D, (level.Value - 1) / 10000D)); // Hue light level is 10000 * log10(lux) + 1
                        break;
                }
            }
            catch (Exception ex)
            {
                // Fields already set before the exception keep their new values.
                onException?.Invoke("HueSensor : StatusSync " + ID, ex);
            }
        }

        private void SetState(bool on)
        {
            isOn = on;
            // On maps to closed and off to opened.
            state = on ? SOLNOTECMoveState.closed : SOLNOTECMoveState.opened;
        }
    }
}
