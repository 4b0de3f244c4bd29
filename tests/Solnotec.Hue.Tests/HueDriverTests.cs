/*
 * Runs the driver end to end through Host against HueBridgeServer. The tests cover linking, stored
 * keys and discovery, and how commands land on bridge resources. They also cover how bridge
 * changes, sensor reports and button events come back as device state and events, and how outages,
 * revoked usernames and dropped streams are handled. Resources are named by short prefixes that Id
 * expands to full ids, and At reads their JSON fields. Both directions are asynchronous, so most
 * checks poll with Host.Until.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;

using Newtonsoft.Json.Linq;

using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Platform;

using Xunit;

namespace SOLNOTEC.Tests
{
    // The Hue driver as Crestron Home runs it, against the bridge stand-in.
    public class HueDriverTests
    {
        /// <summary>
        /// Eight-character id prefixes of the bridge resources behind the Sofa lamp, the Reading
        /// lamp, the plug and the Relax scene.
        /// </summary>
        const string Sofa = "1a000001", Reading = "1a000002", Plug = "1a000003", Relax = "5c000001";

        /// <summary>
        /// Reuses the prefix's last two characters as the id's ending, e.g. Id("1a000001") gives
        /// "1a000001-0000-4000-8000-000000000001".
        /// </summary>
        static string Id(string p) => $"{p}-0000-4000-8000-0000000000{p.Substring(6)}";

        /// <summary>
        /// Yields null when the bridge has no such resource or the path is absent.
        /// </summary>
        static JToken At(Host h, string id, string path) => h.Bridge.Resource(Id(id))?.SelectToken(path);

        static bool IsOn(Host h, string id) => (bool)At(h, id, "on.on");

        [Fact]
        public void linking_by_address_pairs_the_home()
        {
            using var h = new Host();
            h.Link();

            // Paired devices are keyed by name, so a repeated name would make ToDictionary throw.
            // Groups such as Living room pair as lights, and a scene, a button and each sensor
            // service pair as sensors named after their device plus the service.
            var devices = h.Platform.Paired.ToDictionary(d => d.Name, d => d.UxCategory.ToString());
            Assert.Equal("Light", devices["Sofa lamp"]);
            Assert.Equal("Light", devices["Living room"]);
            Assert.Equal("Light", devices["Reading corner"]);
            Assert.Equal("Outlet", devices["Coffee machine"]);
            Assert.Equal("Sensor", devices["Living room Relax"]);
            Assert.Equal("Sensor", devices["Hallway dial Button 1"]);
            Assert.Equal("Sensor", devices["Hallway sensor Motion"]);
            Assert.Equal("Sensor", devices["Front door Contact"]);
            Assert.Equal("Sensor", devices["Front door Battery"]);
        }

        [Fact]
        public void a_malformed_or_silent_address_shows_at_LinkIP_and_the_link_is_tried_again()
        {
            // The bridge is not started, so the valid address is silent at first. The Host already
            // fixed its port, so that address becomes right once the bridge starts.
            using var h = new Host(start: false);

            // The two addresses are separated by "; ". The LinkIP error echoes the malformed one
            // and reports that no bridge answered.
            var error = h.Apply(("LinkIP", "127.0.0.1:x; " + h.LinkIP))["LinkIP"];

            Assert.StartsWith("Some IP Addresses are incorrect: 127.0.0.1:x; ", error);
            Assert.Contains("No bridge was found.", error);
            // Starting the bridge and pressing its button later must still lead to pairing within
            // 20 seconds, with no second Apply, so the link is retried.
            h.Bridge.Start(false);
            h.Bridge.PressLinkButton();
            Assert.True(Host.Until(() => h.Device("Sofa lamp") != null, 20));
        }

        [Fact]
        public void pairing_waits_for_the_link_button_and_a_restart_uses_the_saved_key()
        {
            using var h = new Host();

            // Without a button press, applying the address returns a prompt instead of linking,
            // and nothing is paired yet.
            Assert.Contains("Please press the sync button on the bridge: ", h.Apply(("LinkIP", h.LinkIP))["LinkIP"]);
            Assert.Null(h.Device("Sofa lamp"));
            h.Bridge.PressLinkButton();
            Assert.True(Host.Until(() => h.Device("Sofa lamp") != null, 20));
            // The key stored under LinkKeys contains the one username the bridge issued.
            var key = h.Saved["LinkKeys"];
            Assert.Contains(h.Bridge.Usernames.Single(), key);

            // With the stored key applied alongside the address, pairing is complete by the time
            // Apply returns, and the bridge issues no second username.
            h.Restart();
            Assert.Null(h.Apply(("LinkIP", h.LinkIP), ("LinkKeys", key)));
            Assert.NotNull(h.Device("Sofa lamp"));
            Assert.Single(h.Bridge.Usernames);
        }

        [Fact]
        public void stored_keys_keep_only_whole_pairs()
        {
            // Only entries with both a name and a value are kept. "=x" has no name, "bare" has no
            // "=" and "empty=" has no value, so two pairs remain in their order.
            using var hue = new SOLNOTECHue { keys = "001788fffe123456=abc;=x;bare;empty=;127.0.0.1:8443=def" };

            Assert.Equal("001788fffe123456=abc;127.0.0.1:8443=def", hue.keys);
        }

        [Fact]
        public void an_advertised_bridge_is_found_without_an_address()
        {
            using var h = new Host(advertise: true);
            h.Bridge.PressLinkButton();

            // An empty LinkIP makes the driver find the advertised bridge, and the lamp is paired
            // by the time Apply returns.
            Assert.Null(h.Apply(("LinkIP", "")));
            Assert.NotNull(h.Device("Sofa lamp"));
        }

        [Fact]
        public void light_commands_reach_the_bridge_as_the_light_can_take_them()
        {
            using var h = new Host();
            h.Link();

            // Reading lamp has no color command, so colour is offered only to lights that take it.
            Assert.DoesNotContain("color", h.Device("Reading lamp").Commands.Keys);
            // Level 50 lands as brightness 50, and the colour "120,100" moves the xy point's y
            // above 0.5. 3000 K becomes 333 mirek, since mirek is 1,000,000 over kelvin (1,000,000
            // / 3000 ≈ 333).
            h.Send("Sofa lamp", "level", "50");
            Assert.True(Host.Until(() => (double)At(h, Sofa, "dimming.brightness") == 50D));
            h.Send("Sofa lamp", "color", "120,100");
            Assert.True(Host.Until(() => (double)At(h, Sofa, "color.xy.y") > 0.5));
            h.Send("Sofa lamp", "temperature", "3000");
            Assert.True(Host.Until(() => (int)At(h, Sofa, "color_temperature.mirek") == 333));
            h.Send("Sofa lamp", "off");
            Assert.True(Host.Until(() => !IsOn(h, Sofa)));

            // Two single lights switched on back to back must both be on within a second.
            var watch = Stopwatch.StartNew();
            h.Send("Sofa lamp", "on");
            h.Send("Reading lamp", "on");
            Assert.True(Host.Until(() => IsOn(h, Sofa) && IsOn(h, Reading)));
            Assert.True(watch.ElapsedMilliseconds < 1000);
        }

        [Fact]
        public void a_colour_set_while_off_is_sent_with_the_next_on()
        {
            using var h = new Host();
            h.Link();
            h.Send("Sofa lamp", "off");
            // The driver must see the lamp as off before the colour is sent.
            Assert.True(Host.Until(() => h.State("Sofa lamp", "on") == "False"));
            var x = (double)At(h, Sofa, "color.xy.x");

            // A colour sent while off must leave the bridge's x unchanged for 1.5 s and then
            // arrive together with the next on.
            h.Send("Sofa lamp", "color", "240,100");
            Thread.Sleep(1500);
            Assert.Equal(x, (double)At(h, Sofa, "color.xy.x"));
            h.Send("Sofa lamp", "on");
            Assert.True(Host.Until(() => IsOn(h, Sofa) && (double)At(h, Sofa, "color.xy.x") != x));
        }

        [Fact]
        public void colour_survives_the_trip_to_xy_and_back()
        {
            // Hue 1/3 and saturation 1 must come back from xy to within two decimal places.
            HueColor.toXY(1D / 3D, 1D, out var x, out var y);
            HueColor.fromXY(x, y, out var hue, out var saturation);

            Assert.Equal(1D / 3D, hue, 2);
            Assert.Equal(1D, saturation, 2);
        }

        [Fact]
        public void a_room_light_switches_its_lights()
        {
            using var h = new Host();
            h.Link();

            var watch = Stopwatch.StartNew();
            // The Living room group switches both lamps off on the bridge, and the driver's own
            // Sofa lamp state follows. Reading corner then switches both on again.
            h.Send("Living room", "off");
            Assert.True(Host.Until(() => !IsOn(h, Sofa) && !IsOn(h, Reading)));
            Assert.True(Host.Until(() => h.State("Sofa lamp", "on") == "False"));
            h.Send("Reading corner", "on");
            Assert.True(Host.Until(() => IsOn(h, Sofa) && IsOn(h, Reading)));
            // The group sequence must take at least a second, unlike the two single-light commands
            // above.
            Assert.True(watch.ElapsedMilliseconds >= 1000);
        }

        [Fact]
        public void a_scene_button_recalls_its_scene()
        {
            using var h = new Host();
            h.Link();

            h.Send("Living room Relax", "press");
            // Pressing the scene's button makes the bridge report the Relax scene as active with
            // status "static".
            Assert.True(Host.Until(() => (string)At(h, Relax, "status.active") == "static"));
        }

        [Fact]
        public void a_plug_is_an_outlet()
        {
            using var h = new Host();
            h.Link();

            h.Send("Coffee machine", "on");
            Assert.True(Host.Until(() => IsOn(h, Plug)));
            // The outlet reports its switch state under "state" as "on", not under "on" as True.
            Assert.True(Host.Until(() => h.State("Coffee machine", "state") == "on"));
        }

        [Fact]
        public void sensor_changes_reach_the_host_with_their_texts()
        {
            using var h = new Host();
            h.Link();

            // The battery level from the bridge's initial data reads as Low.
            Assert.Equal("Low", h.State("Front door Battery", "state"));
            // The motion report reads as "Motion" and "no_contact" reads as "Open". The
            // temperature from resource 7c000001 appears as Temperature on the HueSensor behind
            // the Hallway sensor Motion device.
            h.Bridge.Change(Id("30000001"), JObject.Parse("{'motion':{'motion':true,'motion_valid':true}}"));
            h.Bridge.Change(Id("c0000001"), JObject.Parse("{'contact_report':{'state':'no_contact'}}"));
            h.Bridge.Change(Id("7c000001"), JObject.Parse("{'temperature':{'temperature':25.5,'temperature_valid':true}}"));
            Assert.True(Host.Until(() => h.State("Hallway sensor Motion", "state") == "Motion"));
            Assert.True(Host.Until(() => h.State("Front door Contact", "state") == "Open"));
            var motion = (HueSensor)((CPLLCSDKPairedBinarySensor)h.Device("Hallway sensor Motion")).Pairing;
            Assert.True(Host.Until(() => motion.Temperature == 25.5));
        }

        [Fact]
        public void a_button_press_raises_its_event_and_each_dial_direction_is_a_button()
        {
            using var h = new Host();
            h.Link();

            // Each rotation direction of the dial is its own device, and both are online.
            Assert.Equal("True", h.State("Hallway dial Rotate right", "online"));
            Assert.Equal("True", h.State("Hallway dial Rotate left", "online"));
            // An initial_press raises "pressed" on Button 1, and a counter_clock_wise rotation
            // raises "pressed" on Rotate left.
            h.Bridge.Change(Id("b7000001"), JObject.Parse("{'button':{'button_report':{'event':'initial_press'}}}"));
            Assert.True(Host.Until(() => h.Events.Contains("Hallway dial Button 1: pressed")));
            h.Bridge.Change(Id("7e000001"), JObject.Parse("{'relative_rotary':{'rotary_report':{'action':'start','rotation':{'direction':'counter_clock_wise','steps':30,'duration':400}}}}"));
            Assert.True(Host.Until(() => h.Events.Contains("Hallway dial Rotate left: pressed")));
        }

        [Fact]
        public void changes_on_the_bridge_reach_the_host()
        {
            using var h = new Host();
            h.Link();

            // An off change, a rename, an added light and a deletion each flow from the bridge to
            // the driver. The deleted Reading lamp stays paired but goes offline.
            h.Bridge.Change(Id(Sofa), JObject.Parse("{'on':{'on':false}}"));
            Assert.True(Host.Until(() => h.State("Sofa lamp", "on") == "False"));
            h.Bridge.Change(Id(Sofa), JObject.Parse("{'metadata':{'name':'Couch lamp'}}"));
            Assert.True(Host.Until(() => h.State("Sofa lamp", "name") == "Couch lamp"));
            h.Bridge.Add(JObject.Parse("{'id':'1a000009-0000-4000-8000-000000000009','type':'light','metadata':{'name':'Desk lamp'},'on':{'on':true}}"));
            Assert.True(Host.Until(() => h.Device("Desk lamp") != null));
            h.Bridge.Delete(Id(Reading));
            Assert.True(Host.Until(() => h.State("Reading lamp", "online") == "False"));
        }

        [Fact]
        public void a_dropped_event_stream_is_reopened()
        {
            using var h = new Host();
            h.Link();

            // Restarting the bridge drops the driver's event stream. A change made after a 3 s
            // pause must still arrive, so the stream was opened again.
            h.Bridge.Stop();
            h.Bridge.Start(false);
            Thread.Sleep(3000);
            h.Bridge.Change(Id(Sofa), JObject.Parse("{'on':{'on':false}}"));
            Assert.True(Host.Until(() => h.State("Sofa lamp", "on") == "False"));
        }

        [Fact]
        public void a_silent_bridge_makes_its_devices_unavailable_until_it_answers()
        {
            using var h = new Host();
            h.Link();

            // After a command is sent to the stopped bridge, the lamp and the plug both read
            // offline. Once the bridge is back they return within 75 seconds.
            h.Bridge.Stop();
            h.Send("Sofa lamp", "off");
            Assert.True(Host.Until(() => h.State("Sofa lamp", "online") == "False" && h.State("Coffee machine", "online") == "False"));
            h.Bridge.Start(false);
            Assert.True(Host.Until(() => h.State("Sofa lamp", "online") == "True", 75));
        }

        [Fact]
        public void a_device_that_loses_connectivity_is_unavailable()
        {
            using var h = new Host();
            h.Link();

            // A connectivity_issue on resource 2b000002 takes only the Sofa lamp offline and
            // leaves the Reading lamp online.
            h.Bridge.Change(Id("2b000002"), JObject.Parse("{'status':'connectivity_issue'}"));
            Assert.True(Host.Until(() => h.State("Sofa lamp", "online") == "False"));
            Assert.Equal("True", h.State("Reading lamp", "online"));
        }

        [Fact]
        public void a_refused_username_is_cleared_and_stored()
        {
            using var h = new Host();
            h.Link();

            // Once the bridge revokes the username, the driver stores an empty LinkKeys within 75
            // seconds and the lamp reads offline.
            h.Bridge.Revoke(h.Bridge.Usernames.Single());
            Assert.True(Host.Until(() => h.Saved["LinkKeys"] == string.Empty, 75));
            Assert.Equal("False", h.State("Sofa lamp", "online"));
        }

        [Fact]
        public void an_outlet_picked_as_a_light_drives_the_plug_and_stays_a_light_after_a_restart()
        {
            using var h = new Host();
            h.Link();

            // Naming the plug in AsLights pairs Coffee machine as a Light that still switches the
            // plug and follows its state. Applying the same setting with the stored key after a
            // restart keeps it a Light.
            Assert.Null(h.Apply(("AsLights", "Coffee machine")));
            Assert.Equal("Light", h.Device("Coffee machine").UxCategory.ToString());
            h.Send("Coffee machine", "on");
            Assert.True(Host.Until(() => IsOn(h, Plug)));
            h.Bridge.Change(Id(Plug), JObject.Parse("{'on':{'on':false}}"));
            Assert.True(Host.Until(() => h.State("Coffee machine", "on") == "False"));

            h.Restart();
            Assert.Null(h.Apply(("LinkIP", h.LinkIP), ("LinkKeys", h.Saved["LinkKeys"]), ("AsLights", "Coffee machine")));
            Assert.Equal("Light", h.Device("Coffee machine").UxCategory.ToString());
        }
    }
}
