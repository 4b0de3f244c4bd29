// A stand-in for a Philips Hue bridge: CLIP v2 over HTTPS on 127.0.0.1, a link button, an event stream and mDNS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

using Makaretu.Dns;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HueBridgeStandIn
{
    /// <summary>
    /// A Hue bridge on 127.0.0.1: its resources in memory, its usernames, its link button and its event streams.
    /// </summary>
    public sealed class HueBridgeServer : IDisposable
    {
        public const int LinkSeconds = 30;
        private const string Unauthorized = "{\"errors\":[{\"description\":\"unauthorized user\"}],\"data\":[]}";
        private const string NotFound = "{\"errors\":[{\"description\":\"Not Found\"}],\"data\":[]}";
        private static readonly JsonMergeSettings merging = new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace };
        private static readonly IPEndPoint mdnsGroup = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);

        private readonly object gate = new object();
        private readonly List<JObject> resources;
        private readonly HashSet<string> users = new HashSet<string>();
        private readonly List<Listener> listeners = new List<Listener>();
        private DateTime linkUntil = DateTime.MinValue;
        private long eventNo = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        private X509Certificate2 certificate;
        private WebApplication app;
        private MulticastService mdns;
        private ServiceDiscovery discovery;
        private UdpClient loopback;

        private sealed class Listener
        {
            public string User;
            public bool Abort;
            public readonly Channel<string> Queue = Channel.CreateUnbounded<string>();
            public readonly CancellationTokenSource End = new CancellationTokenSource();
        }

        // Leaves Ctrl+C and SIGTERM to the process: the server stops on Stop() only.
        private sealed class NoLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken token) => Task.CompletedTask;
            public Task StopAsync(CancellationToken token) => Task.CompletedTask;
        }

        /// <summary>The HTTPS port (the one bound, when 0 was asked).</summary>
        public int Port { get; private set; }

        /// <summary>The bridge id, 16 uppercase hex characters, from the data's bridge resource.</summary>
        public string BridgeId { get; }

        /// <summary>Every username granted and not revoked.</summary>
        public IReadOnlyCollection<string> Usernames
        {
            get { lock (gate) return users.ToList(); }
        }

        /// <summary>Raised with each username granted.</summary>
        public event Action<string> Granted;

        public HueBridgeServer(int port, string dataFile = null)
        {
            Port = port;
            JToken data = Json(File.ReadAllText(dataFile ?? Path.Combine(AppContext.BaseDirectory, "home.json")));
            resources = ((data as JObject)?["data"] ?? data).OfType<JObject>().ToList();
            BridgeId = (Of("bridge")?.Value<string>("bridge_id") ?? "001788fffe123456").ToUpperInvariant();
        }


        #region Server

        /// <summary>Starts answering on 127.0.0.1:Port (again after Stop), advertising over mDNS when asked.</summary>
        public void Start(bool advertise = true)
        {
            lock (gate)
            {
                if (app != null)
                    return;

                certificate = certificate ?? MakeCertificate();
                WebApplicationBuilder builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
                builder.WebHost.UseKestrelCore().ConfigureKestrel(o => o.Listen(IPAddress.Loopback, Port, l => l.UseHttps(certificate)));
                builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(2));
                builder.Services.AddSingleton<IHostLifetime, NoLifetime>();
                app = builder.Build();
                app.Run(Handle);
                app.StartAsync().GetAwaiter().GetResult();
                Port = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First()).Port;
                if (advertise)
                    Advertise();
            }
        }

        /// <summary>Stops answering: the listener, open streams and mDNS close; resources and usernames stay.</summary>
        public void Stop()
        {
            WebApplication old;
            lock (gate)
            {
                old = app;
                app = null;
                foreach (Listener l in listeners)
                {
                    l.Abort = true;
                    l.End.Cancel();
                }

                discovery?.Dispose();
                mdns?.Dispose();
                loopback?.Dispose();
                discovery = null;
                mdns = null;
                loopback = null;
            }

            if (old != null)
            {
                old.StopAsync().GetAwaiter().GetResult();
                ((IDisposable)old).Dispose();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private static X509Certificate2 MakeCertificate()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=Hue Bridge stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder san = new SubjectAlternativeNameBuilder();
                san.AddIpAddress(IPAddress.Loopback);
                san.AddDnsName("localhost");
                request.CertificateExtensions.Add(san.Build());
                using (X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
                }
            }
        }

        #endregion


        #region HTTP

        private async Task Handle(HttpContext ctx)
        {
            string path = (ctx.Request.Path.Value ?? string.Empty).TrimEnd('/');
            string method = ctx.Request.Method;
            string body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            string key = ctx.Request.Headers["hue-application-key"].FirstOrDefault();
            bool signed;
            lock (gate)
                signed = key != null && users.Contains(key);

            if (path == "/api" && method == "GET")
                await Reply(ctx, 200, Config());
            else if (path == "/api" && method == "POST")
                await Reply(ctx, 200, Link(body));
            else if (path != "/eventstream/clip/v2" && path != "/api/0/resource" && !path.StartsWith("/api/0/resource/"))
                await Reply(ctx, 404, NotFound);
            else if (!signed)
                await Reply(ctx, 403, Unauthorized);
            else if (path == "/eventstream/clip/v2")
                await Stream(ctx, key);
            else
            {
                string[] parts = path.Substring(15).Split('/', StringSplitOptions.RemoveEmptyEntries);
                string type = parts.FirstOrDefault();
                string id = parts.Skip(1).FirstOrDefault();
                int status;
                string answer;
                lock (gate)
                    status = method == "GET" ? Get(type, id, out answer) : method == "PUT" && id != null ? Put(type, id, body, out answer) : Refuse(405, "method not allowed", out answer);
                await Reply(ctx, status, answer);
            }
        }

        private static async Task Reply(HttpContext ctx, int status, string json)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync(json);
        }

        private static int Refuse(int status, string description, out string answer)
        {
            answer = "{\"errors\":[{\"description\":\"" + description + "\"}],\"data\":[]}";
            return status;
        }

        // GET /api/0/resource[/type[/id]], under the gate.
        private int Get(string type, string id, out string answer)
        {
            JArray data = new JArray(resources.Where(r => (type == null || r.Value<string>("type") == type) && (id == null || r.Value<string>("id") == id)));
            if (id != null && data.Count == 0)
                return Refuse(404, "Not Found", out answer);
            answer = new JObject { ["errors"] = new JArray(), ["data"] = data }.ToString(Formatting.None);
            return 200;
        }

        // PUT /api/0/resource/type/id, under the gate.
        private int Put(string type, string id, string body, out string answer)
        {
            JObject target = Find(id);
            if (target == null || target.Value<string>("type") != type)
                return Refuse(404, "Not Found", out answer);

            JObject patch;
            try
            {
                patch = (JObject)Json(body);
            }
            catch (Exception ex) when (ex is JsonException || ex is InvalidCastException)
            {
                return Refuse(400, "body contains invalid json", out answer);
            }

            // The stub accepts any body object and merges it, dropping only id, id_v1, type, owner
            // and dynamics. A real bridge validates the body and answers with errors for unknown
            // or read-only properties.
            Publish("update", Apply(target, patch, false));
            answer = new JObject { ["data"] = new JArray(new JObject { ["rid"] = id, ["rtype"] = type }), ["errors"] = new JArray() }.ToString(Formatting.None);
            return 200;
        }

        // GET /api, for anyone: name, bridgeid, modelid, swversion of the bridge's device.
        private string Config()
        {
            lock (gate)
            {
                JObject device = Find(OwnerOf(Of("bridge")));
                JObject product = device?["product_data"] as JObject;
                string software = product?.Value<string>("software_version") ?? "1.67.1967054020";
                // A real bridge's public config has more fields than this, such as mac,
                // datastoreversion and factorynew. Here apiversion is fixed whatever the data
                // holds.
                return new JObject
                {
                    ["name"] = (device?["metadata"] as JObject)?.Value<string>("name") ?? "Hue Bridge",
                    ["bridgeid"] = BridgeId,
                    ["modelid"] = product?.Value<string>("model_id") ?? "BSB002",
                    ["swversion"] = software.Substring(software.LastIndexOf('.') + 1),
                    ["apiversion"] = "1.67.0"
                }.ToString(Formatting.None);
            }
        }

        // POST /api with {"devicetype": …}: a new username while the link button is pressed, else error 101.
        private string Link(string body)
        {
            string error = "{\"type\":5,\"address\":\"/\",\"description\":\"invalid/missing parameters in body\"}";
            string user = null;
            try
            {
                // Only devicetype is checked. A real bridge also honors generateclientkey and
                // returns a clientkey alongside the username, which this stub never does.
                if ((Json(body) as JObject)?["devicetype"] != null)
                {
                    error = "{\"type\":101,\"address\":\"\",\"description\":\"link button not pressed\"}";
                    const string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
                    lock (gate)
                        if (DateTime.UtcNow <= linkUntil)
                        {
                            user = string.Concat(Enumerable.Range(0, 40).Select(i => letters[RandomNumberGenerator.GetInt32(letters.Length)]));
                            users.Add(user);
                        }
                }
            }
            catch (JsonException)
            {
            }

            if (user == null)
                return "[{\"error\":" + error + "}]";
            Granted?.Invoke(user);
            return "[{\"success\":{\"username\":\"" + user + "\"}}]";
        }

        // GET /eventstream/clip/v2: held open, one server-sent event per change.
        private async Task Stream(HttpContext ctx, string user)
        {
            Listener me = new Listener { User = user };
            lock (gate)
                listeners.Add(me);

            try
            {
                ctx.Response.ContentType = "text/event-stream";
                ctx.Response.Headers.CacheControl = "no-cache";
                await ctx.Response.WriteAsync(": hi\n\n");
                await ctx.Response.Body.FlushAsync();
                using (CancellationTokenSource end = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, me.End.Token))
                {
                    while (true)
                    {
                        await ctx.Response.WriteAsync(await me.Queue.Reader.ReadAsync(end.Token), end.Token);
                        await ctx.Response.Body.FlushAsync(end.Token);
                    }
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is IOException)
            {
            }
            finally
            {
                lock (gate)
                    listeners.Remove(me);
            }

            if (me.Abort)
                ctx.Abort();
        }

        #endregion


        #region Resources, as a person, the device itself or another app changes them

        /// <summary>Presses the link button: POST /api grants usernames for LinkSeconds.</summary>
        public void PressLinkButton()
        {
            lock (gate)
                linkUntil = DateTime.UtcNow.AddSeconds(LinkSeconds);
        }

        /// <summary>Revokes a username and closes its event streams. Returns whether it was granted.</summary>
        public bool Revoke(string username)
        {
            lock (gate)
            {
                foreach (Listener l in listeners.Where(l => l.User == username))
                    l.End.Cancel();
                return users.Remove(username ?? string.Empty);
            }
        }

        /// <summary>
        /// Changes a resource as the device itself or another app would, and streams it even when nothing changed (a
        /// button pressed twice is two events). A *_report without its time gets now; a button or rotary report also
        /// becomes its last_event. Returns false for an unknown id.
        /// </summary>
        public bool Change(string id, JObject patch)
        {
            lock (gate)
            {
                JObject target = Find(id);
                if (target == null)
                    return false;

                patch = (JObject)patch.DeepClone();
                foreach (JProperty report in patch.Descendants().OfType<JProperty>().Where(p => p.Name.EndsWith("_report") && p.Value is JObject).ToList())
                {
                    string stamp = report.Name == "button_report" || report.Name == "rotary_report" ? "updated" : "changed";
                    report.Value[stamp] = report.Value[stamp] ?? DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
                }

                if (patch["button"]?["button_report"] is JObject press)
                    patch["button"]["last_event"] = patch["button"]["last_event"] ?? press["event"];
                if (patch["relative_rotary"]?["rotary_report"] is JObject turn)
                    patch["relative_rotary"]["last_event"] = patch["relative_rotary"]["last_event"] ?? new JObject { ["action"] = turn["action"], ["rotation"] = turn["rotation"] };

                Publish("update", Apply(target, patch, true));
                return true;
            }
        }

        /// <summary>Adds (or replaces) a resource, making an id when it has none, and streams an add event. Returns its id.</summary>
        public string Add(JObject resource)
        {
            JObject copy = (JObject)resource.DeepClone();
            if (copy["id"] == null)
                copy.AddFirst(new JProperty("id", Guid.NewGuid().ToString()));
            string id = copy.Value<string>("id");
            lock (gate)
            {
                resources.RemoveAll(r => r.Value<string>("id") == id);
                resources.Add(copy);
                Publish("add", new List<JObject> { (JObject)copy.DeepClone() });
            }

            return id;
        }

        /// <summary>Deletes a resource and those it owns (a device's services), streaming a delete event.</summary>
        public bool Delete(string id)
        {
            lock (gate)
            {
                List<JObject> gone = new List<JObject>();
                for (JObject r = Find(id); r != null; r = resources.Except(gone).FirstOrDefault(o => gone.Any(g => g.Value<string>("id") == OwnerOf(o))))
                    gone.Add(r);
                resources.RemoveAll(gone.Contains);
                Publish("delete", gone.Select(r => new JObject { ["id"] = r["id"], ["type"] = r["type"] }).ToList());
                return gone.Count > 0;
            }
        }

        /// <summary>A copy of one resource, or null.</summary>
        public JObject Resource(string id)
        {
            lock (gate)
                return (JObject)Find(id)?.DeepClone();
        }

        /// <summary>A copy of every resource.</summary>
        public List<JObject> Snapshot()
        {
            lock (gate)
                return resources.Select(r => (JObject)r.DeepClone()).ToList();
        }

        // Parses JSON keeping date-like strings as they came.
        internal static JToken Json(string text)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.Load(reader);
            }
        }

        private JObject Find(string id)
        {
            return id == null ? null : resources.FirstOrDefault(r => r.Value<string>("id") == id);
        }

        private JObject Of(string type)
        {
            return resources.FirstOrDefault(r => r.Value<string>("type") == type);
        }

        private static string OwnerOf(JObject resource)
        {
            return (resource?["owner"] as JObject)?.Value<string>("rid");
        }

        // Applies a patch as the bridge does: a scene recall sets its lights, a grouped light its lights, and grouped
        // lights follow their lights. Returns the update entries to stream. Under the gate.
        private List<JObject> Apply(JObject target, JObject patch, bool always)
        {
            List<JObject> updates = new List<JObject>();
            patch = (JObject)patch.DeepClone();
            foreach (string field in new[] { "id", "id_v1", "type", "owner", "dynamics" })
                patch.Remove(field);

            string type = target.Value<string>("type");
            if (type == "scene" && patch.Remove("recall"))
            {
                // The contents of recall (its action, duration and dimming) are ignored here. The
                // scene's status becomes "static" and its stored actions apply as they are. A real
                // bridge honors the recall, for example action dynamic_palette.
                patch["status"] = new JObject { ["active"] = "static" };
                foreach (JObject action in (target["actions"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    JObject light = Find((action["target"] as JObject)?.Value<string>("rid"));
                    if (light != null && action["action"] is JObject state)
                        Set(light, state, false, updates);
                }
            }

            Set(target, patch, always, updates);

            if (type == "grouped_light")
                foreach (JObject light in Members(target))
                {
                    JObject state = new JObject();
                    foreach (string field in new[] { "on", "dimming", "color", "color_temperature" })
                        if (patch[field] != null && light[field] != null)
                            state[field] = patch[field];
                    Set(light, state, false, updates);
                }

            if (updates.Any(u => u.Value<string>("type") == "light"))
                foreach (JObject group in resources.Where(r => r.Value<string>("type") == "grouped_light").ToList())
                    Follow(group, updates);

            return updates;
        }

        // Merges a patch into one resource (without dynamics; color and mirek set mirek_valid) and records its update
        // entry when it changed, or always.
        private static void Set(JObject resource, JObject patch, bool always, List<JObject> updates)
        {
            patch = (JObject)patch.DeepClone();
            // Dynamics is dropped and the new state applies at once, where a real bridge fades to
            // it over dynamics.duration.
            patch.Remove("dynamics");
            if (patch["color"] != null && resource["color_temperature"] != null && patch["color_temperature"] == null)
                patch["color_temperature"] = new JObject { ["mirek_valid"] = false };
            if (patch["color_temperature"] is JObject ct && ct["mirek"] != null && ct["mirek"].Type != JTokenType.Null)
                ct["mirek_valid"] = true;

            string before = resource.ToString(Formatting.None);
            resource.Merge(patch, merging);
            if (!always && resource.ToString(Formatting.None) == before)
                return;

            string id = resource.Value<string>("id");
            JObject entry = updates.FirstOrDefault(u => u.Value<string>("id") == id);
            if (entry == null)
            {
                entry = new JObject { ["id"] = id, ["id_v1"] = resource["id_v1"], ["owner"] = resource["owner"], ["type"] = resource["type"] };
                foreach (JProperty empty in entry.Properties().Where(p => p.Value.Type == JTokenType.Null).ToList())
                    empty.Remove();
                updates.Add(entry);
            }

            entry.Merge(patch, merging);
        }

        // The lights of a grouped light: a room's are those its child devices own, a zone's its child lights.
        private List<JObject> Members(JObject groupedLight)
        {
            HashSet<string> children = new HashSet<string>((Find(OwnerOf(groupedLight))?["children"] as JArray ?? new JArray()).Select(c => c.Value<string>("rid")));
            return resources.Where(r => r.Value<string>("type") == "light" && (children.Contains(r.Value<string>("id")) || children.Contains(OwnerOf(r)))).ToList();
        }

        // A grouped light follows its lights: on when any is on, the mean brightness of those on.
        private void Follow(JObject groupedLight, List<JObject> updates)
        {
            List<JObject> members = Members(groupedLight);
            if (members.Count == 0)
                return;

            List<JObject> lit = members.Where(l => l["on"]?.Value<bool?>("on") == true).ToList();

            JObject state = new JObject { ["on"] = new JObject { ["on"] = lit.Count > 0 } };
            List<double> levels = lit.Select(l => l["dimming"]?.Value<double?>("brightness")).Where(b => b.HasValue).Select(b => b.Value).ToList();
            if (levels.Count > 0)
                state["dimming"] = new JObject { ["brightness"] = Math.Round(levels.Average(), 2) };
            Set(groupedLight, state, false, updates);
        }

        // Streams one event to every open stream. Under the gate, so events keep their order.
        private void Publish(string kind, List<JObject> data)
        {
            if (data.Count == 0)
                return;

            JObject message = new JObject
            {
                ["creationtime"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                ["id"] = Guid.NewGuid().ToString(),
                ["type"] = kind,
                ["data"] = new JArray(data)
            };
            string text = "id: " + (++eventNo) + ":0\ndata: [" + message.ToString(Formatting.None) + "]\n\n";
            foreach (Listener l in listeners)
                l.Queue.Writer.TryWrite(text);
        }

        #endregion


        #region mDNS

        // Advertises _hue._tcp at 127.0.0.1 on the loopback interface only. Makaretu gets no interface, so it joins and
        // sends on none (given lo, its send socket also joins the group on the default route's interface, eth0); it
        // receives and decodes on its 0.0.0.0:5353 socket, and our socket bound to 127.0.0.1 sends. Under the gate.
        private void Advertise()
        {
            loopback = new UdpClient(AddressFamily.InterNetwork);
            loopback.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            loopback.Client.Bind(new IPEndPoint(IPAddress.Loopback, 5353));
            loopback.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(mdnsGroup.Address, IPAddress.Loopback));
            loopback.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());

            mdns = new MulticastService(nics => Enumerable.Empty<NetworkInterface>()) { UseIpv6 = false };
            discovery = new ServiceDiscovery(mdns);
            ServiceProfile profile = new ServiceProfile("Hue Bridge - " + BridgeId.Substring(10), "_hue._tcp", (ushort)Port, new[] { IPAddress.Loopback });
            profile.AddProperty("bridgeid", BridgeId.ToLowerInvariant());
            // The advertised model id is fixed to BSB002, while the data's model_id only reaches
            // GET /api. A real bridge advertises its own model.
            profile.AddProperty("modelid", "BSB002");
            discovery.Advertise(profile);
            mdns.QueryReceived += Answer;
            mdns.Start();

            Message hello = new Message { QR = true, AA = true };
            hello.Answers.Add(new PTRRecord { Name = profile.QualifiedServiceName, DomainName = profile.FullyQualifiedName });
            hello.Answers.AddRange(profile.Resources);
            Send(loopback, hello, mdnsGroup);
        }

        // Answers a query from this machine out of the advertised records.
        private void Answer(object sender, MessageEventArgs e)
        {
            ServiceDiscovery sd = discovery;
            if (sd == null || !IPAddress.IsLoopback(e.RemoteEndPoint.Address))
                return;

            Message answer = sd.NameServer.ResolveAsync(e.Message).Result;
            if (answer.Status != MessageStatus.NoError || answer.Answers.Count == 0)
                return;

            answer.AA = true;
            answer.Id = e.IsLegacyUnicast ? e.Message.Id : (ushort)0;
            if (!e.IsLegacyUnicast)
                answer.Questions.Clear();
            Send(loopback, answer, e.IsLegacyUnicast ? e.RemoteEndPoint : mdnsGroup);
        }

        private static void Send(UdpClient socket, Message message, IPEndPoint to)
        {
            try
            {
                byte[] bytes = message.ToByteArray();
                socket?.Send(bytes, bytes.Length, to);
            }
            catch (Exception ex) when (ex is ObjectDisposedException || ex is SocketException)
            {
            }
        }

        #endregion
    }
}
