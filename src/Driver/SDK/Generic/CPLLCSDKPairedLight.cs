/*
 * Pairs one light model with the host. The constructor fills the settings, builds the SDK light
 * device on the extension's owner, and registers the configuration callback and properties. Link
 * names the entity and routes logging. Once a configuration apply ends without errors, actions,
 * events and the first state are set up, then RaiseDefinitionChangedEvent and onEnd run. Later
 * updates and UI calls each push state through the same update.
 */
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedLight : CPLLCSDKPlatformExtension
    {
        public CPLLCSDKPairedLight(CPLLCSDKPlatform owner, SOLNOTECLightDevice device, bool testing = false)
            : base(owner, device.ID)
        {
            // base.Device keeps the model, which the platform reads, while the new Device below
            // holds the SDK wrapper.
            base.Device = device;
            this.Pairing = device;
            disposeWrapper = destroyDevice;

            //  fill in settings...

            _module = "CPLLCSDKPairedLight";
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = Definitions.DeviceUxCategory.Light;
            Settings.ui = "light";
            Settings.isDevice = true;
            Settings.hasActions = true;

            //  sdk device

            Device = new CPLLCSDKDeviceLight(Base, device);

            //  entry points for the state machine

            Device.establishAttributes(new DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc(ApplyConfigurationItems));
            Device.establishProperties();
        }

        public SOLNOTECLightDevice Pairing { get; private set; }

        public new CPLLCSDKDeviceLight Device { get; private set; }

        public override string ToString()
        {
            return $"{GetType()}: {Pairing.Name}";
        }

        //  update

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"{GetType()}.updateDevice: {Pairing.Name}: new light received");
            base.updateDevice(device);
            // The device must be a SOLNOTECLightDevice, or the cast throws after the base update
            // has already run.
            Pairing = (SOLNOTECLightDevice)device;
        }

        //  link

        public override void Link()
        {
            onConsole?.Invoke($"{GetType()}<{UxCategory}>.Link: {Pairing.Name}: isTesting: {isTesting}");
            _name = Pairing.Name;
            Device.onConsole = toConsole;
            Device.onException = new Action<string, Exception>(onException);
            Device.Link();
        }

        //  configure

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{GetType()}<{UxCategory}>.ApplyConfigurationItems: {Pairing.Name}: {action} -> {stepId}");
            base.ApplyConfigurationItems(action, stepId, values);
            // Setup runs only when no errors are held after the base apply. A failing apply can be
            // retried, and a repeated success registers the same commands again, replacing them.
            if (eDict.Count == 0)
            {
                Device.RetrieveAttributes();
                Device.establishActions();
                Device.establishEvents();
                Device.handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();
            }
            return handleApplyConfigurationItemsReturn();
        }

        //  state from the device, and to the host

        public override void Update()
        {
            Device.update();
        }

        public override void onInitialize()
        {
            Device.updateUIInitialize();
        }

        /// <summary>
        /// The platform calls Update and then onUpdate, and both reach update, so the second call
        /// finds nothing changed and raises nothing.
        /// </summary>
        public override void onUpdate()
        {
            Device.updateUI();
        }

        void destroyDevice()
        {
            Device?.Dispose();
        }
    }
}
