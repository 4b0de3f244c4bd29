using System;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    public class HueButton : SOLNOTECButtonDevice, IHueDevice
    {
        public Action<HueButton> onPressed;

        private HueBridge bridge;
        public HueBridge Bridge => bridge;
        private void SetBridge(HueBridge b) => bridge = b;

        private string resource;
        public string Resource => resource;
        private void SetResource(string b) => resource = b;

        private string direction;
        public string Direction => direction;
        private void SetDirection(string b) => direction = b;

        internal HueButton(HueBridge b, string d, string e = "")
        {
            SetBridge(b);
            SetResource(d);
            SetDirection(e ?? string.Empty);
            ID = Direction == string.Empty ? d : d + "-" + Direction;
            Address = b.Address;
            Manufacturer = "Philips";
            Model = Direction == string.Empty ? "Hue" : "Hue.Dimmer";
            isAvailable = true;
            isInitialized = true;
        }

        private string eventName = string.Empty;
        public string Event => eventName;
        internal void SetEvent(string b) => eventName = b;

        private string deviceId = string.Empty;
        public string DeviceId => deviceId;
        internal void SetDeviceId(string b) => deviceId = b;

        private bool present = true;
        public bool isPresent { get => present; set => present = value; }

        private bool reachable = true;
        public bool isReachable { get => reachable; set => reachable = value; }

        public override string ToString() => "[" + ID + "] " + Name + " is " + (isAvailable ? string.Empty : "unavailable");

        internal void HandleEvent(string b)
        {
            onConsole?.Invoke(Name + " - access " + b + " ...");
            SetEvent(b ?? string.Empty);
            if (Event == "changed" || Event == "initial_press" || Event == "start") onPressed?.Invoke(this);
        }

        public override void setPress() => onConsole?.Invoke(Name + " - press");
    }
}
