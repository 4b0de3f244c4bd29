// A driver that uses the toolkit's appliance and interlocked button list: it pairs a washer and a fan's
// speed list, applies their configuration as the host does, and shows what reaches the devices.
using System;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;

namespace Toolkit
{
    class Washer : SOLNOTECApplianceDevice
    {
        /// <summary>
        /// Logs the alert name, then returns true only for "done"; any other name, including null
        /// or an empty string, gives false.
        /// </summary>
        public override bool alert(string name)
        {
            Console.WriteLine($"washer: alert {name}");
            return name == "done";
        }
    }

    class Fan : SOLNOTECListButtonsDevice
    {
        /// <summary>
        /// Only logs the button number and its values joined with ", ".
        /// </summary>
        public override void setPress(int btn, string[] values)
        {
            Console.WriteLine($"fan: button {btn} pressed: {string.Join(", ", values)}");
        }
    }

    class Driver : CPLLCSDKPlatform
    {
        /// <summary>
        /// The resources route the platform's Log to the console.
        /// </summary>
        public Driver()
            : base(new DriverControllerCreationArgs(), new DriverImplementationResources { Log = Console.WriteLine }, new SOLNOTECBaseDevice { Name = "Example" }, "Example", "Toolkit")
        {
        }

        public void pair(CPLLCSDKPlatformExtension extension)
        {
            // When the extension carries no Device, a fresh base device with the extension's ID is
            // paired in its place.
            establishPairedDevice(extension, extension.Device ?? new SOLNOTECBaseDevice { ID = extension.ID }, extension.UxCategory);
            onEnd();
        }
    }

    static class Program
    {
        static void Main()
        {
            using var driver = new Driver();
            // The handler is set before the two pair calls below.
            driver.onPaired = e =>
            {
                // Each event is printed with the name of the extension that raised it.
                e.onEvent = (x, name) => Console.WriteLine($"host: [{x.Name}] {name}");
                e.ConfigurationController.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.RunStep, "Device", null);
            };

            var washer = new CPLLCSDKPairedAppliance(driver, new Washer { ID = "washer", Name = "Washer" });
            washer.onApplied = a => Console.WriteLine($"appliance applied: {a.Pairing.Name}");
            var fan = new CPLLCSDKPairedButtonList(driver, new Fan { ID = "fan", Name = "Fan" }, "Speed", null, "Speed 1", 3);
            driver.pair(washer);
            driver.pair(fan);

            // These two calls use "done" and another name, to show both results.
            Console.WriteLine($"alert done taken: {washer.alert("done")}");
            Console.WriteLine($"alert door taken: {washer.alert("door")}");
            // A direct cast, so a Device of any other type throws InvalidCastException here.
            var list = (CPLLCSDKDeviceListInterlock)fan.Device;
            Console.WriteLine($"fan mode: {list.Current}");
            // Current is printed before and after the press and the setMode call.
            fan.press(2);
            Console.WriteLine($"fan mode after press 2: {list.Current}");
            list.setMode("Speed 2");
            Console.WriteLine($"fan mode after setMode: {list.Current}");
        }
    }
}
