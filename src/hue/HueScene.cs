/*
 * Exposes a Hue scene as a SOLNOTEC button: pressing it asks the bridge to recall the scene by
 * this ID. Scene and Group hold names set through the internal setters and are not used by the
 * press.
 */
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
        internal void SetScene(string name) => scene = name;

        private string group = string.Empty;
        public string Group => group;
        internal void SetGroup(string name) => group = name;

        /// <summary>
        /// Always empty for scenes.
        /// </summary>
        public string DeviceId => string.Empty;

        private bool present = true;
        public bool isPresent { get => present; set => present = value; }

        private bool reachable = true;
        public bool isReachable { get => reachable; set => reachable = value; }

        internal HueScene(HueBridge bridge, string id)
        {
            SetBridge(bridge);
            ID = id;
            Address = bridge.Address;
            Manufacturer = "Philips";
            Model = "Hue.Scene";
            isAvailable = true;
            isInitialized = true;
        }

        public override string ToString() => "[" + ID + "] " + Name + " is " + (isAvailable ? string.Empty : "unavailable");

        public override void setPress()
        {
            onConsole?.Invoke("HueScene : Press " + Name + " Activation");

            JObject command = new JObject();
            JObject recall = new JObject();
            // The command body is {"recall": {"action": "active"}}, queued on the scene resource
            // under this scene's ID.
            recall.Add("action", "active");
            command.Add("recall", recall);
            Bridge.QueueState("scene", ID, command);
        }
    }
}
