/*
 * Represents one Hue button input, or one direction of it, as a SOLNOTEC button device. The bridge
 * hands raw action strings to HandleEvent, which records the latest one and raises onPressed only
 * for press-like actions. setPress, called from the SOLNOTEC side, only logs and sends nothing to
 * the bridge.
 */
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
        private void SetResource(string id) => resource = id;

        private string direction;
        public string Direction => direction;
        private void SetDirection(string name) => direction = name;

        internal HueButton(HueBridge bridge, string resource, string direction = "")
        {
            SetBridge(bridge);
            SetResource(resource);
            SetDirection(direction ?? string.Empty);
            // A non-empty direction is appended so several buttons sharing one resource keep
            // distinct IDs; for example, resource "abc" with direction "up" gives "abc-up", and an
            // empty direction leaves just "abc".
            ID = Direction == string.Empty ? resource : resource + "-" + Direction;
            Address = bridge.Address;
            Manufacturer = "Philips";
            Model = Direction == string.Empty ? "Hue" : "Hue.Dimmer";
            isAvailable = true;
            isInitialized = true;
        }

        private string eventName = string.Empty;
        public string Event => eventName;
        internal void SetEvent(string name) => eventName = name;

        private string deviceId = string.Empty;
        public string DeviceId => deviceId;
        internal void SetDeviceId(string id) => deviceId = id;

        private bool present = true;
        public bool isPresent { get => present; set => present = value; }

        private bool reachable = true;
        public bool isReachable { get => reachable; set => reachable = value; }

        public override string ToString() => "[" + ID + "] " + Name + " is " + (isAvailable ? string.Empty : "unavailable");

        internal void HandleEvent(string action)
        {
            onConsole?.Invoke(Name + " - access " + action + " ...");
            // A null action is stored as empty. Only "changed", "initial_press" and "start" fire
            // onPressed; any other action is recorded in Event without a callback.
            SetEvent(action ?? string.Empty);
            if (Event == "changed" || Event == "initial_press" || Event == "start") onPressed?.Invoke(this);
        }

        public override void setPress() => onConsole?.Invoke(Name + " - press");
    }
}
