/*
 * Connects a device model to the host through an ICPLLCOwner: it writes description properties,
 * registers named commands, and keeps the owner's state dictionary in step with the model. A
 * paired extension calls establishAttributes and establishProperties when it is built, then
 * establishActions, establishEvents and handleInitialization once configuration applies. After
 * that, update pushes state whenever something changed, and Dispose drops every command.
 */
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    //  the part of a paired device that talks to the host: its configuration, commands, events and state

    public class CPLLCSDKDevice : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public CPLLCSDKDevice(ICPLLCOwner owner, SOLNOTECBaseDevice device)
        {
            Owner = owner;
            Device = device;
        }

        public ICPLLCOwner Owner { get; }

        public SOLNOTECBaseDevice Device { get; }

        public CPLLCSettings Location => Owner.Settings;

        public virtual void Link()
        {
            onConsole?.Invoke($"{GetType()}.Link: {Device.Name}");
        }

        //  the host reaches the extension's configuration through this controller

        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc apply)
        {
            onConsole?.Invoke($"{GetType()}.establishAttributes: {Device.Name}");
            // Replaces any controller the owner held; apply is the callback the host's
            // configuration steps run through.
            Owner.ConfigurationController = new DelegateDataDrivenConfigurationController(new DataDrivenConfigurationArgs(), apply, null, null);
        }

        public void establishProperties()
        {
            // These keys are set without raising "state", and update never compares them, so they
            // stay until written again.
            Owner.State["manufacturer"] = Device.Manufacturer;
            Owner.State["model"] = Device.Model;
            Owner.State["firmware"] = Device.FirmwareVersion;
        }

        public void RetrieveAttributes()
        {
            onConsole?.Invoke($"{GetType()}.RetrieveAttributes: {Device.Name}");
        }

        public virtual void establishActions()
        {
            onConsole?.Invoke($"{GetType()}.establishActions: {Device.Name}");
        }

        //  a command from the host, and the state it leaves

        protected void command(string name, Action<string> action)
        {
            // Registering a name again replaces the earlier handler, so running establishActions
            // twice leaves one handler per name. If action throws, update is skipped and the
            // exception reaches the caller.
            Owner.Commands[name] = v =>
            {
                action(v);
                update();
            };
        }

        public virtual void establishEvents()
        {
            onConsole?.Invoke($"{GetType()}.establishEvents: {Device.Name}");
        }

        public void handleInitialization()
        {
            Device.isInitialized = true;
            update();
        }

        //  state to the host, when it changed

        public virtual void update()
        {
            // The full state is built anew each time; keys that fill stops writing stay in
            // Owner.State with their last value.
            var state = new Dictionary<string, string> { ["name"] = Device.Name, ["online"] = Device.isAvailable.ToString() };
            fill(state);
            var changed = false;
            foreach (var pair in state)
            {
                if (!Owner.State.TryGetValue(pair.Key, out var was) || was != pair.Value)
                {
                    Owner.State[pair.Key] = pair.Value;
                    changed = true;
                }
            }
            // One raise covers all changed keys: if only "on" moved from True to False, that one
            // key is written and "state" is raised once; with nothing changed, there is no raise.
            if (changed)
            {
                Owner.raise("state");
            }
        }

        protected virtual void fill(IDictionary<string, string> state)
        {
        }

        public void updateUI() => update();

        public void updateUIInitialize() => update();

        public virtual void Dispose()
        {
            onConsole?.Invoke($"{GetType()}.Dispose: {Device.Name}");
            Owner.Commands.Clear();
        }
    }
}
