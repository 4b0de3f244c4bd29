/*
 * Pairs one appliance device with an SDK appliance wrapper and takes it through the platform
 * configuration flow. The constructor builds the wrapper and registers ApplyConfigurationItems as
 * its configuration callback. Link copies the name and routes the wrapper's console and exception
 * output through this extension. For each configuration step the base handling runs first, and
 * once eDict is empty the wrapper is fully established, the definition change is raised and
 * onApplied fires. Update, onInitialize, onUpdate and alert pass straight through to the wrapper.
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
    public class CPLLCSDKPairedAppliance : CPLLCSDKPlatformExtension
    {
        public CPLLCSDKPairedAppliance(CPLLCSDKPlatform owner, SOLNOTECApplianceDevice device)
            : base(owner, device.ID)
        {
            this.Pairing = device;

            Device = new CPLLCSDKDeviceAppliance(Base, device);
            // Hands ApplyConfigurationItems to the wrapper as the callback that receives each
            // configuration step's values, so configuration flows back into this class.
            Device.establishAttributes(new DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc(ApplyConfigurationItems));
        }

        /// <summary>
        /// Optional listener, invoked from ApplyConfigurationItems after onEnd each time a step
        /// leaves eDict empty, so handlers see a fully established device.
        /// </summary>
        public Action<CPLLCSDKPairedAppliance> onApplied;

        public SOLNOTECApplianceDevice Pairing { get; private set; }

        public CPLLCSDKDeviceAppliance Device { get; private set; }

        public override string ToString()
        {
            return $"{GetType()}: {Pairing.Name}";
        }

        //  reduce name

        static void reduceName(string s, out string nameU, out string nameL)
        {
            var ss = (s ?? string.Empty).ToLowerInvariant().Replace(" device", string.Empty);

            switch (ss)
            {
                case "dishwasher":
                    nameU = "DISHWASHER";
                    nameL = "Dishwasher";
                    return;
                case "refrigerator":
                    nameU = "REFRIGERATOR";
                    nameL = "Refrigerator";
                    return;
                case "oven":
                    nameU = "OVEN";
                    nameL = "Oven";
                    return;
                case "washer":
                    nameU = "WASHER";
                    nameL = "Washer";
                    return;
                case "dryer":
                    nameU = "DRIER";
                    nameL = "Drier";
                    return;
                default:
                    nameU = "Device";
                    nameL = "Device";
                    return;
            }
        }

        //  update

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"{GetType()}.updateDevice: {Pairing.Name}: new sensor received");
            // Only the pairing reference is replaced here, and the wrapper is not rebuilt. The
            // cast throws InvalidCastException if a device of another type is passed.
            Pairing = (SOLNOTECApplianceDevice)device;
        }

        //  link

        public override void Link()
        {
            onConsole?.Invoke($"{GetType()}<{UxCategory}>.Link: {Pairing.Name}: isTesting: {isTesting}");
            _name = Pairing.Name;

            //  part...

            Device.onConsole = toConsole;
            // Callbacks are wired before Device.Link, so anything the wrapper reports while
            // linking already reaches this extension's handlers.
            Device.onException = new Action<string, Exception>(onException);
            Device.Link();
        }

        //  actions:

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
                // Attributes come first, then actions, events and initialization, and
                // RaiseDefinitionChangedEvent follows them all so the announced definition already
                // contains them.
                Device.RetrieveAttributes();
                Device.establishActions();
                Device.establishEvents();
                Device.handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();
                onApplied?.Invoke(this);
            }

            // The finished path and the still-pending path both return the same helper's result.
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

        //  alert

        public bool alert(string name)
        {
            onConsole?.Invoke($"{GetType()}.alert: {Pairing.Name}: {name}");
            return Device.alert(name);
        }
    }
}
