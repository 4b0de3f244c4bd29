using SOLNOTEC.BaseClass;

using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    public class HueScene : SOLNOTECButtonDevice, IHueDevice
    {
        private HueBridge bridge;
        public HueBridge Bridge => bridge;
        private void SetBridge(HueBridge b) => bridge = b;

        private string scene = string.Empty;
        public string Scene => scene;
        internal void SetScene(string b) => scene = b;

        private string group = string.Empty;
        public string Group => group;
        internal void SetGroup(string b) => group = b;

        public string DeviceId => string.Empty;

        private bool present = true;
        public bool isPresent { get => present; set => present = value; }

        private bool reachable = true;
        public bool isReachable { get => reachable; set => reachable = value; }

        internal HueScene(HueBridge b, string d)
        {
            SetBridge(b);
            ID = d;
            Address = b.Address;
            Manufacturer = "Philips";
            Model = "Hue.Scene";
            isAvailable = true;
            isInitialized = true;
        }

        public override string ToString() => "[" + ID + "] " + Name + " is " + (isAvailable ? string.Empty : "unavailable");

        public override void setPress()
        {
            onConsole?.Invoke("HueScene : Press " + Name + " Activation");

            JObject j = new JObject();
            JObject k = new JObject();
            k.Add("action", "active");
            j.Add("recall", k);
            Bridge.QueueState("scene", ID, j);
        }
    }
}
