// Stand-in for Crestron Home, the host program that loads the driver: it does with the driver what the host does
// and no more. Lines from standard input:
//   apply KEY=VALUE          apply one configuration value (e.g. LinkIP=127.0.0.1:8443) and show the errors
//   list                     the paired devices with their state and commands
//   send N COMMAND [VALUE]   send device N (its number in the list) a command: on, off, level 50, color 120,100,
//                            temperature 3000, press
//   quit                     dispose the driver
// The values applied and the values the driver stores (LinkKeys) are kept in a file and applied again at the next start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using Newtonsoft.Json;

using SOLNOTEC.SDK.Platform.Interfaces;

using HuePlatform = SOLNOTEC.SDK.Hue.Platform.Platform;
using Action = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace CrestronHome
{
    public static class Program
    {
        static readonly object output = new object();

        static void Show(string s)
        {
            lock (output)
            {
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {s}");
            }
        }

        static void ShowErrors(string what, ConfigurationItemErrors errors)
        {
            Show(errors == null || errors.Count == 0 ? $"{what}: OK" : $"{what}: " + string.Join("; ", errors.Select(e => $"{e.Key}: {e.Value}")));
        }

        public static void Main(string[] args)
        {
            var file = args.SkipWhile(a => a != "--state").Skip(1).FirstOrDefault() ?? "crestronhome.saved.json";
            var platform = new HuePlatform(new DriverControllerCreationArgs { Debug = args.Contains("--debug") }, new DriverImplementationResources { Log = Show });
            var controller = platform.ConfigurationController;

            void save() => File.WriteAllText(file, JsonConvert.SerializeObject(controller.Values.Where(v => v.Value.HasValue).ToDictionary(v => v.Key, v => v.Value.Value.Value)));

            controller.onStored = (id, value) =>
            {
                Show($"stored: {id}");
                save();
            };
            platform.onPaired = extension =>
            {
                Show($"paired: {extension.Name} ({extension.UxCategory})");
                extension.onEvent = (e, name) => Show(name == "state" ? $"[{e.Name}] {string.Join(", ", e.State.OrderBy(s => s.Key).Select(s => $"{s.Key}={s.Value}"))}" : $"[{e.Name}] {name}");
                ShowErrors($"[{extension.Name}] configured", extension.ConfigurationController.Apply(Action.RunStep, "Device", null));
            };

            if (File.Exists(file))
            {
                var saved = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file));
                ShowErrors("restored", controller.Apply(Action.RunStep, "Steps", saved.ToDictionary(v => v.Key, v => (DriverEntityValue?)new DriverEntityValue(v.Value))));
            }

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var words = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
                List<IPlatformExtension> devices = platform.Paired.OrderBy(d => d.Name).ToList();
                try
                {
                    switch (words.FirstOrDefault())
                    {
                        case "apply":
                            var pair = line.Trim().Substring(5).Trim().Split('=', 2);
                            var values = new Dictionary<string, DriverEntityValue?> { [pair[0].Trim()] = new DriverEntityValue(pair.Length > 1 ? pair[1].Trim() : string.Empty) };
                            ShowErrors("applied", controller.Apply(Action.RunStep, "Steps", values));
                            save();
                            break;
                        case "list":
                            for (var i = 0; i < devices.Count; i++)
                            {
                                var d = devices[i];
                                Show($"{i + 1}. {d.Name} ({d.UxCategory}) {string.Join(", ", d.State.OrderBy(s => s.Key).Select(s => $"{s.Key}={s.Value}"))} | commands: {string.Join(" ", d.Commands.Keys.OrderBy(k => k))}");
                            }
                            break;
                        case "send":
                            var device = devices[int.Parse(words[1]) - 1];
                            device.Commands[words[2]](words.Length > 3 ? words[3] : string.Empty);
                            break;
                        default:
                            Show("apply KEY=VALUE | list | send N COMMAND [VALUE] | quit");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Show($"error: {ex.Message}");
                }
            }
            platform.Dispose();
        }
    }
}
