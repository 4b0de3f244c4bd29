/*
 * Wraps a list-of-buttons device as a platform extension. Its SDK device is a plain button list
 * when mode is null, or an interlocked list otherwise, and setMode is applied only to the
 * interlocked one. The constructor fills Settings and builds the SDK device. Link wires the SDK
 * device's console, exception and press callbacks. Presses flow both ways: press forwards an index
 * to the SDK device, and SDK presses are pushed back into Pairing with their values. Configuration
 * callbacks finish the SDK device setup once eDict is empty.
 */
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    public partial class CPLLCSDKPairedButtonList : CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// Defaults give a plain, non-interlocked list of 10 items named "button" with no labels.
        /// </summary>
        public CPLLCSDKPairedButtonList(CPLLCSDKPlatform owner, SOLNOTECListButtonsDevice device, bool testing = false)
            : this(owner, device, "button", null, null, 10, testing)
        {
        }

        public CPLLCSDKPairedButtonList(CPLLCSDKPlatform owner, SOLNOTECListButtonsDevice device, string item, string[] labels, string mode, int number, bool testing = false)
            : base(owner, device.ID)
        {
            base.Device = device;
            // Pairing keeps the driver-side device; updateDevice replaces it later, while the SDK
            // device keeps the instance given here.
            this.Pairing = device;
            // The lambda reads Device when it runs, so it disposes the SDK device assigned further
            // down, not the value at this point.
            disposeWrapper = () => Device?.Dispose();

            //  fill in settings: the buttons' names, and a list with a mode is interlocked

            _module = "CPLLCSDKPairedButtonList";
            // Both the extension and its Settings carry the testing flag.
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = Definitions.DeviceUxCategory.Sensor;
            Settings.ui = "list";
            Settings.isDevice = true;
            Settings.coverType = item;
            Settings.labels = labels;
            Settings.hasActions = true;
            Settings.hasEvents = true;

            //  sdk device

            Device = mode == null ? new CPLLCSDKDeviceButtonList(Base, device, item, number) : new CPLLCSDKDeviceListInterlock(Base, device, item, number);
            (Device as CPLLCSDKDeviceListInterlock)?.setMode(mode);

            //  entry points for the state machine

            Device.establishAttributes(new DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc(ApplyConfigurationItems));
            // Properties are established after attributes, whose apply callback is the
            // ApplyConfigurationItems override below.
            Device.establishProperties();
        }

        public SOLNOTECListButtonsDevice Pairing { get; private set; }

        public CPLLCSDKDeviceButtonList Device { get; private set; }

        public override string ToString()
        {
            return $"{GetType()}: {Pairing.Name}";
        }

        //  update

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"{GetType()}.updateDevice: {Pairing.Name}: new sensor received");
            // The cast throws InvalidCastException for any other device type; only Pairing changes
            // here, and the SDK device is not rebuilt.
            Pairing = (SOLNOTECListButtonsDevice)device;
        }

        //  link

        public override void Link()
        {
            onConsole?.Invoke($"{GetType()}<{UxCategory}>.Link: {Pairing.Name}: isTesting: {isTesting}");
            _name = Pairing.Name;

            //  mozgató rész...

            Device.onConsole = toConsole;
            Device.onException = new Action<string, Exception>(onException);
            Device.onButtonPressed = new Action<int>(Platform_onButtonPressed);
            Device.Link();
        }

        void Platform_onButtonPressed(int btn)
        {
            onConsole?.Invoke($"{GetType()}: {Pairing.Name}: {btn}");
            // The SDK device supplies the values for the pressed index, and Pairing receives both.
            Pairing.setPress(btn, Device.getValues(btn));
        }

        //  press the button

        public void press(int index)
        {
            onConsole?.Invoke($"{GetType()}.press: {Pairing.Name}: {index}");
            Device.press(index);
        }

        //  configure

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{GetType()}<{UxCategory}>.ApplyConfigurationItems: {Pairing.Name}: {action} -> {stepId}");

            //  handle erroneous callback for the platform IP Addres

            if (stepId == "Platform")
            {
                // A "Platform" step returns no errors and skips the base handling and device
                // setup.
                return null;
            }

            //  async...

            base.ApplyConfigurationItems(action, stepId, values);

            //  ready, establish the device...

            if (eDict.Count == 0)
            {
                // Once the base call leaves eDict empty, setup completes in this order:
                // attributes, actions, events, initialization, then the definition change is
                // raised and onEnd runs.
                Device.RetrieveAttributes();
                Device.establishActions();
                Device.establishEvents();
                Device.handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();
            }

            return handleApplyConfigurationItemsReturn();
        }

        //  handle device initialization on the SIMPL side

        public override void onInitialize()
        {
            // SIMPL gets the initial UI state here and later state changes through onUpdate.
            Device.updateUIInitialize();
        }

        //  pass state updates to SIMPL

        public override void onUpdate()
        {
            Device.updateUI();
        }
    }
}
