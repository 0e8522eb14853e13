/*
 * Runs the Rachio extension through a RachioHost Host against a fresh Cloud per test, and checks
 * the results in three places: the extension's Properties, the lines the host displayed and the
 * requests the cloud took. Each test configures through the host's field list and then drives the
 * extension with text commands such as "on 1" or "standby on". Changes that arrive later from
 * other threads, by webhook or by poll, are awaited with Cloud.waitFor rather than read at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RachioHost;
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>The Rachio extension, run as the example host runs it, against the cloud stand-in.</summary>
    public class ExtensionTests : IDisposable
    {
        private readonly Cloud cloud = new Cloud();
        /// <summary>
        /// Filled from whatever thread the extension reports on, so every read and write locks the
        /// list.
        /// </summary>
        private readonly List<string> shown = new List<string>();
        private readonly Host host;

        public ExtensionTests()
        {
            host = new Host(a => { lock (shown) shown.Add(a); });
        }

        /// <summary>
        /// Locks the Properties dictionary and returns null for a key that was never set, rather
        /// than throwing.
        /// </summary>
        private object property(string key)
        {
            lock (host.Extension.Properties) return host.Extension.Properties.TryGetValue(key, out object value) ? value : null;
        }

        private bool wasShown(string line)
        {
            lock (shown) return shown.Contains(line);
        }

        /// <summary>
        /// The controller serial travels in the username field and the webhook host in the password
        /// field; an empty webhook host leaves status to polling, as J7 shows.
        /// </summary>
        private List<string> configure(string serial = "SN-1001", string webhookHost = "", int webhookPort = 0, string licenseKey = "")
        {
            return host.configure(new[] { "rachioKey=" + Cloud.Key, "username=" + serial, "password=" + webhookHost, "webhookPort=" + webhookPort, "licenseKey=" + licenseKey });
        }

        public void Dispose()
        {
            // The host goes first so that its teardown, which deletes the webhook it registered
            // (see J6), still reaches a live cloud.
            host.Dispose();
            cloud.Dispose();
        }

        [Fact]
        public void J1_configuring_lists_the_enabled_zones_of_the_controller()
        {
            Assert.Empty(configure());
            // Slots 2 and 4 must read as empty strings, not null, so those items exist but carry
            // no name.
            Assert.Equal(new object[] { "Lawn", "Roses", "", "Hedge", "" }, Enumerable.Range(0, 5).Select(i => property($"item{i}.name")));
            Assert.True(wasShown("definition changed"));
            Assert.Equal(true, property("online"));
        }

        [Fact]
        public void J1_a_bad_key_an_empty_or_unknown_serial_give_field_errors()
        {
            // With a wrong key, both a key error and a username error come back; with a good key,
            // an empty or unknown serial gives only the key error.
            Assert.Equal(new[] { "rachioKey: Invalid Rachio API key", "username: Invalid username or password" }, host.configure(new[] { "rachioKey=wrong", "username=SN-1001" }));
            Assert.Equal(new[] { "rachioKey: Invalid Rachio API key" }, configure(serial: ""));
            Assert.Equal(new[] { "rachioKey: Invalid Rachio API key" }, configure(serial: "SN-9999"));
            Assert.Equal("", property("item0.name"));
        }

        [Fact]
        public void J2_turning_an_item_on_runs_its_zone()
        {
            configure();
            host.command("on 1");
            // Item 1 maps to zone-2, and with no run time set the start asks for 180 seconds.
            Assert.True(cloud.took("PUT zone/start {\"id\":\"zone-2\",\"duration\":180}"));
            Assert.Equal("running", property("item1.state"));
            Assert.Equal("idle", property("item0.state"));
            Assert.True(wasShown("event waterOn 1"));
        }

        [Fact]
        public void J3_turning_the_item_off_stops_watering()
        {
            configure();
            host.command("on 3");
            host.command("off 3");
            Assert.True(cloud.took("PUT device/stop_water {\"id\":\"device-1\"}"));
            // Stopping is sent for the whole device, so all sixteen items must be idle, not only
            // item 3.
            Assert.All(Enumerable.Range(0, 16), i => Assert.Equal("idle", property($"item{i}.state")));
            Assert.True(wasShown("event waterOff 3"));
        }

        [Fact]
        public void J4_the_run_time_in_minutes_sets_the_seconds_of_the_next_start_up_to_120_minutes()
        {
            configure();
            host.command("runTime 0 5");
            host.command("on 0");
            host.command("runTime 3 500");
            host.command("on 3");
            // Run time is set in minutes and sent in seconds: 5 becomes 300, and 500 is capped at
            // 120 minutes, so 7200 seconds are sent and item3.runTime reads back as the long 120.
            Assert.True(cloud.took("PUT zone/start {\"id\":\"zone-1\",\"duration\":300}"));
            Assert.True(cloud.took("PUT zone/start {\"id\":\"zone-4\",\"duration\":7200}"));
            Assert.Equal(120L, property("item3.runTime"));
        }

        [Fact]
        public void J5_standby_both_ways_and_when_changed_elsewhere()
        {
            configure(webhookHost: "127.0.0.1", webhookPort: Cloud.freePort());
            host.command("standby on");
            Assert.True(cloud.took("PUT device/off {\"id\":\"device-1\"}"));
            Assert.Equal(true, property("standby"));
            host.command("standby off");
            Assert.True(cloud.took("PUT device/on {\"id\":\"device-1\"}"));
            Assert.Equal(false, property("standby"));
            // A change made directly at the cloud, not through the host, reaches the extension
            // only asynchronously, hence the wait.
            cloud.call("PUT", "device/off", "{\"id\":\"device-1\"}");
            Assert.True(Cloud.waitFor(() => Equals(property("standby"), true)));
        }

        [Fact]
        public void J6_a_webhook_replaces_the_old_one_brings_live_status_and_goes_with_the_driver()
        {
            // An earlier webhook with the same externalId is put in place first; configuring must
            // delete it (webhook-1) and register its own at host, port and serial, which becomes
            // webhook-2 and is deleted when the host is disposed.
            cloud.call("POST", "notification/webhook", "{\"device\":{\"id\":\"device-1\"},\"externalId\":\"SOLNOTEC-SN-1001\",\"url\":\"http://127.0.0.1:1/old\",\"eventTypes\":[]}");
            int port = Cloud.freePort();
            configure(webhookHost: "127.0.0.1", webhookPort: port);
            Assert.True(cloud.took("DELETE notification/webhook/webhook-1"));
            Assert.Contains($"\"url\": \"http://127.0.0.1:{port}/SN-1001\"", cloud.call("GET", "notification/device-1/webhook"));
            cloud.call("PUT", "zone/start", "{\"id\":\"zone-4\",\"duration\":60}");
            Assert.True(Cloud.waitFor(() => Equals(property("item3.state"), "running")));
            Assert.True(Cloud.waitFor(() => wasShown("event waterOn 3")));
            host.Dispose();
            Assert.True(cloud.took("DELETE notification/webhook/webhook-2"));
        }

        [Fact]
        public void J7_without_a_webhook_host_a_run_started_elsewhere_shows_at_the_next_poll()
        {
            configure();
            // Right after the cloud change, item 0 is still idle, so the update can only come from
            // a later poll; the wait allows up to 70 seconds.
            cloud.call("PUT", "zone/start", "{\"id\":\"zone-1\",\"duration\":600}");
            Assert.Equal("idle", property("item0.state"));
            Assert.True(Cloud.waitFor(() => Equals(property("item0.state"), "running"), 70));
        }

        [Fact]
        public void J8_unlicensed_the_extension_shows_expired_after_setup_also_with_a_new_key()
        {
            configure();
            // No license is present here, so the property reads expired, and neither a known bad
            // key nor an unissued key changes that.
            Assert.Equal("expired", property("license"));
            configure(licenseKey: SOLNOTECLicensePaths.cBadKey);
            configure(licenseKey: "A-KEY-NOBODY-ISSUED");
            Assert.Equal("expired", property("license"));
        }

        [Fact]
        public void J9_the_debug_flag_switches_console_logging_on_and_off()
        {
            string flag = Path.Combine(SOLNOTECLicensePaths.cDebug, "Crestron Electronics.SOLNOTEC-SDK.Rachio.flag");
            StringWriter console = new StringWriter();
            TextWriter original = Console.Out;
            // Reads lock the same synchronized writer that the extension writes through, so text()
            // does not read the buffer while another thread is writing to it.
            TextWriter synced = TextWriter.Synchronized(console);
            Func<string> text = () => { lock (synced) return console.ToString(); };
            Console.SetOut(synced);
            try
            {
                Directory.CreateDirectory(SOLNOTECLicensePaths.cDebug);
                File.WriteAllText(flag, string.Empty);
                Assert.True(Cloud.waitFor(() => host.Extension.Settings.isTesting));
                configure();
                Assert.True(Cloud.waitFor(() => text().Contains("SOLNOTEC-SDK.Rachio: rachioConnect")));
                File.Delete(flag);
                Assert.True(Cloud.waitFor(() => !host.Extension.Settings.isTesting));
                Assert.True(Cloud.waitFor(() => text().Contains("Debugging disabled")));
                // Once logging is off, a command must leave the captured length unchanged after
                // half a second.
                int length = text().Length;
                host.command("standby on");
                System.Threading.Thread.Sleep(500);
                Assert.Equal(length, text().Length);
            }
            finally
            {
                // This runs even on failure, so that a leftover flag or a redirected Console.Out
                // does not reach other tests; File.Delete ignores a file that is already gone.
                File.Delete(flag);
                Console.SetOut(original);
            }
        }
    }
}
