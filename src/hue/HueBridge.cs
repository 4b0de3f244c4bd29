using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// One Hue bridge: its own HTTP client, event stream and send queue.
    /// </summary>
    public partial class HueBridge : System.IDisposable
    {
        #region Constants

        public const int defaultPort = 443;                //The bridge answers HTTPS only.
        public const int cLightMs = 100;                   //Spacing after every PUT.
        public const int cGroupMs = 1000;                  //The longer spacing, and the wait after a busy answer.
        public const int cIdleSeconds = 300;               //Silence after which the event stream counts as lost.
        public const string deviceType = "solnotec#crestronhome";

        #endregion


        private SOLNOTECHue owner;                           //The plugin that owns this bridge.
        private string bridgeId = string.Empty;           //The bridge's own bridgeid.
        private string address = string.Empty;            //The bridge's IP address.
        private int port;                                 //The port its HTTPS API listens on.
        private string name = string.Empty, model = string.Empty, firmware = string.Empty;
                                                              //Name, model and firmware.
        private bool online;                              //Whether its latest request reached it.
        private Action<string> console;                   //The plugin's console, inherited by every device it creates.
        private string key = string.Empty;                //Its username, once a link button has been pressed.
        private readonly object deviceLock = new object();    //Guards the device map.
        private readonly object httpLock = new object();      //Guards creation and disposal of the HTTP clients.
        private readonly object treeLock = new object();      //One reading of the resource tree at a time.
        private readonly Dictionary<string, SOLNOTECBaseDevice> devices = new Dictionary<string, SOLNOTECBaseDevice>();   //Every device this bridge has reported.
        private readonly HashSet<string> claimed = new HashSet<string>();      //Devices already handed to the plugin.
        private readonly Dictionary<string, HueSensor> sensorsByService = new Dictionary<string, HueSensor>();    //Service id to sensor, for routing sensor events.
        private readonly PCQueue<string> sendQueue;                                                           //Keys of pending PUTs, in order.
        private readonly Dictionary<string, JObject> pending = new Dictionary<string, JObject>();           //Each resource's pending PUT, merged.
        private SOLNOTECHttp http;                           //The client for single requests.
        private SOLNOTECHttp stream;                         //The event stream.
        private volatile bool disposing;                  //Going down; nothing reconnects, polls or retries.
        private DateTime nextPut = DateTime.MinValue;     //Earliest time for the next PUT.
        private DateTime nextLongPut = DateTime.MinValue; //Earliest time for the next PUT that waits the longer spacing.
        #region Properties

        /// <summary>
        /// The plugin that owns this bridge.
        /// </summary>
        public SOLNOTECHue Owner
        {
            get { return owner; }
            private set { owner = value; }
        }



        /// <summary>
        /// The bridge's own bridgeid.
        /// </summary>
        public string BridgeId
        {
            get { return bridgeId; }
            private set { bridgeId = value; }
        }



        /// <summary>
        /// The bridge's IP address.
        /// </summary>
        public string Address
        {
            get { return address; }
            private set { address = value; }
        }



        /// <summary>
        /// The port its HTTPS API listens on.
        /// </summary>
        public int Port
        {
            get { return port; }
            private set { port = value; }
        }



        /// <summary>
        /// The bridge's name, as typed in the Hue app.
        /// </summary>
        public string Name
        {
            get { return name; }
            private set { name = value; }
        }



        /// <summary>
        /// The bridge's model code, for example BSB002.
        /// </summary>
        public string Model
        {
            get { return model; }
            private set { model = value; }
        }



        /// <summary>
        /// The bridge's firmware version.
        /// </summary>
        public string Firmware
        {
            get { return firmware; }
            private set { firmware = value; }
        }



        /// <summary>
        /// The bridge's username, empty until a link button has been pressed.
        /// </summary>
        public string Key
        {
            get { return key; }
            private set { key = value; }
        }



        /// <summary>
        /// Whether the bridge has a username and so will answer signed requests.
        /// </summary>
        public bool isSigned { get { return Key != string.Empty; } }



        /// <summary>
        /// Whether the bridge's latest request reached it.
        /// </summary>
        public bool isOnline
        {
            get { return online; }
            private set { online = value; }
        }



        /// <summary>
        /// Whether the bridge's event stream is currently open.
        /// </summary>
        public bool isListening
        {
            get
            {
                SOLNOTECHttp client = stream;
                return client != null && client.isStreaming;
            }
        }



        /// <summary>
        /// Every device this bridge has reported.
        /// </summary>
        public List<SOLNOTECBaseDevice> Devices
        {
            get
            {
                lock (deviceLock)
                    return devices.Values.ToList();
            }
        }

        #endregion


        internal HueBridge(SOLNOTECHue owner, string id, string address, int port, string name, string model)
        {
            Owner = owner;
            // Ids are stored trimmed and lowercase everywhere, so those from discovery, /api and
            // the resource tree compare equal. A null id becomes empty, which UpdateAddress can
            // fill later.
            BridgeId = (id ?? string.Empty).Trim().ToLowerInvariant();
            Address = address;
            Port = port;
            Name = string.IsNullOrWhiteSpace(name) ? "Hue Bridge " + address : name.Trim();
            Model = model ?? string.Empty;

            sendQueue = new PCQueue<string>("Hue.PUT." + address + ':' + port, System.Threading.ThreadPriority.Normal, cLightMs);
            sendQueue.onDequeued = SendPending;
            sendQueue.onException = owner.onException;

            // Last, because CreateHttp reads Owner, Address and Port.
            CreateHttp();
        }


        #region Methods

        public override string ToString()
        {
            return "Hue Bridge " + BridgeId + " (" + Address + ':' + Port + ") " + Name + ' ' + Model +
                   (isSigned ? " with a username" : " without a username") + (isOnline ? " online" : " offline");
        }



        public void Dispose()
        {
            console?.Invoke("Disposing bridge at " + Address);
            // Set before anything is disposed, so GetString, SendPending and StartListening
            // running on other threads see it and stop.
            disposing = true;

            sendQueue.Dispose();
            stream?.Dispose();
            http?.Dispose();
            // With both cleared, GetString returns NoAnswer with "not sent".
            stream = null;
            http = null;
        }



        /// <summary>
        /// Points the queue, the client and every device at a new console.
        /// </summary>
        internal void UpdateConsole(Action<string> text)
        {
            console = text;
            sendQueue.onConsole = text;
            SOLNOTECHttp client = http;
            if (client != null)
                client.onConsole = text;

            foreach (SOLNOTECBaseDevice device in Devices)
                device.onConsole = text;
        }



        /// <summary>
        /// Takes a new address or port for the bridge, recreating its client and moving its devices along.
        /// </summary>
        internal void UpdateAddress(string pId, string pAddress, int pPort)
        {
            console?.Invoke(string.Format("Bridge {0} reported at {1}:{2}", pId, pAddress, pPort));

            // Fills only an empty id and never replaces a known one.
            if (BridgeId == string.Empty && !string.IsNullOrEmpty(pId))
                BridgeId = pId.Trim().ToLowerInvariant();

            // An unchanged address returns here without recreating the client, because recreating
            // it would close the event stream.
            if (pAddress == Address && pPort == Port)
                return;

            Address = pAddress;
            Port = pPort;
            CreateHttp();

            foreach (SOLNOTECBaseDevice device in Devices)
                device.Address = pAddress;
        }



        /// <summary>
        /// Takes a new username, recreating the client when it changed.
        /// </summary>
        internal void UpdateLink(string pKey)
        {
            console?.Invoke("Updating the username of the bridge at " + Address);

            // Null counts as empty. An unchanged key returns here, because recreating the client
            // would close the stream.
            if ((pKey ?? string.Empty) == Key)
                return;

            Key = pKey ?? string.Empty;
            CreateHttp();
        }

        #endregion


        #region HTTP

        /// <summary>
        /// Creates or replaces this bridge's HTTPS client, closing the event stream.
        /// </summary>
        private void CreateHttp()
        {
            console?.Invoke("Creating HTTPS client for the bridge at " + Address + ':' + Port);

            lock (httpLock)
            {
                // The stream carries the old address and key in its header, so it is closed and
                // isListening turns false until StartListening runs again.
                stream?.Dispose();
                stream = null;
                http?.Dispose();
                http = new SOLNOTECHttp(pSecure: false, pHue: true) { onConsole = console, onException = Owner.onException };
                http.Link("https://" + Address + ':' + Port, 5, "application/json");

                // Without a username the client sends no key, which is how Verify and Pair send
                // their /api requests.
                if (isSigned)
                    http.AddDefaultHeader("hue-application-key", Key);
            }
        }



        /// <summary>
        /// Issues one request on this bridge's client, surviving disposal mid-flight by reporting NoAnswer.
        /// </summary>
        private (string text, HttpOutcome outcome, int status, string reason) GetString(string method, string path, string pJson, int pTimeout)
        {
            // Returned as they are when there is no client or the bridge is going down: NoAnswer,
            // status 0, "not sent".
            string     text    = string.Empty;
            HttpOutcome outcome = HttpOutcome.NoAnswer;
            int        status  = 0;
            string     reason  = "not sent";

            try
            {
                // The lock is held for the whole request, so this bridge's requests run one at a
                // time and CreateHttp never disposes a client that is still in use.
                lock (httpLock)
                {
                    SOLNOTECHttp client = http;
                    if (client == null || disposing)
                        return (text, outcome, status, reason);

                    switch (method)
                    {
                        case "PUT":  text = client.putString (path, pJson ?? string.Empty, null, "application/json"); break;
                        case "POST": text = client.postString(path, pJson ?? string.Empty, null, "application/json"); break;
                        // Any other method is sent as a GET, and pTimeout is used only for GETs.
                        default:     text = client.getString (path, pTimeout);                                         break;
                    }

                    text    = text ?? string.Empty;
                    outcome = client.Outcome;
                    status  = client.Status;
                    reason  = client.NoAnswerReason;
                }
            }
            catch (System.Exception ex) { Owner.onException?.Invoke(method + ' ' + path, ex); }

            return (text, outcome, status, reason);
        }



        /// <summary>
        /// Reports any outcome other than a usable answer, clearing the username when the bridge has revoked it.
        /// A bridge that does not answer is marked offline.
        /// </summary>
        private bool ReportOutcome((string text, HttpOutcome outcome, int status, string reason) pResult, string pWhat, bool pTestLink)
        {
            if (pResult.outcome == HttpOutcome.NoAnswer)
            {
                console?.Invoke(pWhat + " from the bridge at " + Address + " fell silent: " + pResult.reason);
                // No answer takes the bridge offline, which closes the stream and announces
                // devices whose availability turned.
                Reachable(false);

                return false;
            }

            console?.Invoke(pWhat + " from the bridge at " + Address + ": " + pResult.status);

            if (pResult.outcome == HttpOutcome.Refused)
            {
                //A refusal is checked once more against a plain request before the username is dropped.
                if (pTestLink && GetString("GET", "/api", null, 1).outcome != HttpOutcome.Refused)
                {
                    console?.Invoke(pWhat + " from the bridge at " + Address + ": link test answered, so this one was not logged out");
                    return false;
                }

                console?.Invoke("Bridge at " + Address + ": link cleared");
                // Clearing the key before CreateHttp builds a client without the key header.
                Key = string.Empty;
                CreateHttp();
                Reachable(false);

                Owner.keyChanged(this);
                Owner.onError?.Invoke("Hue Bridge " + Name + " at " + Address + " rejected our username. Press " + Owner.pressText(new HueBridge[] { this }));

                return false;
            }

            // Only Ok counts as success. Other outcomes, such as a busy answer, return false
            // without changing any state.
            return pResult.outcome == HttpOutcome.Ok;
        }




        /// <summary>
        /// Asks the bridge who it is: its id, name, model and firmware.
        /// </summary>
        internal bool Verify()
        {
            console?.Invoke("Resolving bridge at " + Address);

            try
            {
                (string text, HttpOutcome outcome, int status, string reason) reply = GetString("GET", "/api", null, 1);

                if (reply.outcome != HttpOutcome.Ok || string.IsNullOrWhiteSpace(reply.text))
                {
                    console?.Invoke("Resolving bridge at " + Address + ": " + (reply.status > 0 ? reply.status.ToString() : reply.reason));

                    return false;
                }

                JObject hello = JObject.Parse(reply.text);
                string id = (hello.Value<string>("bridgeid") ?? string.Empty).Trim().ToLowerInvariant();
                // A reply without a bridgeid leaves every field unchanged.
                if (id == string.Empty) return false;

                BridgeId = id;
                // Fields missing from the reply keep their current values.
                Name     = hello.Value<string>("name")       ?? Name;
                Model    = hello.Value<string>("modelid")    ?? Model;
                Firmware = hello.Value<string>("swversion")  ?? Firmware;
                return true;
            }
            catch (System.Exception ex) { Owner.onException?.Invoke("Resolving bridge at " + Address, ex); }

            return false;
        }



        /// <summary>
        /// Asks the bridge for a username, which it grants while its link button is pressed, and takes it over.
        /// </summary>
        internal bool Pair()
        {
            console?.Invoke("Reading configuration from the bridge at " + Address);

            try
            {
                JObject request = new JObject();
                request.Add("devicetype", deviceType);

                (string text, HttpOutcome outcome, int status, string reason) reply = GetString("POST", "/api", request.ToString(Newtonsoft.Json.Formatting.None), 1);

                if (reply.outcome != HttpOutcome.Ok || string.IsNullOrWhiteSpace(reply.text))
                {
                    console?.Invoke("Reading configuration from the bridge at " + Address + ": " + (reply.status > 0 ? reply.status.ToString() : reply.reason));

                    return false;
                }

                // The reply is an array whose first element holds either success.username or
                // error.description. A reply that is not an array throws, which is caught below
                // and returns false.
                JObject answer = JArray.Parse(reply.text).FirstOrDefault() as JObject;
                string username = (answer?["success"] as JObject)?.Value<string>("username") ?? string.Empty;
                if (username == string.Empty) { console?.Invoke("Reading configuration from the bridge at " + Address + ": " + ((answer?["error"] as JObject)?.Value<string>("description") ?? "no username present")); return false; }

                // UpdateLink recreates the client with the new key in its header.
                UpdateLink(username);
                return true;
            }
            catch (System.Exception ex) { Owner.onException?.Invoke("Reading configuration from the bridge at " + Address, ex); }

            return false;
        }



        /// <summary>
        /// Gets the bridge's whole resource tree and turns it into devices. Returns false without touching the device
        /// list when the tree cannot be read at all.
        /// </summary>
        internal bool GetTree()
        {
            console?.Invoke("Getting resource tree from the bridge at " + Address);
            if (!isSigned) return false;

            // The stream's events and Resync can both read the tree, so each reading finishes
            // before the next starts.
            lock (treeLock)
                try
                {
                    (string text, HttpOutcome outcome, int status, string reason) reply = GetString("GET", "/api/0/resource", null, 2);

                    // With pTestLink false, a refusal clears the username at once.
                    if (!ReportOutcome(reply, "Reading the device list", false) || string.IsNullOrWhiteSpace(reply.text))
                        return false;

                    JArray data = JObject.Parse(reply.text)["data"] as JArray;

                    if (data == null)
                        return false;

                    List<JObject> objects = data.OfType<JObject>().ToList();

                    Dictionary<string, JObject> byId = new Dictionary<string, JObject>();
                    // With duplicate ids the last one wins. Items without an id share the empty
                    // key.
                    foreach (JObject item in objects) byId[item.Value<string>("id") ?? string.Empty] = item;

                    Dictionary<string, string> before = Devices.ToDictionary(d => d.ID, d => d.ToString());   //Which of them are about to change, so the plugin hears of it.

                    HashSet<string> seen = new HashSet<string>();

                    // Order matters. Connectivity is read before the services that use it. Groups
                    // take only lights seen in this pass. Scenes need the group names. Temperature
                    // and light level attach to sensors created just before.
                    MapBridgeObjects   (objects);
                    Dictionary<string, bool> reachable = MapZigbeeProfiles(objects);
                    MapLights          (objects, byId, reachable, seen);
                    Dictionary<string, string> groupNames = MapGroups        (objects, byId, seen);
                    MapScenes          (objects, groupNames, seen);
                    MapButtons         (objects, byId, reachable, seen);
                    MapSensors         (objects, byId, reachable, seen);

                    // Devices missing from this tree stay in the map, marked not present. They are
                    // never removed.
                    foreach (SOLNOTECBaseDevice device in Devices) { IHueDevice hueDevice = device as IHueDevice; if (hueDevice != null) hueDevice.isPresent = seen.Contains(device.ID); }

                    // Set directly rather than through Reachable, so nothing is announced here.
                    // The loop below announces what changed.
                    isOnline = true;

                    foreach (SOLNOTECBaseDevice device in Devices)
                    {
                        RefreshAvailability(device);

                        // Only devices that existed before this pass are compared.
                        if (before.TryGetValue(device.ID, out string was) && was != device.ToString())
                            AnnounceChange(device);
                    }

                    return true;
                }
                catch (System.Exception ex) { Owner.onException?.Invoke("Getting resource tree from the bridge at " + Address, ex); }

            return false;
        }



        /// <summary>
        /// The resources of one type.
        /// </summary>
        private static List<JObject> ResourcesOfType(List<JObject> pObjects, string pType)
        {
            return pObjects.Where(p => (p.Value<string>("type") ?? string.Empty) == pType).ToList();
        }



        /// <summary>
        /// The name in a resource's metadata, or empty.
        /// </summary>
        private static string MetadataName(JObject pObject)
        {
            return ((pObject?["metadata"] as JObject)?.Value<string>("name") ?? string.Empty).Trim();
        }



        /// <summary>
        /// The id of the device that owns a resource, or empty.
        /// </summary>
        private static string OwnerId(JObject pObject)
        {
            return (pObject?["owner"] as JObject)?.Value<string>("rid") ?? string.Empty;
        }



        /// <summary>
        /// Takes the bridge's own id, name, model and firmware from its bridge resource and the device that owns it.
        /// </summary>
        private void MapBridgeObjects(List<JObject> pObjects)
        {
            JObject item = ResourcesOfType(pObjects, "bridge").FirstOrDefault();
            if (item == null) return;

            JObject device = pObjects.FirstOrDefault(p => p.Value<string>("id") == OwnerId(item));
            JObject product = device?["product_data"] as JObject;
            string deviceName = MetadataName(device);

            BridgeId = (item.Value<string>("bridge_id") ?? BridgeId).Trim().ToLowerInvariant();
            Name     = deviceName != string.Empty ? deviceName : Name;
            Model    = product?.Value<string>("model_id")         ?? Model;
            Firmware = product?.Value<string>("software_version") ?? Firmware;
        }



        /// <summary>
        /// Whether each device is connected, by device id. A connectivity service without a status counts as connected.
        /// </summary>
        private static Dictionary<string, bool> MapZigbeeProfiles(List<JObject> pObjects)
        {
            Dictionary<string, bool> connected = new Dictionary<string, bool>();
            foreach (JObject item in ResourcesOfType(pObjects, "zigbee_connectivity"))
                connected[OwnerId(item)] = (item.Value<string>("status") ?? "connected") == "connected";

            return connected;
        }



        /// <summary>
        /// Turns every light into a light device, or into a plug where it is one.
        /// </summary>
        private void MapLights(List<JObject> pObjects, Dictionary<string, JObject> pById, Dictionary<string, bool> pReachable, HashSet<string> pSeen)
        {
            foreach (JObject item in ResourcesOfType(pObjects, "light"))
            {
                string id = item.Value<string>("id") ?? string.Empty;
                if (id == string.Empty) continue;

                SOLNOTECBaseDevice known;
                lock (deviceLock)
                    devices.TryGetValue(id, out known);

                // A known id keeps its kind, so a changed archetype never turns a stored light
                // into a plug or back.
                if (known != null ? known is HuePlug : ((item["metadata"] as JObject)?.Value<string>("archetype") ?? string.Empty) == "plug")
                {
                    MapPlug(item, pById, pReachable, pSeen);
                    continue;
                }

                // Store returns whatever already sits under the id. If that is another kind of
                // device, the cast gives null and the item is skipped.
                HueLight light = Store(id, () => new HueLight(this, id, false)) as HueLight;
                if (light == null) continue;

                JObject device;
                pById.TryGetValue(OwnerId(item), out device);
                JObject product = device?["product_data"] as JObject;
                string lightName = MetadataName(item);

                light.SetDeviceId(OwnerId(item));
                // An unnamed light takes the name of the device that owns it.
                light.SetBaseName(lightName != string.Empty ? lightName : MetadataName(device));
                light.Name = Owner.prefixed(this, light.BaseName);
                light.Model = product?.Value<string>("model_id") ?? light.Model;
                light.FirmwareVersion = product?.Value<string>("software_version") ?? light.FirmwareVersion;

                bool reachable;
                // No entry gives !false, so the light counts as reachable. An entry gives false |
                // reachable, which is its own value.
                light.isReachable = !pReachable.TryGetValue(light.DeviceId, out reachable) | reachable;
                // Groups pass true here for every member after the first.
                light.BuildCapabilities(item, false);
                light.SyncStatus(item);
                pSeen.Add(id);
            }
        }



        /// <summary>
        /// Turns one light that is a plug into a plug device.
        /// </summary>
        private void MapPlug(JObject pItem, Dictionary<string, JObject> pById, Dictionary<string, bool> pReachable, HashSet<string> pSeen)
        {
            string id = pItem.Value<string>("id") ?? string.Empty;
            HuePlug plug = Store(id, () => new HuePlug(this, id)) as HuePlug;
            if (plug == null) return;

            JObject device;
            pById.TryGetValue(OwnerId(pItem), out device);
            string plugName = MetadataName(pItem);

            plug.SetDeviceId(OwnerId(pItem));
            plug.SetBaseName(plugName != string.Empty ? plugName : MetadataName(device));
            plug.Name = Owner.prefixed(this, plug.BaseName);
            plug.FirmwareVersion = (device?["product_data"] as JObject)?.Value<string>("software_version") ?? plug.FirmwareVersion;

            bool reachable;
            plug.isReachable = !pReachable.TryGetValue(plug.DeviceId, out reachable) | reachable;
            plug.SyncStatus(pItem);
            pSeen.Add(id);
        }



        /// <summary>
        /// Turns every room and zone with lights into a group light, and returns each one's name by its id.
        /// </summary>
        private Dictionary<string, string> MapGroups(List<JObject> pObjects, Dictionary<string, JObject> pById, HashSet<string> pSeen)
        {
            Dictionary<string, string> names = new Dictionary<string, string>();
            // Only single lights seen in this pass, so a room whose lights all vanished is skipped
            // and not marked seen.
            List<HueLight> lights = Devices.OfType<HueLight>().Where(l => !l.isGroup && pSeen.Contains(l.ID)).ToList();

            foreach (JObject item in ResourcesOfType(pObjects, "room").Concat(ResourcesOfType(pObjects, "zone")))
            {
                string groupName = MetadataName(item);
                // Recorded before the grouped_light check, so scenes still get the name of a group
                // that is skipped.
                names[item.Value<string>("id") ?? string.Empty] = groupName;

                JObject service = (item["services"] as JArray)?.OfType<JObject>().FirstOrDefault(s => s.Value<string>("rtype") == "grouped_light");
                string groupId = service?.Value<string>("rid") ?? string.Empty;

                JObject grouped;
                if (groupId == string.Empty || !pById.TryGetValue(groupId, out grouped)) continue;

                List<string> children = (item["children"] as JArray)?.OfType<JObject>().Select(c => c.Value<string>("rid")).ToList() ?? new List<string>();
                // A child may name either the light itself or the device that owns it.
                List<HueLight> members = lights.Where(l => children.Contains(l.ID) || children.Contains(l.DeviceId)).ToList();
                if (members.Count == 0) continue;

                HueLight group = Store(groupId, () => new HueLight(this, groupId, true)) as HueLight;
                if (group == null) continue;

                group.SetBaseName(groupName);
                group.Name = Owner.prefixed(this, groupName);
                group.Model = item.Value<string>("type") == "zone" ? "Hue Zone" : "Hue Room";

                bool first = true;
                foreach (HueLight member in members)
                {
                    JObject state;
                    if (pById.TryGetValue(member.ID, out state))
                    {
                        group.BuildCapabilities(state, !first);
                        first = false;
                    }
                }

                // members[0] always exists, since empty groups were skipped above.
                group.SyncLight(members[0]);
                group.SyncStatus(grouped);
                pSeen.Add(groupId);
            }

            return names;
        }



        /// <summary>
        /// Turns every named scene into a scene device, named after its room or zone.
        /// </summary>
        private void MapScenes(List<JObject> pObjects, Dictionary<string, string> pGroupNames, HashSet<string> pSeen)
        {
            foreach (JObject item in ResourcesOfType(pObjects, "scene"))
            {
                string id = item.Value<string>("id") ?? string.Empty;
                string sceneName = MetadataName(item);
                if (id == string.Empty || sceneName == string.Empty) continue;

                HueScene scene = Store(id, () => new HueScene(this, id)) as HueScene;
                if (scene == null) continue;

                string groupName;
                pGroupNames.TryGetValue((item["group"] as JObject)?.Value<string>("rid") ?? string.Empty, out groupName);

                scene.SetScene(sceneName);
                scene.SetGroup(groupName ?? string.Empty);
                // Group "Kitchen" and scene "Relax" give "Kitchen Relax". Without a group, Trim
                // leaves "Relax".
                scene.Name = Owner.prefixed(this, (scene.Group + " " + sceneName).Trim());
                pSeen.Add(id);
            }
        }



        /// <summary>
        /// Turns every button into a button device, and every rotary into one device per direction.
        /// </summary>
        private void MapButtons(List<JObject> pObjects, Dictionary<string, JObject> pById, Dictionary<string, bool> pReachable, HashSet<string> pSeen)
        {
            foreach (JObject item in ResourcesOfType(pObjects, "button"))
            {
                string id = item.Value<string>("id") ?? string.Empty;
                if (id == string.Empty) continue;

                // A missing control_id gives 0, so the label is "Button 0".
                int number = ((item["metadata"] as JObject)?.Value<int?>("control_id")).GetValueOrDefault();
                MapButton(id, string.Empty, item, pById, pReachable, pSeen, string.Format("Button {0}", number), number);
            }

            foreach (JObject item in ResourcesOfType(pObjects, "relative_rotary"))
            {
                string id = item.Value<string>("id") ?? string.Empty;
                if (id == string.Empty) continue;

                // One rotary gives two devices, id-clock_wise and id-counter_clock_wise, which
                // ApplyUpdate finds again through the reported direction.
                MapButton(id, "clock_wise", item, pById, pReachable, pSeen, "Rotate right", 0);
                MapButton(id, "counter_clock_wise", item, pById, pReachable, pSeen, "Rotate left", 0);
            }
        }



        /// <summary>
        /// Finds or creates one button device and names it after the device that carries it.
        /// </summary>
        private void MapButton(string pId, string pSuffix, JObject pItem, Dictionary<string, JObject> pById, Dictionary<string, bool> pReachable, HashSet<string> pSeen, string pLabel, int pNumber)
        {
            string storeId = pSuffix == string.Empty ? pId : pId + "-" + pSuffix;
            HueButton button = Store(storeId, () => new HueButton(this, pId, pSuffix)) as HueButton;
            if (button == null) return;

            JObject device;
            pById.TryGetValue(OwnerId(pItem), out device);

            button.Name = Owner.prefixed(this, (MetadataName(device) + " " + pLabel).Trim());
            button.SetDeviceId(OwnerId(pItem));
            button.Number = pNumber;

            bool reachable;
            button.isReachable = !pReachable.TryGetValue(OwnerId(pItem), out reachable) | reachable;
            pSeen.Add(storeId);
        }



        /// <summary>
        /// Turns motion, contact and battery services into sensor devices, and routes temperature and light level
        /// services to the sensors of the same device.
        /// </summary>
        private void MapSensors(List<JObject> pObjects, Dictionary<string, JObject> pById, Dictionary<string, bool> pReachable, HashSet<string> pSeen)
        {
            MapSensorKind(ResourcesOfType(pObjects, "motion"), HueSensorKind.motion, "Motion", pById, pReachable, pSeen);
            MapSensorKind(ResourcesOfType(pObjects, "contact"), HueSensorKind.contact, "Contact", pById, pReachable, pSeen);
            // Only power services that report a battery level become battery sensors.
            MapSensorKind(ResourcesOfType(pObjects, "device_power").Where(p => (p["power_state"] as JObject)?["battery_level"] != null).ToList(), HueSensorKind.battery, "Battery", pById, pReachable, pSeen);

            List<HueSensor> sensors = Devices.OfType<HueSensor>().Where(s => pSeen.Contains(s.ID)).ToList();

            foreach (JObject item in ResourcesOfType(pObjects, "temperature").Concat(ResourcesOfType(pObjects, "light_level")))
            {
                string id = item.Value<string>("id") ?? string.Empty;
                // Attached to the first sensor found whose owner is the same device.
                HueSensor sensor = sensors.FirstOrDefault(s => s.DeviceId == OwnerId(item));

                if (id == string.Empty || sensor == null) continue;

                // Entries here are overwritten but never removed.
                lock (deviceLock)
                    sensorsByService[id] = sensor;

                sensor.SyncStatus(item);
            }
        }



        /// <summary>
        /// Finds or creates the sensor devices of one kind.
        /// </summary>
        private void MapSensorKind(List<JObject> pItems, HueSensorKind pKind, string pLabel, Dictionary<string, JObject> pById, Dictionary<string, bool> pReachable, HashSet<string> pSeen)
        {
            foreach (JObject item in pItems)
            {
                string id = item.Value<string>("id") ?? string.Empty;
                if (id == string.Empty) continue;

                HueSensor sensor = Store(id, () => new HueSensor(this, id, pKind)) as HueSensor;
                if (sensor == null) continue;

                JObject device;
                pById.TryGetValue(OwnerId(item), out device);

                sensor.SetDeviceId(OwnerId(item));
                sensor.Name = Owner.prefixed(this, (MetadataName(device) + " " + pLabel).Trim());
                sensor.FirmwareVersion = (device?["product_data"] as JObject)?.Value<string>("software_version") ?? sensor.FirmwareVersion;

                bool reachable;
                sensor.isReachable = !pReachable.TryGetValue(sensor.DeviceId, out reachable) | reachable;
                sensor.SyncStatus(item);
                pSeen.Add(id);
            }
        }



        /// <summary>
        /// Finds or creates the device for a Hue service.
        /// </summary>
        private SOLNOTECBaseDevice Store(string id, System.Func<SOLNOTECBaseDevice> factory)
        {
            lock (deviceLock)
            {
                // An existing device is returned unchanged: console and onException are set only
                // when it is created.
                if (devices.TryGetValue(id, out SOLNOTECBaseDevice d)) return d;

                d = factory();
                d.onConsole   = console;
                d.onException = Owner.onException;

                devices[id] = d;

                return d;
            }
        }



        /// <summary>
        /// Devices not yet handed to the plugin, which are marked as handed over now.
        /// </summary>
        internal List<SOLNOTECBaseDevice> ClaimNewDevices()
        {
            List<SOLNOTECBaseDevice> fresh;
            lock (deviceLock)
            {
                // Marked under the same lock, so each device is handed out once only.
                fresh = devices.Values.Where(d => !claimed.Contains(d.ID)).ToList();
                foreach (SOLNOTECBaseDevice device in fresh) claimed.Add(device.ID);
                return fresh;
            }
        }



        /// <summary>
        /// Recomputes a device's availability from the bridge's and its own state.
        /// </summary>
        private void RefreshAvailability(SOLNOTECBaseDevice pDevice)
        {
            IHueDevice hueDevice = pDevice as IHueDevice;

            // Non-Hue devices follow only the bridge. Hue devices must also be present and
            // reachable.
            pDevice.isAvailable = isOnline && (hueDevice == null || (hueDevice.isPresent && hueDevice.isReachable));
        }



        /// <summary>
        /// Marks the bridge itself reachable or not, and announces the devices whose availability turned.
        /// </summary>
        private void Reachable(bool pOnline)
        {
            // No change means no announcement, so repeated silent answers do not repeat it.
            if (isOnline == pOnline) return;

            console?.Invoke("Bridge at " + Address + " " + (pOnline ? "online" : "offline"));
            isOnline = pOnline;

            if (!pOnline)
                stream?.closeStream();

            foreach (SOLNOTECBaseDevice device in Devices)
            {
                bool wasAvailable = device.isAvailable;

                RefreshAvailability(device);

                if (wasAvailable != device.isAvailable)
                    AnnounceChange(device);
            }
        }

        #endregion


        #region Event stream

        /// <summary>
        /// Opens this bridge's event stream, which reconnects on its own until told to stop.
        /// </summary>
        internal void StartListening()
        {
            console?.Invoke("Starting event stream from the bridge at " + Address);
            if (!isSigned || !isOnline || isListening || disposing) return;

            try
            {
                stream?.Dispose();

                SOLNOTECHttp client = new SOLNOTECHttp(pSecure: false, pHue: true) { onException = Owner.onException };
                client.Link("https://" + Address + ':' + Port, 10, "application/json");
                client.AddDefaultHeader("hue-application-key", Key);

                // Assigned before opening, so a Dispose during openStream reaches this client.
                stream = client;

                if (client.openStream("/eventstream/clip/v2", OnEvent, Freeze, cIdleSeconds, null))
                {
                    // Dispose may have run while the stream opened, and the client is disposed
                    // here in that case.
                    if (disposing) client.Dispose();
                    return;
                }

                console?.Invoke("Starting event stream from the bridge at " + Address + ": " +
                       (client.Answered ? "status " + client.Status : client.NoAnswerReason));
            }
            catch (System.Exception ex) { Owner.onException?.Invoke("Starting event stream from the bridge at " + Address, ex); }
        }

        /// <summary>
        /// The stream has gone silent. The client reconnects by itself; the plugin is asked to refresh.
        /// </summary>
        private void Freeze(string reason)
        {
            console?.Invoke("Event stream from the bridge at " + Address + " frozen: " + reason);
            if (!disposing) Owner.Refresh();
        }



        /// <summary>
        /// Checks the link while the stream is open, or else reads the tree and opens the stream.
        /// </summary>
        internal void Resync()
        {
            console?.Invoke("Announcing devices from the bridge at " + Address);
            if (!isSigned || disposing) return;

            // While listening, the link is checked with one signed tree read whose content is
            // ignored.
            if (isOnline && isListening) { ReportOutcome(GetString("GET", "/api/0/resource", null, 2), "Checking the link", false); return; }

            // The stream is opened only after the tree has been read.
            if (GetTree()) StartListening();
        }

        /// <summary>
        /// Handles one message of the event stream. Added or deleted resources, or updates that change the tree,
        /// make the whole tree be read again.
        /// </summary>
        private void OnEvent(string pName, string pData, string pId)
        {
            console?.Invoke("Event from the bridge at " + Address + " [" + pData + "]");
            if (string.IsNullOrWhiteSpace(pData)) return;

            try
            {
                bool dirty = false;
                foreach (JObject message in JArray.Parse(pData).OfType<JObject>())
                {
                    string kind = message.Value<string>("type") ?? string.Empty;
                    List<JObject> entries = (message["data"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();

                    // Adds and deletes always mark the tree changed, updates only when ApplyUpdate
                    // says so.
                    if (kind == "add" || kind == "delete")
                        dirty = true;
                    else if (kind == "update")
                        foreach (JObject entry in entries)
                            dirty |= ApplyUpdate(entry);
                }
                if (!dirty) return;

                // One tree reading per message, followed by a publish whatever the reading
                // returned.
                GetTree();
                Owner.publish(this);
            }
            catch (System.Exception ex) { Owner.onException?.Invoke("Decoding an event from the bridge at " + Address, ex); }
        }

        /// <summary>
        /// Applies one updated resource to its device. Returns whether the update changes the tree.
        /// </summary>
        private bool ApplyUpdate(JObject pEntry)
        {
            string id = pEntry.Value<string>("id") ?? string.Empty;
            string type = pEntry.Value<string>("type") ?? string.Empty;

            switch (type)
            {
                case "light":
                case "grouped_light":
                {
                    SOLNOTECBaseDevice device;
                    lock (deviceLock) devices.TryGetValue(id, out device);

                    HuePlug plug = device as HuePlug;
                    if (plug != null)
                    {
                        string before = plug.ToString();
                        plug.SyncStatus(pEntry);
                        if (plug.ToString() != before) AnnounceChange(plug);
                    }
                    else
                    {
                        HueLight light = device as HueLight;
                        if (light != null)
                        {
                            string before = light.ToString();
                            light.SyncStatus(pEntry);
                            if (light.ToString() != before) AnnounceChange(light);
                        }
                    }

                    // State is applied directly. Only metadata such as a rename needs the tree
                    // read again.
                    return pEntry["metadata"] != null;
                }

                case "scene":
                case "device":
                case "room":
                case "zone":
                    return pEntry["metadata"] != null || pEntry["children"] != null || pEntry["services"] != null;

                case "motion":
                case "contact":
                case "device_power":
                case "temperature":
                case "light_level":
                {
                    HueSensor sensor;
                    lock (deviceLock)
                    {
                        SOLNOTECBaseDevice device;
                        devices.TryGetValue(id, out device);
                        sensor = device as HueSensor;
                        // Temperature and light level ids are not devices and reach their sensor
                        // through sensorsByService.
                        if (sensor == null) sensorsByService.TryGetValue(id, out sensor);
                    }

                    if (sensor == null) return false;

                    string before = sensor.ToString();
                    sensor.SyncStatus(pEntry);
                    if (sensor.ToString() != before) AnnounceChange(sensor);

                    return false;
                }

                case "button":
                {
                    JObject button = pEntry["button"] as JObject;
                    // A button_report event is preferred, with last_event as the fallback.
                    string action = (button?["button_report"] as JObject)?.Value<string>("event") ?? button?.Value<string>("last_event") ?? string.Empty;

                    SOLNOTECBaseDevice device;
                    lock (deviceLock) devices.TryGetValue(id, out device);
                    (device as HueButton)?.HandleEvent(action);

                    return false;
                }

                case "relative_rotary":
                {
                    JObject rotary = pEntry["relative_rotary"] as JObject;
                    JObject report = rotary?["rotary_report"] as JObject ?? rotary?["last_event"] as JObject;
                    string action = report?.Value<string>("action") ?? string.Empty;
                    string direction = (report?["rotation"] as JObject)?.Value<string>("direction") ?? string.Empty;

                    SOLNOTECBaseDevice device;
                    // An empty direction gives "id-", which matches no device.
                    lock (deviceLock) devices.TryGetValue(id + "-" + direction, out device);
                    (device as HueButton)?.HandleEvent(action);

                    return false;
                }

                case "zigbee_connectivity":
                {
                    string status = pEntry.Value<string>("status");
                    // A missing status is ignored here, while MapZigbeeProfiles counts it as
                    // connected.
                    if (status == null) return false;

                    SetReachable(OwnerId(pEntry), status == "connected");
                    return false;
                }
            }

            return false;
        }



        /// <summary>
        /// Carries a device's connectivity onto every Hue device it carries, announcing those that changed.
        /// </summary>
        private void SetReachable(string pDeviceId, bool pReachable)
        {
            console?.Invoke(string.Format("Connectivity of {0}: {1}", pDeviceId, pReachable));
            if (pDeviceId == string.Empty) return;

            foreach (SOLNOTECBaseDevice device in Devices)
            {
                IHueDevice hueDevice = device as IHueDevice;
                if (hueDevice != null && hueDevice.DeviceId == pDeviceId && hueDevice.isReachable != pReachable)
                {
                    hueDevice.isReachable = pReachable;
                    RefreshAvailability(device);
                    AnnounceChange(device);
                }
            }
        }

        #endregion


        #region Announcement

        /// <summary>
        /// Tells the plugin that a device it already holds has changed.
        /// </summary>
        private void AnnounceChange(SOLNOTECBaseDevice pDevice)
        {
            bool known;
            lock (deviceLock)
            {
                known = claimed.Contains(pDevice.ID);
            }

            // Unclaimed devices are not announced, since ClaimNewDevices will hand them over
            // whole.
            if (known)
                Owner.deviceChanged(pDevice);
        }

        #endregion


        #region Pushed light state

        /// <summary>
        /// Queues one resource's new state, merging it over anything not yet sent.
        /// </summary>
        internal void QueueState(string pHueType, string pResourceId, JObject pState)
        {
            console?.Invoke("UPDATE TO LIGHT " + Address + " [" + pHueType + '/' + pResourceId + "]:: " + pState.ToString(Newtonsoft.Json.Formatting.None));
            if (!isSigned || disposing) return;
            // While offline, states are dropped rather than held.
            if (!isOnline) { console?.Invoke("UPDATE TO LIGHT " + Address + ":: DROPPED -> NOT ONLINE"); return; }

            string queueKey = pHueType + '/' + pResourceId;
            bool added = false;
            lock (pending)
            {
                if (pending.TryGetValue(queueKey, out JObject queued))
                {
                    // The new state's "metadata" removes a queued "on", and its "on" removes a
                    // queued "metadata". A queued "target" is kept only when the new state
                    // restates it.
                    if (pState["metadata"] != null) queued.Remove("on");    //One command naming both would be refused whole.
                    if (pState["on"] != null) queued.Remove("metadata");
                    if (pState["target"] == null) queued.Remove("target");
                    // New properties overwrite queued ones:
                    // {"on":{..},"dimming":{"brightness":50}} merged with
                    // {"dimming":{"brightness":80}} sends "on" with brightness 80.
                    foreach (JProperty property in pState.Properties().ToList()) queued[property.Name] = property.Value;
                } else
                {
                    // Stored as given, so later merges change this same object.
                    pending[queueKey] = pState;
                    added = true;
                }
            }

            // Only a new key is enqueued, and a merge rides on the key already waiting. If the
            // queue refuses the key, its state is dropped so that a later call can enqueue it
            // again.
            if (!added || sendQueue.TryEnqueue(queueKey)) return;

            console?.Invoke("UPDATE TO LIGHT " + Address + " [" + queueKey + "]:: DROPPED -> TOO BUSY");
            lock (pending) pending.Remove(queueKey);
        }

        /// <summary>
        /// Sends one resource's queued state, honoring the minimum spacing between PUTs.
        /// </summary>
        private void SendPending(string pKey)
        {
            if (disposing) return;
            try
            {
                bool isGroup = pKey.StartsWith("grouped_light");

                // Groups wait for the later of both times, lights only for nextPut. With the last
                // group PUT at t, a group key at t+200 ms waits 800 ms and a light key waits
                // nothing.
                int wait = (int)((isGroup && nextLongPut > nextPut ? nextLongPut : nextPut) - DateTime.UtcNow).TotalMilliseconds;
                // The wait is capped at cGroupMs.
                if (wait > 0) System.Threading.Thread.Sleep(System.Math.Min(wait, cGroupMs));
                JObject state;
                lock (pending)                                              //newest value wins; the older one is never sent
                {
                    // The entry is taken out before sending, so a state queued while this PUT is
                    // in flight goes out under a new queue entry. A key that is already gone was
                    // dropped and is skipped.
                    if (!pending.TryGetValue(pKey, out state)) return;
                    pending.Remove(pKey);
                }
                // While offline the state is discarded, not queued again.
                if (!isOnline) { console?.Invoke("Bridge at " + Address + " UPDATE TO LIGHT [" + pKey + "]:: DROPPED -> OFFLINE"); return; }
                string json = state.ToString(Newtonsoft.Json.Formatting.None);

                (string text, HttpOutcome outcome, int status, string reason) reply = GetString("PUT", "/api/0/resource/" + pKey, json, 1);
                // A busy answer gets exactly one retry after cGroupMs. A second busy answer makes
                // ReportOutcome return false.
                if (reply.outcome == HttpOutcome.Later && !disposing)
                {
                    console?.Invoke("Bridge at " + Address + " refused UPDATE TO LIGHT [" + pKey + '|' + reply.status + "], WAITING " + cGroupMs);
                    System.Threading.Thread.Sleep(cGroupMs);
                    reply = GetString("PUT", "/api/0/resource/" + pKey, json, 1);
                }

                // Spacing is counted from the end of the PUT.
                nextPut = DateTime.UtcNow.AddMilliseconds(cLightMs);             //The bridge got the command regardless of its answer.
                if (isGroup) nextLongPut = DateTime.UtcNow.AddMilliseconds(cGroupMs);

                if (ReportOutcome(reply, "Reply to UPDATE TO LIGHT [" + pKey, true))
                    return;

                console?.Invoke("Bridge at " + Address + ": " + pKey + " UPDATE TO LIGHT RESULT BAD [" + reply.text + "]");
                // ReportOutcome has already marked the bridge offline. The refresh is asked for
                // only when no answer came.
                if (reply.outcome == HttpOutcome.NoAnswer && !disposing) Owner.Refresh();
            }
            catch (System.Exception ex) { Owner.onException?.Invoke("Pushing UPDATE TO LIGHT [" + pKey + "]", ex); }
        }

        #endregion
    }
}
