/*
 * Base class for one device paired to a platform: it is both the entity the host sees and the
 * owner of an SDK device, and it offers empty virtual hooks for subclasses to override. Logging,
 * exception reports and end handling go to the owning platform. Events reach the host through
 * onEvent, with Entity as the sender. Dispose only logs and runs whatever action disposeWrapper
 * holds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
    //  one paired device of a platform: the entity the host sees, and the owner of its sdk device

    public class CPLLCSDKPlatformExtension : IPlatformExtension, ICPLLCOwner
    {
        /// <summary>
        /// isTesting and onConsole are copied from the owner once, here, so changing them on the
        /// platform later does not reach this instance.
        /// </summary>
        public CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id)
        {
            Platform = owner;
            ID = id;
            // Both start as this instance; a subclass can replace them through their protected
            // setters, and raise then sends the new Entity.
            Base = this;
            Entity = this;
            isTesting = owner.isTesting;
            onConsole = owner.onConsole;
        }

        public Action<string> onConsole;

        protected Action disposeWrapper;
        protected string _module = string.Empty;
        protected string _name = string.Empty;
        /// <summary>
        /// Error entries collected while configuration items are applied;
        /// handleApplyConfigurationItemsReturn passes them to the platform to build the returned
        /// errors.
        /// </summary>
        protected readonly Dictionary<string, string> eDict = new Dictionary<string, string>();

        public CPLLCSDKPlatform Platform { get; }
        public string ID { get; }
        public string Name => _name;
        public string Program => _module;
        public bool isTesting { get; protected set; }
        public ICPLLCOwner Base { get; protected set; }
        public IPlatformExtension Entity { get; protected set; }
        public SOLNOTECBaseDevice Device { get; protected set; }
        public CPLLCSettings Settings { get; } = new CPLLCSettings();
        public Definitions.DeviceUxCategory UxCategory { get; protected set; }

        //  the host's side

        public DataDrivenConfigurationController ConfigurationController { get; set; }
        /// <summary>
        /// Concurrent dictionaries, so the host and the driver can read and write commands and
        /// state from different threads.
        /// </summary>
        public IDictionary<string, Action<string>> Commands { get; } = new ConcurrentDictionary<string, Action<string>>();
        public IDictionary<string, string> State { get; } = new ConcurrentDictionary<string, string>();
        public Action<IPlatformExtension, string> onEvent { get; set; }

        public void raise(string name)
        {
            // The log line is written even when no one listens; if both callbacks are null, raise
            // does nothing.
            onConsole?.Invoke($"{GetType()}.raise: {_name}: {name}");
            onEvent?.Invoke(Entity, name);
        }

        protected void RaiseDefinitionChangedEvent() => raise("definition");

        public void toConsole(string s)
        {
            // Output reaches the platform only when the owner was in testing mode at construction.
            if (isTesting)
            {
                Platform.toConsole(s);
            }
        }

        public void onException(string s, Exception ex) => Platform.onException(s, ex);

        protected void onEnd() => Platform.onEnd();

        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn() => CPLLCSDKPlatform.errorsOf(eDict);

        //  overridden by the paired classes

        public virtual void updateDevice(SOLNOTECBaseDevice device)
        {
            Device = device;
        }

        public virtual void Link()
        {
        }

        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            // Overrides that call the base start with an empty error dictionary and get null back.
            eDict.Clear();
            return null;
        }

        public virtual void Update()
        {
        }

        public virtual void onInitialize()
        {
        }

        public virtual void onUpdate()
        {
        }

        public virtual void Trigger(string user)
        {
        }

        public void Dispose()
        {
            onConsole?.Invoke($"{GetType()}.Dispose: {_name}");
            // Nothing else is released here, and a second Dispose runs the wrapper again.
            disposeWrapper?.Invoke();
        }
    }
}
