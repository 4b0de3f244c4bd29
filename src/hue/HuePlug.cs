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
        internal void SetDeviceId(string b) => deviceId = b;

        private string baseName = string.Empty;
        public string BaseName => baseName;
        internal void SetBaseName(string b) => baseName = b;

        private bool present = true;
        public bool isPresent { get => present; set => present = value; }

        private bool reachable = true;
        public bool isReachable { get => reachable; set => reachable = value; }

        internal HuePlug(HueBridge b, string d)
        {
            SetBridge(b);
            ID = d;
            Address = b.Address;
            Manufacturer = "Philips";
            Model = "Hue.Plug";
            hasTransition = false;
            state = SOLNOTECMoveState.opened;
            isAvailable = true;
            isInitialized = true;
        }

        public override string ToString() => "[" + ID + "] " + Name + " is " + (isAvailable ? string.Empty : " /!\\unavailable") +
            (isOn ? "on" : "off");

        internal void SyncStatus(JObject b)
        {
            onConsole?.Invoke("HueSwitch : StatusSync " + ID);

            bool? j = (b?["on"] as JObject)?.Value<bool?>("on");
            if (j.HasValue) SetState(j.Value);
        }

        private void SetState(bool b)
        {
            isOn = b;
            state = b ? SOLNOTECMoveState.closed : SOLNOTECMoveState.opened; // state opened off
        }

        public override void setClose()
        {
            onConsole?.Invoke("HuePlug : Open " + ID);

            SetState(true);
            JObject j = new JObject();
            JObject k = new JObject();
            k.Add("on", true);
            j.Add("on", k);
            Bridge.QueueState("light", ID, j);
        }

        public override void setOpen()
        {
            onConsole?.Invoke("HuePlug : Close " + ID);

            SetState(false);
            JObject j = new JObject();
            JObject k = new JObject();
            k.Add("on", false);
            j.Add("on", k);
            Bridge.QueueState("light", ID, j);
        }
    }
}
