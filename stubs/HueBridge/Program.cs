// A stand-in for a Philips Hue bridge: the console program around HueBridgeServer, for a person or a script.
using System;
using System.Linq;
using System.Threading;

using Newtonsoft.Json.Linq;

namespace HueBridgeStandIn
{
    internal static class Program
    {
        /// <summary>
        /// HueBridge [port (8443)] [data file (home.json)] [--no-mdns], then commands on stdin; at the end of stdin it
        /// runs until killed.
        /// </summary>
        public static int Main(string[] args)
        {
            bool advertise = !args.Contains("--no-mdns");
            args = args.Where(a => a != "--no-mdns").ToArray();
            // The port defaults to 8443 when no argument is given, unlike a real Hue bridge, which
            // serves its HTTPS API on port 443.
            int port = args.Length > 0 ? int.Parse(args[0]) : 8443;
            using (HueBridgeServer server = new HueBridgeServer(port, args.Length > 1 ? args[1] : null))
            {
                server.Granted += user => Console.WriteLine("granted username " + user);
                server.Start(advertise);
                Console.WriteLine("Hue bridge stand-in " + server.BridgeId + " on https://127.0.0.1:" + server.Port);
                Console.WriteLine("commands: press, revoke <user>, change <id> <json>, add <json>, delete <id>, list, off, on, quit");

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    try
                    {
                        if (!Command(server, line.Trim(), advertise))
                            return 0;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("error: " + ex.Message);
                    }
                }

                Thread.Sleep(Timeout.Infinite);
            }

            return 0;
        }

        private static bool Command(HueBridgeServer server, string line, bool advertise)
        {
            string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string verb = words.Length > 0 ? words[0] : string.Empty;
            string rest = line.Length > verb.Length ? line.Substring(verb.Length).Trim() : string.Empty;

            switch (verb)
            {
                case "":
                    break;
                // A real bridge's link button is a physical button on the device; here the press
                // is simulated by typing the command.
                case "press":
                    server.PressLinkButton();
                    Console.WriteLine("link button pressed for " + HueBridgeServer.LinkSeconds + " s");
                    break;
                case "revoke":
                    Console.WriteLine(server.Revoke(rest) ? "revoked " + rest : "no such username");
                    break;
                case "change":
                    Console.WriteLine(words.Length == 3 && server.Change(words[1], (JObject)HueBridgeServer.Json(words[2])) ? "changed" : "no such resource");
                    break;
                case "add":
                    Console.WriteLine("added " + server.Add((JObject)HueBridgeServer.Json(rest)));
                    break;
                case "delete":
                    Console.WriteLine(server.Delete(rest) ? "deleted" : "no such resource");
                    break;
                case "list":
                    foreach (JObject r in server.Snapshot())
                    {
                        string name = (r["metadata"] as JObject)?.Value<string>("name");
                        if (name == null)
                            name = ((server.Resource((r["owner"] as JObject)?.Value<string>("rid") ?? string.Empty)?["metadata"]) as JObject)?.Value<string>("name");
                        Console.WriteLine(r.Value<string>("id") + "  " + r.Value<string>("type") + "  " + name);
                    }
                    Console.WriteLine("usernames: " + string.Join(" ", server.Usernames));
                    break;
                case "off":
                    server.Stop();
                    Console.WriteLine("off");
                    break;
                case "on":
                    server.Start(advertise);
                    Console.WriteLine("on, port " + server.Port);
                    break;
                case "quit":
                    return false;
                default:
                    Console.WriteLine("unknown command: " + verb);
                    break;
            }

            return true;
        }
    }
}
