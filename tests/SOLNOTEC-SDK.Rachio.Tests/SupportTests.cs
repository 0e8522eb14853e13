/*
 * Tests the support classes on their own: the CPLLCWS WebSocket client against a local Peer, the
 * bounded PCQueue, FillIns read from the program's fill-in file, SOLNOTECAnalog stepping, ramping
 * and conversions, and the SOLNOTECCopy and SOLNOTECDump helpers. Peer is an HttpListener that
 * upgrades each request to a WebSocket. It records the X-Test header and every text frame, and can
 * send text back on the newest socket. Timing checks wait with Cloud.waitFor, and short sleeps
 * give background threads time to act before values are read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class SupportTests
    {
        /// <summary>A WebSocket peer on 127.0.0.1 that records what it gets and can send.</summary>
        private sealed class Peer : IDisposable
        {
            /// <summary>
            /// Frames from the client are appended by the accept loop and read by the tests, both
            /// under a lock.
            /// </summary>
            public readonly List<string> Received = new List<string>();
            public string Header;
            private readonly HttpListener listener = new HttpListener();
            private WebSocket socket;

            public Peer(int port)
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                Task.Run(accept);
            }

            private async Task accept()
            {
                // Serves one connection at a time: the next context is taken only after the
                // current socket leaves the Open state, so a reconnecting client is accepted by
                // the same listener.
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    Header = context.Request.Headers["X-Test"];
                    WebSocket current = (await context.AcceptWebSocketAsync(null)).WebSocket;
                    socket = current;
                    byte[] buffer = new byte[1024];
                    while (current.State == WebSocketState.Open)
                    {
                        // Each receive takes at most 1024 bytes and is recorded as its own entry,
                        // so the short texts used here arrive whole.
                        WebSocketReceiveResult result = await current.ReceiveAsync(buffer, CancellationToken.None);
                        // A close from the client is answered by closing the output side, which
                        // ends the Open state and the inner loop.
                        if (result.MessageType == WebSocketMessageType.Close) await current.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        else lock (Received) Received.Add(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    }
                }
            }

            public void send(string text) => socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

            /// <summary>
            /// Aborting the socket and closing the listener drops the client's connection from the
            /// peer's side without a close handshake, which the retry test relies on.
            /// </summary>
            public void Dispose() { socket?.Abort(); listener.Close(); }
        }

        [Fact]
        public void L1_the_websocket_client_opens_sends_receives_closes_and_reopens()
        {
            int port = Cloud.freePort();
            using (Peer peer = new Peer(port))
            using (CPLLCWS client = new CPLLCWS())
            {
                int opened = 0, closed = 0;
                List<string> messages = new List<string>();
                client.onOpened = () => opened++;
                client.onClosed = () => closed++;
                client.onMessageReceived = a => { lock (messages) messages.Add(a); };
                client.SetRequestHeader("X-Test", "yes");
                // Link only takes the address; the connection starts with Open, and the header set
                // beforehand goes with the handshake.
                Assert.True(client.Link($"ws://127.0.0.1:{port}/"));
                client.Open();
                Assert.True(Cloud.waitFor(() => client.Connected));
                Assert.Equal("yes", peer.Header);
                client.Send("hello");
                peer.send("world");
                Assert.True(Cloud.waitFor(() => { lock (peer.Received) lock (messages) return peer.Received.Contains("hello") && messages.Contains("world"); }));
                // A second Close raises no second onClosed.
                client.Close();
                client.Close();
                Assert.Equal(1, closed);
                // Text sent while closed is never delivered; the client opens again by itself, so
                // opened reaches 2, and Close with reset leads to a third open.
                client.Send("dropped");
                Assert.True(Cloud.waitFor(() => opened == 2));
                client.Close(reset: true);
                Assert.True(Cloud.waitFor(() => opened == 3));
                Assert.DoesNotContain("dropped", peer.Received);
            }
        }

        [Fact]
        public void L1_while_the_peer_is_down_it_retries_with_growing_capped_delays_and_reopens_a_lost_connection()
        {
            int port = Cloud.freePort();
            // A MaxRetryDelay of 3 caps the wait between failed attempts at about 3 seconds.
            using (CPLLCWS client = new CPLLCWS { MaxRetryDelay = 3 })
            {
                List<double> errors = new List<double>();
                int opened = 0, closed = 0;
                Stopwatch watch = Stopwatch.StartNew();
                client.onError = _ => { lock (errors) errors.Add(watch.Elapsed.TotalSeconds); };
                client.onOpened = () => opened++;
                client.onClosed = () => closed++;
                client.Link($"ws://127.0.0.1:{port}/");
                client.Open();
                // With no peer listening, each attempt raises onError, and the times of the first
                // three give the gaps checked at the end.
                Assert.True(Cloud.waitFor(() => errors.Count == 3));
                using (Peer peer = new Peer(port))
                {
                    // The retries find a peer on the same port; disposing it drops the connection,
                    // which gives one onClosed and further errors, and a second peer is reached by
                    // a fresh open.
                    Assert.True(Cloud.waitFor(() => client.Connected, 15));
                }
                Assert.True(Cloud.waitFor(() => closed == 1 && errors.Count >= 4));
                using (Peer peer = new Peer(port))
                {
                    Assert.True(Cloud.waitFor(() => opened == 2, 15));
                }
                // The gaps grow and are capped: about 2 seconds between the first two errors, then
                // about 3 between the next two, matching MaxRetryDelay.
                Assert.InRange(errors[1] - errors[0], 1.8, 2.9);
                Assert.InRange(errors[2] - errors[1], 2.8, 3.9);
            }
        }

        [Fact]
        public void L2_the_queue_processes_in_order_on_one_thread_within_its_bound()
        {
            ManualResetEventSlim release = new ManualResetEventSlim();
            List<int> done = new List<int>();
            HashSet<int> threads = new HashSet<int>();
            // The bound of 2 limits how many items may wait; the item being handled does not
            // count.
            PCQueue<int> queue = new PCQueue<int>("test", ThreadPriority.Normal, 2);
            queue.onDequeued = a => { release.Wait(); lock (done) { done.Add(a); threads.Add(Environment.CurrentManagedThreadId); } };
            queue.Enqueue(1);
            // The pause lets the worker take 1 and block on release, so 2 and 3 fill the queue and
            // 4 is refused.
            Thread.Sleep(200);
            Assert.True(queue.TryEnqueue(2));
            Assert.True(queue.TryEnqueue(3));
            Assert.False(queue.TryEnqueue(4));
            // Clear drops the waiting 2 and 3, but not the item in hand, and makes room for 5 and
            // 6.
            queue.Clear();
            for (int i = 5; i <= 6; i++) Assert.True(queue.TryEnqueue(i));
            release.Set();
            // done is checked right after Stop, so Stop must return only once the remaining items
            // are handled; after it, TryEnqueue is refused.
            queue.Stop();
            Assert.Equal(new[] { 1, 5, 6 }, done);
            Assert.Single(threads);
            // Handling runs on the queue's own thread, never on the caller's.
            Assert.DoesNotContain(Environment.CurrentManagedThreadId, threads);
            Assert.False(queue.TryEnqueue(7));
        }

        [Fact]
        public void L3_fill_ins_come_from_the_programs_file_with_trimmed_case_free_keys_or_the_fallback()
        {
            string path = "/User/Program-Fill-Ins-SOLNOTEC-SDK.Rachio.Tests.json";
            Directory.CreateDirectory("/User");
            try
            {
                // Keys and values are trimmed and keys match without regard to case; of the two
                // port entries, the later one, PORT with 2, wins.
                File.WriteAllText(path, "[{\"key\":\" Host \",\"value\":\" controller.local \"},{\"key\":\"port\",\"value\":\"1\"},{\"key\":\"PORT\",\"value\":\"2\"}]");
                FillIns fillIns = new FillIns(typeof(SupportTests).Assembly);
                Assert.Equal("controller.local", fillIns.getParameter("HOST"));
                Assert.Equal("2", fillIns.getParameter(" port "));
                Assert.Equal("none", fillIns.getParameter("user", "none"));
                // A malformed file yields no parameters, so the fallback is returned.
                File.WriteAllText(path, "[{\"key\":\"host\",\"value\":");
                Assert.Equal("none", new FillIns(typeof(SupportTests).Assembly).getParameter("host", "none"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void L4_raise_and_lower_step_and_repeat_until_released_or_at_the_limit()
        {
            // With Max 5, a held Raise steps up, reporting each step through onAnalog, and stops
            // at 5.
            using (SOLNOTECAnalog analog = new SOLNOTECAnalog { Max = 5, startTimer = 50, incrementTimer = 20 })
            {
                List<ushort> seen = new List<ushort>();
                analog.onAnalog += a => { lock (seen) seen.Add(a); };
                analog.Raise(true);
                Assert.True(Cloud.waitFor(() => analog.uShortValue == 5, 3));
                Thread.Sleep(200);
                Assert.Equal(5, analog.uShortValue);
                Assert.Equal(5, seen.Last());
                Assert.True(seen.Count >= 3);
                // A start delay of 2000 puts the release before any repeat, so pressing and
                // releasing Lower steps once, from 5 to 4.
                analog.startTimer = 2000;
                analog.Lower(true);
                analog.Lower(false);
                Thread.Sleep(200);
                Assert.Equal(4, analog.uShortValue);
            }
        }

        [Fact]
        public void L4_ramp_reaches_its_target_and_update_notifies()
        {
            using (SOLNOTECAnalog analog = new SOLNOTECAnalog())
            {
                List<ushort> seen = new List<ushort>();
                analog.onAnalog += a => { lock (seen) seen.Add(a); };
                // A ramp reaches its target through several intermediate reports and works
                // downward as well; updateAnalog sets and reports at once, as the immediate check
                // of 7 shows.
                analog.Ramp(1000);
                Assert.True(Cloud.waitFor(() => analog.uShortValue == 1000, 5));
                Thread.Sleep(300);
                Assert.Equal(1000, seen.Last());
                Assert.True(seen.Count > 5);
                analog.Ramp(990);
                Assert.True(Cloud.waitFor(() => analog.uShortValue == 990, 5));
                analog.updateAnalog(7);
                Assert.Equal(7, seen.Last());
            }
        }

        [Fact]
        public void L4_conversions_and_scale()
        {
            // ToCrestron clamps values below 0 to 0 and maps 100 to 65535; FromCrestron maps those
            // values back to the same percentages.
            Assert.Equal(0, SOLNOTECAnalog.ToCrestron(-5));
            Assert.Equal(32900, SOLNOTECAnalog.ToCrestron(50));
            Assert.Equal(65535, SOLNOTECAnalog.ToCrestron(100));
            Assert.Equal(50, SOLNOTECAnalog.FromCrestron(32900));
            Assert.Equal(100, SOLNOTECAnalog.FromCrestron(65535));
            Assert.Equal(50, SOLNOTECAnalog.Scale(5, 0, 10, 0, 100));
            // When the input range has zero width, the result is the low end of the output range,
            // 7.
            Assert.Equal(7, SOLNOTECAnalog.Scale(5, 3, 3, 7, 9));
        }

        [Fact]
        public void L5_copy_escapes_and_hex_dump()
        {
            // Bytes and chars convert one to one by code: 0xff becomes U+00FF, and U+1234 keeps
            // only its low byte, 0x34.
            Assert.Equal("A\u00ff", SOLNOTECCopy.BytesToString(new byte[] { 0x41, 0xff }));
            Assert.Equal(new byte[] { 0x41, 0x34 }, SOLNOTECCopy.StringToBytes("A\u1234"));
            // A complete \xNN escape becomes its char (\x41 is A); the short \x4 and the non-hex
            // \xZZ stay as written.
            Assert.Equal("AB\\x4\\xZZ", SOLNOTECCopy.ToBinaryString("\\x41B\\x4\\xZZ"));
            // Hex puts the prefix before the first line only, with twenty uppercase bytes per line
            // separated by spaces and CRLF between lines; 21 bytes give a full line and then 14,
            // and no bytes give the bare prefix.
            string dump = SOLNOTECDump.Hex("L:", Enumerable.Range(0, 21).Select(a => (byte)a).ToArray());
            Assert.Equal("L:00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F 10 11 12 13\r\n14", dump);
            Assert.Equal("L:", SOLNOTECDump.Hex("L:", new byte[0]));
        }
    }
}
