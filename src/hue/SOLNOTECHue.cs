/*
 * Finds Hue bridges by an mDNS browse for "_hue._tcp" and by manually entered "ip" or "ip:port"
 * hosts, pairs them through link-button presses, and hands each bridge's devices to the client
 * through onAdd. Link() is the entry point: it stores the manual entries, runs discovery, tries to
 * pair unsigned bridges, resyncs signed ones, publishes their devices, reports problems through
 * onError and then starts the 60-second check poll. Pairing usernames are kept in a map guarded by
 * sync, which the client restores through the keys property and persists from onKeys. In the
 * background, checkTick re-discovers and resyncs, and pairTick retries SignIn every 10 seconds
 * while the link window is open. refreshLock keeps these passes from running at the same time as
 * Link or SignIn.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECHue : SOLNOTECBaseActions
    {
        // mDNS service type for Hue bridges.
        public const string service = "_hue._tcp";

        // Periodic poll interval for the connectivity / reconnection check.
        public const int cCheckSeconds = 60;

        // Retry interval while bridges await the link-button press.
        public const int cPairSeconds = 10;

        // Maximum duration any bridge's link-button window stays open.
        public const int cPairMinutes = 5;

        // Fired whenever the key map changes, as a serialized string
        // persistable by the client.
        public Action<string> onKeys;

        // Set once disposed; stops all further work.
        private volatile bool disposed;

        // Discovery window (seconds).
        private int discoveryWindow = 3;

        // Guards the bridge + key collections.
        private readonly object sync = new object();

        // All discovered bridges (including ones not yet refreshed).
        private readonly List<HueBridge> tracked = new List<HueBridge>();

        // Address -> stored username map, keyed "bridgeId" first then
        // "address:port" for fresh hosts without a known id yet.
        private readonly Dictionary<string, string> keyMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Valid manual entries ("ip" or "ip:port") passed to Link().
        private List<string> manualEntries = new List<string>();

        // Hosts that answered but could not be confirmed as a bridge. Surfaced in Silent.
        private readonly List<string> silentHosts = new List<string>();

        // Connectivity / reconnection check.
        private readonly SOLNOTECPolling checkPoll = new SOLNOTECPolling();

        // Link-button pairing loop.
        private readonly SOLNOTECPolling pairPoll = new SOLNOTECPolling();

        // Serializes bridge refresh against background polling callbacks.
        private readonly object refreshLock = new object();

        // UTC deadline of the link window armed by the last pairing.
        private DateTime pairDeadline = DateTime.MinValue;

        // Hue
        // ---------------------------------------------------
        public SOLNOTECHue()
        {
            // These two callbacks drive all background work: checkTick handles reconnection and
            // pairTick handles link-button retries.
            checkPoll.onTimedout = checkTick;
            pairPoll.onTimedout = pairTick;
            pairPoll.minimum = cPairSeconds;

        }
        // Hue
        // ---------------------------------------------------
        public List<HueBridge> Bridges
        {
            get
            {
                lock (sync)
                {
                    // Returns a new list copied under sync, so callers can iterate it while
                    // discovery adds bridges, and changing it does not touch tracked.
                    return tracked.ToList();
                }
            }
        }
        // Hue
        // ---------------------------------------------------
        public List<HueBridge> Unsigned
        {
            get
            {
                // Built from a fresh Bridges snapshot, so it shows the state at the moment of the
                // call, and a bridge signed afterwards still appears in the returned list.
                return Bridges.Where(b => !b.isSigned).ToList();
            }
        }
        // Hue
        // ---------------------------------------------------
        public List<string> Silent
        {
            get
            {
                lock (sync)
                {
                    return silentHosts.ToList();
                }
            }
        }
        // Hue
        // ---------------------------------------------------
        public int discoverySeconds
        {
            // The value is not checked here; discover raises it to at least 1 second when
            // browsing.
            get { return discoveryWindow; }
            set { discoveryWindow = value; }
        }

        // Hue
        // ---------------------------------------------------
        public override void Dispose()
        {
            onConsole?.Invoke("SOLNOTECHue.Dispose()");

            // Set before the polls are disposed, so a tick that is already running returns early
            // and a Link pass that is still in progress disposes its bridges instead of publishing
            // them.
            disposed = true;

            try
            {
                checkPoll.Dispose();
                pairPoll.Dispose();

                // Bridges are disposed from a snapshot; if any Dispose throws, the exception is
                // reported and the remaining bridges are skipped.
                foreach (var bridge in Bridges)
                {
                    bridge.Dispose();
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHue.Dispose()", e);
            }
        }
        // Hue
        // ---------------------------------------------------
        public void setConsole(Action<string> console)
        {
            // The console is pushed to both polls and to every bridge tracked now; bridges created
            // later by track get onConsole when they are created.
            onConsole = console;
            onConsole?.Invoke("SOLNOTECHue.setConsole()");

            checkPoll.onConsole = console;
            pairPoll.onConsole = console;

            foreach (var bridge in Bridges)
            {
                bridge.UpdateConsole(console);
            }
        }

        // Hue
        // ---------------------------------------------------
        public string keys
        {
            get
            {
                lock (sync)
                {
                    // Writes "key=value" entries joined by ';', for example
                    // "id1=user1;host:port=user2", which is the same format the setter parses.
                    return string.Join(";", keyMap.Select(p => (p.Key + "=" + p.Value)));
                }
            }
            set
            {
                lock (sync)
                {
                    // The setter replaces the whole map instead of merging; null or empty input
                    // leaves the map empty.
                    keyMap.Clear();

                    foreach (var pair in (value ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var eq = pair.IndexOf('=');

                        // Skips entries with no '=', with '=' first, or with '=' last. Only the
                        // first '=' splits an entry, so "a=b=c" stores key "a" with value "b=c".
                        // Keys are case-insensitive, so a later "A=x" overwrites "a".
                        if (eq >= 1 && eq != pair.Length - 1)
                        {
                            keyMap[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1).Trim();
                        }
                    }
                }
            }
        }
        // Hue
        // ---------------------------------------------------
        private static string keyFor(HueBridge b)
        {
            // Uses the bridge id once it is known; before that, the endpoint "address:port" is the
            // map key for a host that was paired without an id.
            if (b.BridgeId != string.Empty)
            {
                return b.BridgeId;
            }

            return string.Format("{0}:{1}", b.Address, b.Port);
        }
        // Hue
        // ---------------------------------------------------
        private string storedKey(HueBridge b)
        {
            lock (sync)
            {
                string key;

                // An empty string, not null, means no username is stored; UpdateLink callers pass
                // this value on as it is.
                return keyMap.TryGetValue(keyFor(b), out key) ? key : string.Empty;
            }
        }
        // Hue
        // ---------------------------------------------------
        internal void keyChanged(HueBridge b)
        {
            // Copies the bridge's current Key into the map under keyFor(b). An empty Key removes
            // the entry; any other Key adds it or overwrites it. onKeys then fires outside the
            // lock with the whole serialized map.
            onConsole?.Invoke(string.Format("SOLNOTECHue.keyChanged(b={0})", b));

            //
            lock (sync)
            {
                if (b.Key == string.Empty)
                {
                    keyMap.Remove(keyFor(b));
                }
                else
                {
                    keyMap[keyFor(b)] = b.Key;
                }
            }

            //
            onKeys?.Invoke(keys);

            // A non-empty key ends here. An empty key is treated as an invalid token:
            // onInvalidToken fires and pairing starts again.
            if (b.Key != string.Empty)
            {
                return;
            }

            //
            onInvalidToken?.Invoke();

            //
            lock (sync)
            {
                // Reopens the link window for 5 minutes from now and restarts the pair poll, so
                // SignIn retries every 10 seconds until a press re-pairs the bridge or the window
                // closes.
                pairDeadline = DateTime.UtcNow.AddMinutes(cPairMinutes);
            }

            pairPoll.Start(cPairSeconds);
        }
        // Hue
        // ---------------------------------------------------
        public void Link(IEnumerable<string> addresses = null)
        {
            onConsole?.Invoke("SOLNOTECHue.Link()");

            try
            {
                onBegin?.Invoke();

                //
                if (disposed)
                {
                    return;
                }

                // A null list becomes empty; entries are trimmed, blanks are dropped, and exact
                // duplicates are removed (the comparison is case-sensitive).
                var targets = (addresses ?? new string[0])
                    .Select(a => (a ?? string.Empty).Trim())
                    .Where(a => a != string.Empty)
                    .Distinct()
                    .ToList();

                // Each invalid entry is logged and raises onInvalidIP once, but the link still
                // goes ahead with the valid entries.
                foreach (var invalid in targets.Where(a => !isValidEntry(a)))
                {
                    onConsole?.Invoke("SOLNOTECHue.Link() --> Invalid IP entry=" + invalid + " (skipping)");
                    onInvalidIP?.Invoke();
                }

                lock (sync)
                {
                    // Replaces the earlier list, so calling Link() with no addresses drops
                    // previously entered manual hosts from later discovery runs.
                    manualEntries = targets.Where(isValidEntry).ToList();
                }

                //
                lock (refreshLock)
                {
                    // refreshLock keeps checkTick and pairTick's SignIn from running discovery or
                    // pairing at the same time as this pass.
                    discover();

                    foreach (var bridge in Unsigned)
                    {
                        // Each unsigned bridge gets one Pair attempt; on success keyChanged stores
                        // its username. Bridges that fail are left to the pair poll that report
                        // starts.
                        if (!bridge.Pair())
                        {
                            continue;
                        }

                        keyChanged(bridge);
                    }

                    // Bridges is read again here, so bridges that were just paired above are also
                    // resynced if they aren't listening.
                    foreach (var bridge in Bridges.Where(b => b.isSigned))
                    {
                        if (bridge.isListening)
                        {
                            continue;
                        }

                        bridge.Resync();
                    }
                }

                // If Dispose ran during the pass, the bridges tracked in the meantime are
                // disposed, and nothing is published or started.
                if (disposed)
                {
                    foreach (var bridge in Bridges)
                    {
                        bridge.Dispose();
                    }

                    return;
                }

                //
                foreach (var bridge in Bridges)
                {
                    // Every tracked bridge is published, signed or not.
                    publish(bridge);
                }

                //
                lock (sync)
                {
                    // Opens the 5-minute link window that pairTick checks before each SignIn
                    // retry.
                    pairDeadline = DateTime.UtcNow.AddMinutes(cPairMinutes);
                }

                //
                isLinked = true;
                // Here "online" means at least one signed bridge; checkTick later uses the
                // bridges' own isOnline flags instead.
                isOnline = Bridges.Any(b => b.isSigned);

                // report raises onError for unconfirmed hosts, for no bridges, or for bridges
                // waiting for a press, and then starts or stops the pair poll.
                report();

                //
                checkPoll.Start(cCheckSeconds);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHue.Link()", e);
            }
            finally
            {
                onEnd?.Invoke();
            }
        }
        // Hue
        // ---------------------------------------------------
        public List<HueBridge> SignIn()
        {
            onConsole?.Invoke("SOLNOTECHue.SignIn()");

            try
            {
                // After Dispose, this returns the current unsigned bridges without trying to pair
                // them.
                if (disposed)
                {
                    return Unsigned;
                }

                var pressed = new List<HueBridge>();

                lock (refreshLock)
                {
                    // Each bridge whose Pair succeeds has its key stored, is resynced if it isn't
                    // listening, and is collected so it can be published after refreshLock is
                    // released.
                    foreach (var bridge in Unsigned)
                    {
                        if (!bridge.Pair())
                        {
                            continue;
                        }

                        keyChanged(bridge);

                        if (!bridge.isListening)
                        {
                            bridge.Resync();
                        }

                        pressed.Add(bridge);
                    }
                }

                foreach (var bridge in pressed)
                {
                    publish(bridge);
                }

                // isOnline is only updated when no exception escaped. In every case the return
                // value is the list of bridges still waiting for a press, which is empty when all
                // are signed.
                isOnline = Bridges.Any(b => b.isSigned);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHue.SignIn()", e);
            }

            return Unsigned;
        }
        // Hue
        // ---------------------------------------------------
        // Body for onError when something pressable is waiting: a companion button prompt listing the press subjects plus the link-window note.
        public string pressText(IEnumerable<HueBridge> bridges)
        {
            // For example, bridges named A and B give the subject "'A', 'B'".
            var subject = string.Join(", ", bridges.Select(b => "'" + b.Name + "'"));

            return "Press the link button on " + subject + " and click OK to sign in. " +
                "Press and release, do not hold: holding for ten seconds wipes all bridge authorizations. " +
                "The link window lasts " + cPairMinutes + " minutes.";
        }
        // Hue
        // ---------------------------------------------------
        private void report()
        {
            onConsole?.Invoke("SOLNOTECHue.report()");

            // Each snapshot is taken once, so the messages and the poll decision below use the
            // same counts.
            var all = Bridges;
            var pressable = Unsigned;
            var silent = Silent;

            if (silent.Count > 0)
            {
                onError?.Invoke("Hue --> Responded with no JSON (API disabled or firmware too old?): " + string.Join(", ", silent));
            }

            // The messages can combine: silent hosts are reported together with either the
            // no-bridges message or the press prompt. When bridges exist and all are signed, only
            // the silent message can appear.
            if (all.Count == 0)
            {
                onError?.Invoke("Hue --> No bridges discovered. Try manual IP entry.");
            }
            else if (pressable.Count > 0)
            {
                onError?.Invoke("Hue --> " + pressText(pressable));
            }

            // Pair polling follows the unsigned count, so it stops once every bridge is signed or
            // no bridge is tracked.
            if (pressable.Count > 0)
            {
                pairPoll.Start(cPairSeconds);
            }
            else
            {
                pairPoll.Stop();
            }
        }
        // Hue
        // ---------------------------------------------------
        private void discover()
        {
            onConsole?.Invoke("SOLNOTECHue.discover()");

            try
            {
                // The browser is disposed right after Browse. If anything throws, the exception is
                // reported, and the bridges tracked before that point stay tracked.
                var finds = new SOLNOTECMdns();

                finds.onConsole = onConsole;
                finds.onException = onException;

                List<SOLNOTECMdnsService> results;

                using (finds)
                {
                    results = finds.Browse(service, Math.Max(1, discoverySeconds));
                }

                foreach (var result in results)
                {
                    string id;
                    string summary;

                    // The TXT value "id" becomes the bridge id and "bridgeid" is passed on as the
                    // summary. A missing value comes back as null and becomes an empty string; a
                    // port of 0 or less falls back to HueBridge.defaultPort.
                    result.Txt.TryGetValue("id", out id);
                    result.Txt.TryGetValue("bridgeid", out summary);

                    track(id ?? string.Empty, result.Address ?? string.Empty, result.Port > 0 ? result.Port : HueBridge.defaultPort, result.Name ?? string.Empty, summary ?? string.Empty);
                }

                // Hosts added via Link(addresses).
                List<string> manual;

                lock (sync)
                {
                    // The list is copied under sync, so track can run without holding the lock.
                    manual = manualEntries.ToList();
                    silentHosts.Clear();
                }

                foreach (var entry in manual)
                {
                    // isValidEntry has already limited entries to one ':'. "host:8080" gives port
                    // 8080; a failed parse leaves port at 0, which then falls back to the default.
                    var parts = entry.Split(new[] { ':' });
                    var port = HueBridge.defaultPort;

                    if (parts.Length > 1)
                    {
                        int.TryParse(parts[1], out port);
                    }

                    track(string.Empty, parts[0], port > 0 ? port : HueBridge.defaultPort, string.Empty, string.Empty);
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHue.discover()", e);
            }
        }
        // Hue
        // ---------------------------------------------------
        private void track(string id, string address, int port, string name, string summary)
        {
            onConsole?.Invoke(string.Format("SOLNOTECHue.track(id={0},address={1},port={2},name={3},summary={4})", id, address, port, name, summary));

            // Results without an address are ignored.
            if (address == string.Empty)
            {
                return;
            }

            // Ids are compared after trimming and lower-casing, so the mDNS form and the stored
            // form line up.
            id = (id ?? string.Empty).Trim().ToLowerInvariant();

            // match by id first; fall back to address:port.
            HueBridge existing;

            lock (sync)
            {
                // A match on id wins; otherwise a bridge at the same address and port counts as
                // the same bridge.
                existing = tracked.FirstOrDefault(b => b.BridgeId == id) ?? tracked.FirstOrDefault(b => b.Address == address && b.Port == port);
            }

            // A bridge that is already known gets its id, address and port updated and, if still
            // unsigned, is offered any stored username; no new bridge is created.
            if (existing != null)
            {
                existing.UpdateAddress(id, address, port);

                if (!existing.isSigned)
                {
                    existing.UpdateLink(storedKey(existing));
                }

                return;
            }

            var bridge = new HueBridge(this, id, address, port, name, summary);

            bridge.UpdateConsole(onConsole);

            // Verify runs outside sync, so tracked can change while it runs; that is why the id is
            // checked again below.
            var verified = bridge.Verify();

            HueBridge updated = null;
            bool invalid;

            lock (sync)
            {
                // A host goes to Silent only when it fails Verify and has no id. A host with an id
                // is tracked even if Verify failed.
                invalid = !verified && bridge.BridgeId == string.Empty;

                // Unconfirmed host without an id: surface it through Silent instead of tracking it.
                if (invalid)
                {
                    // The default port is left out of the listed text, which matches the plain
                    // "ip" form of a manual entry.
                    silentHosts.Add(port == HueBridge.defaultPort ? address : string.Format("{0}:{1}", address, port));
                }
                else
                {
                    // Another pass may have added a bridge with the same id while Verify ran. If
                    // so, this instance is discarded; after Dispose, it is never added.
                    updated = tracked.FirstOrDefault(b => b.BridgeId == bridge.BridgeId);

                    if (updated == null && !disposed)
                    {
                        tracked.Add(bridge);
                    }
                }
            }

            if (invalid || updated != null || disposed)
            {
                // Runs for a Silent host, a duplicate id, or after Dispose; the new instance is
                // always disposed, and a duplicate's details are moved onto the existing bridge.
                onConsole?.Invoke(string.Format("SOLNOTECHue.track() --> Closing {0}:{1} (invalid or duplicate)", address, port, invalid ? "Invalid" : "Log a support ticket and include the full console log"));

                bridge.Dispose();

                if (updated != null)
                {
                    updated.UpdateAddress(bridge.BridgeId, address, port);

                    if (!updated.isSigned)
                    {
                        updated.UpdateLink(storedKey(updated));
                    }
                }
            }
            else
            {
                // Only a newly tracked bridge gets here. It receives the username stored for its
                // id or endpoint, or an empty string if there is none.
                bridge.UpdateLink(storedKey(bridge));
            }
        }
        // Hue
        // ---------------------------------------------------
        // Accepts "ip" or "ip:port".
        private static bool isValidEntry(string entry)
        {
            // An IPv6 literal contains ':' and so splits into more than two parts and is rejected.
            // A port of 0, a port above 65535, or a port that isn't a number is also rejected.
            var parts = (entry ?? string.Empty).Split(new[] { ':' });

            int port;
            IPAddress ip;

            if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out ip))
            {
                return false;
            }

            return parts.Length == 1 || (int.TryParse(parts[1], out port) && port > 0 && port < 65536);
        }
        // Hue
        // ---------------------------------------------------
        public void Refresh()
        {
            onConsole?.Invoke("SOLNOTECHue.Refresh()");

            // Asks the check poll to run now instead of calling checkTick directly.
            checkPoll.PollNow();
        }
        // Hue
        // ---------------------------------------------------
        private void checkTick()
        {
            onConsole?.Invoke("SOLNOTECHue.checkTick()");

            try
            {
                if (disposed)
                {
                    return;
                }

                List<HueBridge> live;

                // Discovery runs again only when no bridge is tracked, any bridge reports offline,
                // or hasPending finds an unconfirmed host or a stored key that no bridge matches.
                lock (refreshLock)
                {
                    // periodically re-run discovery so new bridges and
                    // address changes are picked up.
                    if (Bridges.Count == 0 || Bridges.Any(b => !b.isOnline) || hasPending())
                    {
                        discover();
                    }

                    // Only signed bridges are resynced and published, while isOnline counts any
                    // bridge, signed or not, that reports online.
                    live = Bridges.Where(b => b.isSigned).ToList();

                    foreach (var bridge in live)
                    {
                        bridge.Resync();
                    }

                    isOnline = Bridges.Any(b => b.isOnline);
                }

                // Publishing happens after refreshLock is released, so onAdd handlers run outside
                // the lock.
                foreach (var bridge in live)
                {
                    publish(bridge);
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHue.checkTick()", e);
            }
        }
        // Hue
        // ---------------------------------------------------
        // True when there is something new to discover - a host not
        // confirmed as a bridge yet, or a key that matches no bridge.
        private bool hasPending()
        {
            lock (sync)
            {
                // isUnmatched reads tracked and keyMap, so it needs sync to be held, as it is
                // here.
                return silentHosts.Count > 0 || keyMap.Keys.Any(isUnmatched);
            }
        }
        // Hue
        // ---------------------------------------------------
        private bool isUnmatched(string k)
        {
            // A map entry is matched when some tracked bridge holds the same username and its id
            // or "address:port" equals the entry's key. With no tracked bridges, every entry is
            // unmatched.
            return tracked.All(b => !(b.Key == keyMap[k] && (k == b.BridgeId || k == string.Format("{0}:{1}", b.Address, b.Port))));
        }
        // Hue
        // ---------------------------------------------------
        private void pairTick()
        {
            onConsole?.Invoke("SOLNOTECHue.pairTick()");

            try
            {
                if (disposed)
                {
                    return;
                }

                bool expired;

                lock (sync)
                {
                    // The deadline is read under sync because Link and keyChanged write it under
                    // the same lock.
                    expired = System.DateTime.UtcNow >= pairDeadline;
                }

                // Before the deadline, each tick runs a full SignIn pass; after it, no pairing is
                // attempted.
                if (!expired)
                {
                    SignIn();
                }

                // stop when the window expired or every bridge is
                // signed; bridges that never saw a press wait for Link().
                if (expired || Unsigned.Count == 0)
                {
                    pairPoll.Stop();
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHue.pairTick()", e);
            }
        }
        // Hue
        // ---------------------------------------------------
        // Prefixes an id with the bridge name when more than one bridge is tracked.
        internal string prefixed(HueBridge b, string id)
        {
            int count;

            lock (sync)
            {
                count = tracked.Count;
            }

            // With zero or one tracked bridge, ids are returned unchanged. With two bridges, a
            // bridge named Kitchen turns id 5 into "Kitchen", the base separator and "5", trimmed.
            if (count <= 1)
            {
                return id;
            }

            return (b.Name + SOLNOTECBaseDevice.defaultSeperator + id).Trim();
        }
        // Hue
        // ---------------------------------------------------
        internal void publish(HueBridge b)
        {
            onConsole?.Invoke(string.Format("SOLNOTECHue.publish(b={0})", b));

            // Every active descendant device on the bridge.
            foreach (var device in b.ClaimNewDevices())
            {
                onConsole?.Invoke(string.Format("SOLNOTECHue.publish(b={0}) --> Device ({1})", b, device));

                // onAdd receives each device that the bridge's ClaimNewDevices returns for this
                // call.
                onAdd?.Invoke(device);
            }
        }
        // Hue
        // ---------------------------------------------------
        internal void deviceChanged(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(string.Format("SOLNOTECHue.deviceChanged(device={0})", device));

            // Bridges report device changes here, and they reach the client through onUpdate
            // without any lock being taken.
            onUpdate?.Invoke(device);
        }
    }
}
