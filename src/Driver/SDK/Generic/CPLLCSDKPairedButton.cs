/*
 * Presents a button device as a sensor-category tile that can be triggered. The constructor makes
 * this extension its own Base and Entity and fills in prompts, defaults and capability flags. It
 * then builds the SDK button wrapper from Base and registers ApplyConfigurationItems as the
 * wrapper's configuration callback. When a configuration step leaves eDict empty, the wrapper is
 * established, the definition change is raised and the device is polled once if it polls. Trigger
 * fires the wrapper's event, and UI initialization and updates are forwarded to the wrapper.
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
    public class CPLLCSDKPairedButton : CPLLCSDKPlatformExtension
    {
        public CPLLCSDKPairedButton(CPLLCSDKPlatform owner, SOLNOTECButtonDevice device, bool testing = false)
            : base(owner, device.ID)
        {
            base.Device = device;
            this.Pairing = device;
            // Base and Entity must point at this instance before the wrapper is constructed below,
            // because the wrapper receives Base.
            Base = this;
            Entity = this;
            // Disposal goes through destroyDevice, which still works if it runs before the wrapper
            // is assigned.
            disposeWrapper = destroyDevice;

            //  fill in settings...

            _module = "CPLLCSDKPairedButton";
            isTesting = testing;

            //  extension defining settings

            Settings.isTesting = testing;
            UxCategory = Definitions.DeviceUxCategory.Sensor;
            Settings.ui = "button";
            Settings.isDevice = true;
            // A non-empty coverType is kept, and a null or empty one falls back to "button".
            // textClose copies the resulting value, so an empty coverType gives textClose
            // "button".
            Settings.coverType = string.IsNullOrEmpty(Settings.coverType) ? "button" : Settings.coverType;
            Settings.textClose = Settings.coverType;

            //  iO eszközhöz fejlesztett extension-ok funkcionalitása

            Settings.promptScreen = true;
            Settings.promptClick = false;
            Settings.promptFields = false;
            Settings.promptPin = false;
            Settings.promptAuto = false;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = false;
            Settings.promptPolling = false;
            Settings.promptIcons = false;

            // The defaults preselect click handling, room placement and tile-only display, with
            // auto set to "button".
            Settings.defClick = true;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = true;
            Settings.defAuto = "button";

            Settings.hasActions = true;
            Settings.hasEvents = true;
            Settings.hasClick = true;
            Settings.hasTileOnly = true;
            Settings.hasPin = false;

            //  sdk device

            Device = new CPLLCSDKDeviceButton(Base, device);

            //  entry points for the state machine

            Device.establishAttributes(new DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc(ApplyConfigurationItems));
            Device.establishProperties();
        }

        public SOLNOTECButtonDevice Pairing { get; private set; }

        /// <summary>
        /// Hides the base Device property, which keeps the raw button device. This property holds
        /// the SDK wrapper instead.
        /// </summary>
        public CPLLCSDKDeviceButton Device { get; private set; }

        public override string ToString()
        {
            return $"{GetType()}: {Pairing.Name}";
        }

        //  update

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"{GetType()}.updateDevice: {Pairing.Name}: new sensor received");
            Pairing = (SOLNOTECButtonDevice)device;
        }

        //  link

        public override void Link()
        {
            onConsole?.Invoke($"{GetType()}<{UxCategory}>.Link: {Pairing.Name}: isTesting: {isTesting}");
            _name = Pairing.Name;

            //  mozgató rész...

            Device.onConsole = toConsole;
            Device.onException = new Action<string, Exception>(onException);
            Device.Link();
        }

        //  triggering on toggle command

        public override void Trigger(string user)
        {
            onConsole?.Invoke($"{GetType()}.Trigger: {Pairing.Name}: {user}");
            // The user string is only logged and is not passed to the wrapper's event.
            Device.triggerEvent();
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
                // The order matches the other paired types: attributes, actions, events and
                // initialization, with the definition change raised only after all of them are in
                // place.
                Device.RetrieveAttributes();
                Device.establishActions();
                Device.establishEvents();
                Device.handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();

                //  poll...

                if (Pairing.hasPolling)
                {
                    // Polls once immediately after setup, and only when the device reports
                    // hasPolling.
                    Pairing.pollingUpdate();
                }
            }

            return handleApplyConfigurationItemsReturn();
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

        void destroyDevice()
        {
            // The null-conditional covers disposal that runs before the constructor assigns
            // Device.
            Device?.Dispose();
        }
    }
}
