/*
 * The common model of a device: identity and description strings that start empty rather than
 * null, availability and initialization flags, and polling settings. The SDK wrappers read these
 * to fill the host's state, and pollingUpdate only logs unless a subclass overrides it.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDevice
    {
        /// <summary>
        /// Static, so one separator is shared by every device.
        /// </summary>
        public static string defaultSeperator = " ";

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;

        public bool isAvailable { get; set; }
        public bool isInitialized { get; set; }

        //  polling

        public bool hasPolling { get; set; }
        public int pollingSeconds { get; set; }
        public int pollingMin { get; set; }
        public int pollingMax { get; set; }

        public virtual void pollingUpdate()
        {
            onConsole?.Invoke($"{GetType()}.pollingUpdate: {Name}");
        }
    }
}
