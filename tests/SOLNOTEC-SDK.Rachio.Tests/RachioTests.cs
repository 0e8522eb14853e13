/*
 * Exercises SOLNOTECRachio directly against a fresh Cloud per test. The tests cover linking by
 * serial, timed zone runs, the webhook listener and its fallback to polling, reading the device
 * and schedule, and webhook events. onUpdate collects each device reported as changed and onStatus
 * counts status changes. Dispose stops the Rachio object before the cloud.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>SOLNOTECRachio's own rules, against the cloud stand-in.</summary>
    public class RachioTests : IDisposable
    {
        private readonly Cloud cloud = new Cloud();
        private readonly SOLNOTECRachio rachio = new SOLNOTECRachio();
        /// <summary>
        /// Filled from other threads as runs end or webhooks arrive, so it is always locked.
        /// </summary>
        private readonly List<SOLNOTECBaseDevice> updated = new List<SOLNOTECBaseDevice>();
        private int statuses;

        public RachioTests()
        {
            rachio.onUpdate = a => { lock (updated) updated.Add(a); };
            rachio.onStatus = () => statuses++;
        }

        public void Dispose()
        {
            rachio.Dispose();
            cloud.Dispose();
        }

        [Fact]
        public void Link_finds_the_controller_by_serial_and_loads_all_its_zones()
        {
            List<string> added = new List<string>();
            rachio.onAdd = a => added.Add(a.Name);
            // The serial is matched after trimming and without regard to case, so " sn-2002 "
            // finds device-2, whose single zone Garden is reported through onAdd.
            Assert.True(rachio.Link(Cloud.Key, " sn-2002 "));
            Assert.Equal("device-2", rachio.DeviceId);
            Assert.Equal(new[] { "Garden" }, added);
            // Linking again replaces the zone list: SN-1001 gives four zones, not five, and the
            // fourth is disabled.
            Assert.True(rachio.Link(Cloud.Key, "SN-1001"));
            Assert.Equal(4, rachio.Zones.Count);
            Assert.False(rachio.Zones[3].Enabled);
        }

        [Fact]
        public void A_run_ends_by_itself_after_its_seconds()
        {
            rachio.Link(Cloud.Key, "SN-1001");
            // A one-second run is on at once and ends by itself; onUpdate fires twice for that
            // zone, at the start and at the end.
            rachio.startZone(2, 1);
            Assert.True(rachio.Zones[2].isOn);
            Assert.True(Cloud.waitFor(() => !rachio.Zones[2].isOn, 10));
            lock (updated) Assert.Equal(2, updated.FindAll(a => a == rachio.Zones[2]).Count);
        }

        [Fact]
        public void A_taken_webhook_port_falls_back_to_polling()
        {
            int port = Cloud.freePort();
            // Holding the port on all addresses keeps the webhook listener from binding; Link
            // still succeeds, but it polls and registers no webhook at the cloud.
            TcpListener taken = new TcpListener(IPAddress.Any, port);
            taken.Start();
            try
            {
                Assert.True(rachio.Link(Cloud.Key, "SN-1001", "127.0.0.1", port));
                Assert.False(rachio.usesWebhooks);
                lock (cloud.Requests) Assert.False(cloud.Requests.Exists(a => a.StartsWith("POST notification/webhook")));
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void Reading_the_device_and_schedule_takes_changes_made_elsewhere()
        {
            rachio.Link(Cloud.Key, "SN-1001");
            cloud.call("PUT", "device/off", "{\"id\":\"device-1\"}");
            cloud.call("PUT", "zone/start", "{\"id\":\"zone-4\",\"duration\":60}");
            // Together the two reads pick up both changes made at the cloud: standby, reported
            // once through onStatus, and the zone run.
            rachio.readDevice();
            rachio.readSchedule();
            Assert.True(rachio.isStandby);
            Assert.Equal(1, statuses);
            Assert.True(rachio.Zones[4].isOn);
        }

        [Fact]
        public void Device_events_set_online_and_standby_and_other_controllers_events_are_ignored()
        {
            int port = Cloud.freePort();
            rachio.Link(Cloud.Key, "SN-1001", "127.0.0.1", port);
            Assert.True(rachio.usesWebhooks);
            using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
            {
                // Events are posted to the serial's path, and each post is awaited, so the
                // device-2 event is answered before the OFFLINE one; isStandby staying false shows
                // that the device-2 event was ignored.
                string url = $"http://127.0.0.1:{port}/SN-1001";
                client.PostAsync(url, new System.Net.Http.StringContent("{\"type\":\"DEVICE_STATUS\",\"subType\":\"STANDBY_ON\",\"deviceId\":\"device-2\"}")).Wait();
                client.PostAsync(url, new System.Net.Http.StringContent("{\"type\":\"DEVICE_STATUS\",\"subType\":\"OFFLINE\",\"deviceId\":\"device-1\"}")).Wait();
                Assert.True(Cloud.waitFor(() => !rachio.isOnline));
                // Going offline also makes the zones unavailable, and ONLINE restores both.
                Assert.False(rachio.Zones[1].isAvailable);
                Assert.False(rachio.isStandby);
                client.PostAsync(url, new System.Net.Http.StringContent("{\"type\":\"DEVICE_STATUS\",\"subType\":\"ONLINE\",\"deviceId\":\"device-1\"}")).Wait();
                Assert.True(Cloud.waitFor(() => rachio.isOnline));
                Assert.True(rachio.Zones[1].isAvailable);
            }
        }
    }
}
