/*
 * Hosts one driver Platform against an in-process HueBridgeServer on the loopback address and
 * gives the tests their helpers. The constructor makes the bridge and optionally starts it. It
 * then calls Restart, which builds a fresh Platform and wires its storage and pairing callbacks
 * into Saved and Events. Tests apply configuration through Apply and link with Link. They then
 * read and command paired devices by name through Device, State and Send, and poll with Until for
 * results that arrive asynchronously. Dispose tears down the Platform before the bridge.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using HueBridgeStandIn;

using SOLNOTEC.SDK.Hue.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLNOTEC.Tests
{
    // Does with the driver what Crestron Home does, against a bridge stand-in on 127.0.0.1.
    public sealed class Host : IDisposable
    {
        public readonly HueBridgeServer Bridge;
        public readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();
        public readonly ConcurrentDictionary<string, string> Saved = new ConcurrentDictionary<string, string>();
        public Platform Platform;

        public Host(bool start = true, bool advertise = false)
        {
            // A bridge that is not started yet gets a free port picked now, so LinkIP is already a
            // concrete address before Start is called. A started bridge is given port 0.
            Bridge = new HueBridgeServer(start ? 0 : FreePort());
            if (start)
            {
                Bridge.Start(advertise);
            }
            Restart();
        }

        public string LinkIP => $"127.0.0.1:{Bridge.Port}";

        /// <summary>
        /// Binds a listener to loopback port 0 so the OS assigns an unused port, reads that port
        /// back, then releases it.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Restart()
        {
            // Any previous Platform is disposed first. Saved and Events are kept, so a test can
            // apply stored keys again after a restart.
            Platform?.Dispose();
            Platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
            Platform.linkSeconds = 1;
            // Every stored configuration value is recorded by id, with a null value kept as a null
            // entry, so tests can read items such as LinkKeys back.
            Platform.ConfigurationController.onStored = (id, v) => Saved[id] = v?.Value;
            // Each device the Platform pairs gets its events queued as "device name: event name"
            // and has its Device configuration step run.
            Platform.onPaired = e =>
            {
                e.onEvent = (x, name) => Events.Enqueue($"{x.Name}: {name}");
                e.ConfigurationController.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.RunStep, "Device", null);
            };
        }

        /// <summary>
        /// Runs the Steps step with each key/value pair wrapped in a DriverEntityValue and returns
        /// its errors. The tests treat null as success. A key given twice makes ToDictionary throw.
        /// </summary>
        public ConfigurationItemErrors Apply(params (string key, string value)[] values)
        {
            return Platform.ConfigurationController.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.RunStep, "Steps",
                values.ToDictionary(v => v.key, v => (DriverEntityValue?)new DriverEntityValue(v.value)));
        }

        // Press the bridge's link button and link it by address.
        public void Link()
        {
            Bridge.PressLinkButton();
            // Linking must report no errors, and pairing must reach the Sofa lamp within Until's
            // default ten seconds.
            Assert.Null(Apply(("LinkIP", LinkIP)));
            Assert.True(Until(() => Device("Sofa lamp") != null));
        }

        public IPlatformExtension Device(string name) => Platform.Paired.FirstOrDefault(d => d.Name == name);

        /// <summary>
        /// Returns null when the device is not paired or lacks the key. The comparison with true
        /// turns the null from a missing device into false.
        /// </summary>
        public string State(string name, string key) => Device(name)?.State.TryGetValue(key, out var v) == true ? v : null;

        /// <summary>
        /// Throws if the device is not paired or has no such command.
        /// </summary>
        public void Send(string name, string command, string value = "") => Device(name).Commands[command](value);

        /// <summary>
        /// Checks the condition first, then every 100 ms. It returns false only once the deadline
        /// has passed, so even a zero timeout checks the condition once.
        /// </summary>
        public static bool Until(Func<bool> condition, int seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            // The Platform is disposed before the bridge it talks to.
            Platform.Dispose();
            Bridge.Dispose();
        }
    }
}
