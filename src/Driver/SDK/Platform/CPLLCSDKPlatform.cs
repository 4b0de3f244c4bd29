/*
 * Keeps a platform's paired devices by ID, announces newly paired ones to the host in batches,
 * retries linking on a one-shot timer and gathers per-item configuration errors. Subclasses call
 * filterPairedDevice for each device found and establishPairedDevice for new ones, then onEnd to
 * announce them. A configuration apply can swap relays between outlet and light by pairing them
 * again. The paired dictionary, the fresh list and the timer share one lock; the error dictionary
 * has its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
    //  base of a platform driver: its configuration, its paired devices and what the host hears of them

    public class CPLLCSDKPlatform : IDisposable
    {
        public Action<string> onConsole;

        //  the host hears each device paired

        public Action<IPlatformExtension> onPaired;

        //  the long break before a failed link is tried again

        public int linkSeconds = 60;

        protected readonly string EX;
        protected readonly string C;
        protected CPLLCIO IO;

        private readonly DriverImplementationResources resources;
        /// <summary>
        /// Keyed by device ID, so there is one extension per ID; fresh holds extensions established
        /// since the last onEnd.
        /// </summary>
        private readonly Dictionary<string, CPLLCSDKPlatformExtension> paired = new Dictionary<string, CPLLCSDKPlatformExtension>();
        private readonly List<CPLLCSDKPlatformExtension> fresh = new List<CPLLCSDKPlatformExtension>();
        private readonly Dictionary<string, string> eDict = new Dictionary<string, string>();
        private Timer linkTimer;
        /// <summary>
        /// Volatile and checked under the lock in linkAgain, so no timer armed there outlives
        /// Dispose.
        /// </summary>
        private volatile bool disposed;

        public CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice settings, string module, string space)
        {
            this.resources = resources;
            isTesting = args?.Debug ?? false;
            EX = module;
            C = space;
            handleDebug();
            onConsole?.Invoke($"{GetType()}: {settings.Name}");
        }

        public bool isTesting { get; }
        public DataDrivenConfigurationController ConfigurationController { get; protected set; }

        public List<IPlatformExtension> Paired
        {
            get
            {
                lock (paired)
                {
                    return paired.Values.Cast<IPlatformExtension>().ToList();
                }
            }
        }

        //  console and errors

        protected virtual void handleDebug()
        {
            // Console output is on only in testing. This runs from the constructor, so an override
            // runs before a derived constructor's body.
            onConsole = isTesting ? toConsole : (Action<string>)null;
        }

        public void toConsole(string s) => resources?.Log?.Invoke(s);

        /// <summary>
        /// No separator is added: s "link: " with message "timeout" logs "EXCEPTION: link:
        /// timeout".
        /// </summary>
        public void onException(string s, Exception ex) => toConsole($"EXCEPTION: {s}{ex.Message}");

        public void onError(string s) => toConsole($"ERROR: {s}");

        //  configuration

        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            // Errors from the previous apply are dropped before the new values merge.
            lock (eDict)
            {
                eDict.Clear();
            }
            IO.apply(values);

            //  outlets picked or unpicked as lights are paired again

            IO.Lights.Clear();
            List<CPLLCSDKPlatformExtension> repair;
            lock (paired)
            {
                // The snapshot is taken under the lock, so the loop below can change paired.
                repair = paired.Values.Where(e => e is CPLLCSDKPairedOutlet || e.Device is SOLNOTECRelayAsLight).ToList();
            }
            foreach (var extension in repair)
            {
                var relay = extension.Device as SOLNOTECRelayDevice ?? ((SOLNOTECRelayAsLight)extension.Device).Relay;
                // Skips relays already shown the way AsLights asks: picked and already a light, or
                // unpicked and already an outlet.
                if (IO.isLight(relay) == extension.Device is SOLNOTECRelayAsLight)
                {
                    continue;
                }
                // Entering ID "7" for a paired outlet pairs it again: the outlet is removed and
                // disposed, then filterPairedDevice finds no entry, sees it picked and builds a
                // light. Clearing "7" builds an outlet again the same way.
                IO.Lights.Add(relay.ID);
                lock (paired)
                {
                    paired.Remove(relay.ID);
                }
                extension.raise("removed");
                extension.Dispose();
                if (!filterPairedDevice(relay))
                {
                    var outlet = new CPLLCSDKPairedOutlet(this, relay, isTesting);
                    establishPairedDevice(outlet, relay, outlet.UxCategory);
                }
            }
            // New extensions are announced only when something was paired again; this base apply
            // always reports no errors.
            if (IO.Lights.Count > 0)
            {
                onEnd();
            }
            return null;
        }

        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            lock (eDict)
            {
                return errorsOf(eDict);
            }
        }

        //  the field errors gathered, or none

        internal static ConfigurationItemErrors errorsOf(Dictionary<string, string> gathered)
        {
            // An empty set returns null, the no-error answer.
            if (gathered.Count == 0)
            {
                return null;
            }
            var errors = new ConfigurationItemErrors();
            foreach (var pair in gathered)
            {
                errors[pair.Key] = pair.Value;
            }
            return errors;
        }

        protected void noAnswer(string item, string msg)
        {
            onConsole?.Invoke($"{GetType()}.noAnswer: {item}: {msg}");
            lock (eDict)
            {
                // Messages for one item join with a space: "timeout" then "refused" gives "timeout
                // refused".
                eDict[item] = eDict.TryGetValue(item, out var was) ? $"{was} {msg}" : msg;
            }
        }

        protected void invalidIPAddress()
        {
            lock (eDict)
            {
                // Needs errorsOn first: the item's text is put before its current value, and a
                // null errorItem can't be a dictionary key.
                eDict[IO.errorItem] = IO.errorText + IO.getString(IO.errorItem);
            }
        }

        //  linking

        protected void linkAgain(Action action)
        {
            onConsole?.Invoke($"{GetType()}.linkAgain: in {linkSeconds} s");
            lock (paired)
            {
                if (disposed)
                {
                    return;
                }
                // Any pending retry is replaced, so at most one is armed; it fires once, after
                // linkSeconds * 1000 ms (60000 by default), on a thread-pool thread.
                linkTimer?.Dispose();
                linkTimer = new Timer(_ => action(), null, linkSeconds * 1000, Timeout.Infinite);
            }
        }

        protected void linkDone()
        {
            onConsole?.Invoke($"{GetType()}.linkDone");
            lock (paired)
            {
                linkTimer?.Dispose();
                linkTimer = null;
            }
        }

        //  paired devices

        protected bool filterPairedDevice(SOLNOTECBaseDevice device)
        {
            CPLLCSDKPlatformExtension extension;
            lock (paired)
            {
                paired.TryGetValue(device.ID, out extension);
            }
            if (extension != null)
            {
                // A known ID only updates its extension. A relay shown as a light is wrapped again
                // so the extension keeps a light, and that device must then be a relay.
                extension.updateDevice(extension.Device is SOLNOTECRelayAsLight ? new SOLNOTECRelayAsLight((SOLNOTECRelayDevice)device) : device);
                return true;
            }
            // Reached only for unknown IDs, so an outlet already paired is not turned into a light
            // here; that happens in ApplyConfigurationItems.
            if (device is SOLNOTECRelayDevice relay && IO.isLight(relay))
            {
                var light = new CPLLCSDKPairedLight(this, new SOLNOTECRelayAsLight(relay), isTesting);
                establishPairedDevice(light, light.Pairing, light.UxCategory);
                return true;
            }
            // False tells the caller to build its own extension.
            return false;
        }

        protected void establishPairedDevice(IPlatformExtension extension, SOLNOTECBaseDevice device, Definitions.DeviceUxCategory category)
        {
            onConsole?.Invoke($"{GetType()}.establishPairedDevice: {device.ID} -> {device.Name} ({category})");
            var e = (CPLLCSDKPlatformExtension)extension;
            lock (paired)
            {
                // An entry with the same ID is replaced; Link runs outside the lock.
                paired[device.ID] = e;
                fresh.Add(e);
            }
            e.Link();
        }

        //  the host hears the devices paired since

        public void onEnd()
        {
            List<CPLLCSDKPlatformExtension> added;
            lock (paired)
            {
                // Copied and cleared under the lock, so each extension is announced once and
                // handlers run with no lock held.
                added = fresh.ToList();
                fresh.Clear();
            }
            foreach (var extension in added)
            {
                onPaired?.Invoke(extension);
            }
        }

        protected void onUpdate(SOLNOTECBaseDevice device)
        {
            CPLLCSDKPlatformExtension extension;
            lock (paired)
            {
                paired.TryGetValue(device.ID, out extension);
            }
            extension?.Update();
            extension?.onUpdate();
        }

        public virtual void Dispose()
        {
            onConsole?.Invoke($"{GetType()}.Dispose");
            // Set before linkDone, so a linkAgain racing with Dispose either returns or has its
            // timer stopped. Extensions are disposed from the Paired snapshot.
            disposed = true;
            linkDone();
            foreach (var extension in Paired)
            {
                extension.Dispose();
            }
        }
    }
}
