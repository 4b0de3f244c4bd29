/*
 * Presents a Hue on/off plug as a SOLNOTEC relay, mapping on to the relay's closed state and off
 * to opened. setClose and setOpen update local state first, then queue an on command for the
 * bridge's light resource. SyncStatus applies on/off reports from the bridge through the same
 * mapping.
 */
using SOLNOTEC.BaseClass;

using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    public class HuePlug : SOLNOTECRelayDevice, IHueDevice
    {
        private HueBridge bridge;
        public HueBridge Bridge => bridge;
        private void SetBridge(HueBridge b) => bridge = b;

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

        internal HuePlug(HueBridge bridge, string id)
        {
            SetBridge(bridge);
            ID = id;
            Address = bridge.Address;
            Manufacturer = "Philips";
            Model = "Hue.Plug";
            // No transition is used. The relay starts opened, which matches the off state in
            // SetState.
            hasTransition = false;
            state = SOLNOTECMoveState.opened;
            isAvailable = true;
            isInitialized = true;
        }

        public override string ToString() => "[" + ID + "] " + Name + " is " + (isAvailable ? string.Empty : " /!\\unavailable") +
            (isOn ? "on" : "off");

        internal void SyncStatus(JObject status)
        {
            onConsole?.Invoke("HueSwitch : StatusSync " + ID);

            // A null status, or one without on.on, leaves the state untouched.
            bool? on = (status?["on"] as JObject)?.Value<bool?>("on");
            if (on.HasValue) SetState(on.Value);
        }

        private void SetState(bool on)
        {
            isOn = on;
            state = on ? SOLNOTECMoveState.closed : SOLNOTECMoveState.opened; // state opened off
        }

        public override void setClose()
        {
            onConsole?.Invoke("HuePlug : Open " + ID);

            // State changes locally before the bridge reports back; a later SyncStatus overwrites
            // it if the two differ.
            SetState(true);
            JObject command = new JObject();
            JObject on = new JObject();
            on.Add("on", true);
            command.Add("on", on);
            // Plugs always use the light resource type, with the body {"on": {"on": true}}.
            Bridge.QueueState("light", ID, command);
        }

        public override void setOpen()
        {
            onConsole?.Invoke("HuePlug : Close " + ID);

            SetState(false);
            JObject command = new JObject();
            JObject on = new JObject();
            on.Add("on", false);
            command.Add("on", on);
            // The same shape with false switches the plug off.
            Bridge.QueueState("light", ID, command);
        }
    }
}
