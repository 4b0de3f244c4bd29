/*
 * Exercises the toolkit's appliance and button-list pairings without a bridge. Driver is a minimal
 * CPLLCSDKPlatform that pairs a given extension with its device and records each event name.
 * Washer and Fan are toolkit devices, overridden only enough to accept an alert and to record
 * presses. Each test builds its own Driver and disposes it.
 */
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;

using Xunit;

namespace SOLNOTEC.Tests
{
    // The toolkit's appliance and button lists, paired by a driver of their own.
    public class ToolkitTests
    {
        class Washer : SOLNOTECApplianceDevice
        {
            /// <summary>
            /// Accepts only the "done" alert, so one test can see an alert taken and another
            /// refused.
            /// </summary>
            public override bool alert(string name) => name == "done";
        }

        class Fan : SOLNOTECListButtonsDevice
        {
            public readonly List<string> Presses = new List<string>();

            /// <summary>
            /// Records each press as the button index followed by the values passed with it.
            /// </summary>
            public override void setPress(int btn, string[] values) => Presses.Add($"{btn}: {string.Join(",", values)}");
        }

        class Driver : CPLLCSDKPlatform
        {
            public readonly List<string> Events = new List<string>();

            public Driver()
                : base(new DriverControllerCreationArgs(), new DriverImplementationResources(), new SOLNOTECBaseDevice(), "Driver", "Tests")
            {
                // Each paired extension records its event names and runs its Device step, as Host
                // does for the Hue driver.
                onPaired = e =>
                {
                    e.onEvent = (x, name) => Events.Add(name);
                    e.ConfigurationController.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.RunStep, "Device", null);
                };
            }

            public void pair(CPLLCSDKPlatformExtension extension, SOLNOTECBaseDevice device)
            {
                // Establishes the pairing in the extension's own UX category and then calls onEnd.
                establishPairedDevice(extension, device, extension.UxCategory);
                onEnd();
            }
        }

        static CPLLCSDKPairedButtonList Fans(Driver driver, Fan fan, string mode)
        {
            // A three-button list named Speed. With a mode given, its Device is a
            // CPLLCSDKDeviceListInterlock, which the interlock test relies on.
            var list = new CPLLCSDKPairedButtonList(driver, fan, "Speed", null, mode, 3);
            driver.pair(list, fan);
            return list;
        }

        [Fact]
        public void an_appliance_is_established_when_applied_and_takes_its_alerts()
        {
            using var driver = new Driver();
            var washer = new Washer { ID = "washer", Name = "Washer" };
            var appliance = new CPLLCSDKPairedAppliance(driver, washer);
            var applied = false;
            appliance.onApplied = a => applied = true;

            driver.pair(appliance, washer);

            // Pairing ran onApplied. An accepted alert returns true and raises "alert done", and a
            // refused one returns false and raises nothing. Marking the washer available and
            // updating then raises "state".
            Assert.True(applied);
            Assert.True(appliance.alert("done"));
            Assert.False(appliance.alert("door"));
            Assert.Contains("alert done", driver.Events);
            Assert.DoesNotContain("alert door", driver.Events);
            driver.Events.Clear();
            washer.isAvailable = true;
            appliance.Update();
            Assert.Contains("state", driver.Events);
        }

        [Fact]
        public void a_press_in_the_list_reaches_the_device()
        {
            using var driver = new Driver();
            var fan = new Fan { ID = "fan", Name = "Fan" };

            // Index 1 reaches the device as button 1 carrying the entry "Speed 2".
            Fans(driver, fan, null).press(1);

            Assert.Equal(new[] { "1: Speed 2" }, fan.Presses);
        }

        [Fact]
        public void an_interlocked_list_selects_one_mode()
        {
            using var driver = new Driver();
            var list = (CPLLCSDKDeviceListInterlock)Fans(driver, new Fan { ID = "fan", Name = "Fan" }, "Speed 1").Device;

            // A known mode moves Current. The unknown "Speed 9" leaves it at "Speed 3", and
            // pressing index 1 selects "Speed 2".
            list.setMode("Speed 3");
            Assert.Equal("Speed 3", list.Current);
            list.setMode("Speed 9");
            Assert.Equal("Speed 3", list.Current);
            list.press(1);
            Assert.Equal("Speed 2", list.Current);
        }
    }
}
