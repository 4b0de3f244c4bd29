// Stand-in for the Crestron Home Device Drivers SDK (Crestron.DeviceDrivers.*): the host's types that the driver
// imports, as plain as the driver's code lets run. Not Crestron's code; written from the driver's calls.
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    // One configuration value, as the host hands it over.
    public struct DriverEntityValue
    {
        public DriverEntityValue(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString() => Value;
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    // Item id -> message, shown by the host at that item.
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverControllerCreationArgs
    {
        // The host runs the driver with its debug console on.
        public bool Debug { get; set; }
    }

    public class DriverImplementationResources
    {
        // The host's log, where a driver writes its console, errors and exceptions.
        public Action<string> Log { get; set; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class ConfigurationItem
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string StepId { get; set; }
        public DriverEntityValue? Value { get; set; }
    }

    public class ConfigurationDefinition
    {
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
    }

    public class DataDrivenConfigurationArgs
    {
        public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
    }

    // The host's side of a driver's configuration: the host applies values, the driver answers with its errors;
    // a value the driver stores is kept and handed back with later applies.
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            RunStep,
            JumpToStep
        }

        private readonly Dictionary<string, DriverEntityValue?> kept = new Dictionary<string, DriverEntityValue?>();

        protected DataDrivenConfigurationController(DataDrivenConfigurationArgs args)
        {
            Args = args;
            foreach (var item in args?.Definition.Items ?? new List<ConfigurationItem>())
            {
                kept[item.Id] = item.Value;
            }
        }

        public DataDrivenConfigurationArgs Args { get; }

        // The host hears each value the driver stores (to keep it across restarts).
        public Action<string, DriverEntityValue?> onStored { get; set; }

        public IDictionary<string, DriverEntityValue?> Values
        {
            get
            {
                lock (kept)
                {
                    return new Dictionary<string, DriverEntityValue?>(kept);
                }
            }
        }

        public ConfigurationItemErrors Apply(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            lock (kept)
            {
                foreach (var pair in values ?? new Dictionary<string, DriverEntityValue?>())
                {
                    kept[pair.Key] = pair.Value;
                }
            }
            return OnApply(action, stepId, Values);
        }

        public void StoreValue(string id, DriverEntityValue? value)
        {
            lock (kept)
            {
                kept[id] = value;
            }
            onStored?.Invoke(id, value);
        }

        protected abstract ConfigurationItemErrors OnApply(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyConfigurationItemValuesFunc apply;

        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationArgs args, ApplyConfigurationItemValuesFunc apply, object validate, object cancel)
            : base(args)
        {
            this.apply = apply;
        }

        protected override ConfigurationItemErrors OnApply(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return apply?.Invoke(action, stepId, values);
        }
    }
}
