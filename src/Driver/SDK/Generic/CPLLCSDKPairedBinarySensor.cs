/*
 * Exposes a relay device to the platform as a binary sensor with no actions. The constructor
 * records the device, fills in sensor settings and on/off texts, builds the SDK relay wrapper and
 * registers ApplyConfigurationItems as its configuration callback. When a configuration step
 * leaves eDict empty, the wrapper is established and updated, the definition change is raised, and
 * the relay is polled once if it supports polling. Later updates and UI refreshes are forwarded to
 * the wrapper.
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
    public partial class CPLLCSDKPairedBinarySensor : CPLLCSDKPlatformExtension
    {
        public CPLLCSDKPairedBinarySensor(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing, string textOn, string textOff)
            : base(owner, device.ID)
        {
            // base.Device keeps the raw relay device. This class's own Device property hides it
            // and holds the SDK wrapper built below.
            base.Device = device;
            this.Pairing = device;
            // The lambda reads Device only when disposal runs, so it disposes the wrapper assigned
            // later in the constructor. The null check covers disposal that happens before that
            // assignment.
            disposeWrapper = () => Device?.Dispose();

            //  fill in settings...

            _module = "CPLLCSDKPairedBinarySensor";
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = Definitions.DeviceUxCategory.Sensor;
            Settings.ui = "sensor";
            Settings.isDevice = true;
            Settings.hasActions = false;
            // textOn becomes the closed-state text and textOff the open-state text.
            Settings.textClose = textOn;
            Settings.textOpen = textOff;

            //  sdk device

            Device = new CPLLCSDKDeviceRelay(Base, device);

            //  entry points for the state machine

            Device.establishAttributes(new DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc(ApplyConfigurationItems));
            Device.establishProperties();
        }

        public SOLNOTECRelayDevice Pairing { get; private set; }

        public CPLLCSDKDeviceRelay Device { get; private set; }

        public override string ToString()
        {
            return $"{GetType()}: {Pairing.Name}";
        }

        //  update

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"{GetType()}.updateDevice: {Pairing.Name}: new sensor received");
            Pairing = (SOLNOTECRelayDevice)device;
        }

        //  link

        public override void Link()
        {
            onConsole?.Invoke($"{GetType()}<{UxCategory}>.Link: {Pairing.Name}: isTesting: {isTesting}");
            _name = Pairing.Name;

            //  part...

            Device.onConsole = toConsole;
            Device.onException = new Action<string, Exception>(onException);
            Device.Link();
        }

        //  configure

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{GetType()}<{UxCategory}>.ApplyConfigurationItems: {Pairing.Name}: {action} -> {stepId}");

            //  handle erroneous callback for the platform IP Addres

            if (stepId == "Platform")
            {
                return null;
            }

            //  async...

            base.ApplyConfigurationItems(action, stepId, values);

            //  ready, establish the device...

            if (eDict.Count == 0)
            {
                Device.RetrieveAttributes();
                Device.establishActions();
                Device.establishEvents();
                Device.handleInitialization();
                // Calls update on the wrapper immediately after setup instead of waiting for the
                // first Update call.
                Device.update();

                RaiseDefinitionChangedEvent();
                onEnd();

                //  poll...

                if (Pairing.hasPolling)
                {
                    // Polls once right after setup, and only for relays that report hasPolling.
                    Pairing.pollingUpdate();
                }
            }

            return handleApplyConfigurationItemsReturn();
        }

        //  handle SPLUS:

        //  handle command to send the goods...

        public override void Update()
        {
            Device.update();
        }

        //  handle device initialization on the SIMPL side

        public override void onInitialize()
        {
            Device.updateUIInitialize();
        }

        //  pass state updates to SIMPL

        public override void onUpdate()
        {
            Device.updateUI();
        }
    }
}
