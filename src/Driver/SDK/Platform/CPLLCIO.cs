/*
 * Builds a platform's configuration items step by step and keeps the values the host applied in a
 * locked dictionary. It reads them back as strings or converted types, and storeSaved writes a
 * value both locally and through the host's controller. isLight reads the AsLights item, and the
 * platform fills Lights with the outlets it re-paired on the last apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
    //  a platform's configuration items, the values the host applied, and the values it saves through the host

    public class CPLLCIO
    {
        public const string AsLights = "AsLights";

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary>
        /// Each added item takes the step set by the latest addStep; before any call, the step is
        /// empty.
        /// </summary>
        private string step = string.Empty;
        private Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>();

        public CPLLCIO(string module, string space)
        {
            Module = module;
            Namespace = space;
        }

        public string Module { get; }
        public string Namespace { get; }
        public DataDrivenConfigurationArgs Args { get; } = new DataDrivenConfigurationArgs();
        public DataDrivenConfigurationController ConfigurationController { get; set; }

        //  the item that shows the invalid addresses, and its text

        public string errorItem { get; private set; }
        public string errorText { get; private set; }

        //  paired outlets whose pick as a light the last apply changed

        public List<string> Lights { get; } = new List<string>();

        void add(string id, string label, string value = null)
        {
            onConsole?.Invoke($"{GetType()}.add: {Module}: {step}/{id}");
            Args.Definition.Items.Add(new ConfigurationItem { Id = id, Label = label, StepId = step, Value = value == null ? (DriverEntityValue?)null : new DriverEntityValue(value) });
        }

        public void addStep(string id) => step = id;

        public void addLM(string url) => add("URL", "Own path", url);

        /// <summary>
        /// Mind the order: v becomes the value and o the label.
        /// </summary>
        public void addString(string id, string v = null, string o = null) => add(id, o, v);

        /// <summary>
        /// Adds an item with no label or value; fillIn gives it its Id as label.
        /// </summary>
        public void addSaved<T>(string id) => add(id, null);

        public void addAsLights() => add(AsLights, "Show these outlets as lights, separated by ','");

        public void errorsOn(string text, string item)
        {
            errorText = text;
            errorItem = item;
        }

        public static void fillIn(List<ConfigurationItem> items)
        {
            foreach (var item in items.Where(i => string.IsNullOrEmpty(i.Label)))
            {
                item.Label = item.Id;
            }
        }

        //  values

        public void apply(IDictionary<string, DriverEntityValue?> applied)
        {
            lock (values)
            {
                // Values merge: keys absent from applied keep their old value, and a null applied
                // dictionary changes nothing.
                foreach (var pair in applied ?? new Dictionary<string, DriverEntityValue?>())
                {
                    values[pair.Key] = pair.Value;
                }
            }
        }

        public string getString(string id)
        {
            lock (values)
            {
                // A missing key and a null value both read as an empty string.
                return values.TryGetValue(id, out var v) ? v?.Value ?? string.Empty : string.Empty;
            }
        }

        public T getSaved<T>(string id, T def)
        {
            var s = getString(id);
            // An empty string returns def, so a stored empty value can't be told from none.
            // Otherwise "30" with T int gives 30, and text that can't convert throws.
            return s == string.Empty ? def : (T)Convert.ChangeType(s, typeof(T));
        }

        public void storeSaved<T>(string id, T value, DataDrivenConfigurationController controller)
        {
            onConsole?.Invoke($"{GetType()}.storeSaved: {id}");
            // A null value is stored as an empty string, which getSaved then reads as the default.
            var v = new DriverEntityValue(value?.ToString() ?? string.Empty);
            lock (values)
            {
                values[id] = v;
            }
            controller.StoreValue(id, v);
        }

        //  picked to show as a light, by id or name

        public bool isLight(SOLNOTECBaseDevice device)
        {
            // Entries split on ',' or ';' and are trimmed but compared case-sensitively: "Lamp 1;
            // 12 ,Fan" matches a device with ID "12" or name "Fan".
            return getString(AsLights).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Any(s => s == device.ID || s == device.Name);
        }
    }
}
