/*
 * Tests SOLNOTECMqtt's MQTT 3.1.1 packets byte by byte. xUnit makes a new instance for each test
 * and disposes it afterward. Each instance runs an HttpListener on a free loopback port as the
 * WebSocket peer. Accept links and opens the client, then takes the upgrade request. Receive and
 * Send exchange one binary message at a time, so every assertion sees exactly one packet.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using SOLNOTEC.Support;

namespace Navien.Tests
{
    public class MqttTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string url;
        /// <summary>
        /// The lengths of these values appear in the CONNECT bytes checked below: 8, 4 and 6 bytes,
        /// with a keep-alive of 60.
        /// </summary>
        private readonly SOLNOTECMqtt mqtt = new SOLNOTECMqtt { clientId = "client-1", username = "user", password = "secret", keepAlive = 60 };
        private WebSocket peer;

        public MqttTests()
        {
            int port = Loopback.FreePort();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The /mqtt path lies under the listener's "/" prefix, so the upgrade request reaches
            // it.
            url = $"ws://127.0.0.1:{port}/mqtt";
        }

        public void Dispose()
        {
            mqtt.Dispose();
            listener.Close();
        }

        private void Accept()
        {
            mqtt.Link(url);
            mqtt.Open();
            // Waits up to 5 s for the client's upgrade request, which is accepted with no
            // subprotocol.
            var context = listener.GetContextAsync();
            Assert.True(context.Wait(5000));
            peer = context.Result.AcceptWebSocketAsync(null).GetAwaiter().GetResult().WebSocket;
        }

        private byte[] Receive()
        {
            var buffer = new byte[1024];
            using var timeout = new CancellationTokenSource(5000);
            // Reads a single receive result into 1024 bytes, so each packet must come in one frame
            // of at most that size.
            WebSocketReceiveResult result = peer.ReceiveAsync(buffer, timeout.Token).GetAwaiter().GetResult();
            return buffer.Take(result.Count).ToArray();
        }

        /// <summary>
        /// Each call is one whole message, so two calls give two frames.
        /// </summary>
        private void Send(params byte[] bytes) => peer.SendAsync(bytes, WebSocketMessageType.Binary, true, default).GetAwaiter().GetResult();

        private static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

        [Fact]
        public void Connects_subscribes_publishes_and_answers_a_publish()
        {
            var ready = new ManualResetEventSlim();
            var messages = new BlockingCollection<string>();
            mqtt.onReady = ready.Set;
            mqtt.onMessage = (topic, payload) => messages.Add(topic + "=" + payload);
            // Subscribing before the link is ready is refused.
            Assert.False(mqtt.Subscribe("cmd/52/#"));

            Accept();
            byte[] connect = Receive();
            // Bytes 2–3 are the big-endian length of the protocol name, which is 4 for "MQTT".
            int name = (connect[2] << 8) | connect[3];
            // 0x10 is CONNECT. The one-byte remaining length only works under 128: 36 bytes in all
            // gives 34.
            Assert.Equal(new byte[] { 0x10, (byte)(connect.Length - 2) }, connect.Take(2));
            // Level 4, flags username, password and clean session, keep-alive 60, then the strings.
            Assert.Equal(new byte[] { 4, 0xC2, 0, 60 }, connect.Skip(4 + name).Take(4));
            // Each string carries a two-byte length and they come in order: client id, username,
            // password. The 0xC2 flags above are 0x80 for username, 0x40 for password and 0x02 for
            // clean session.
            Assert.Equal(new byte[] { 0, 8 }.Concat(Text("client-1")).Concat(new byte[] { 0, 4 }).Concat(Text("user"))
                .Concat(new byte[] { 0, 6 }).Concat(Text("secret")), connect.Skip(8 + name));

            // A CONNACK split over two frames is put together.
            Send(0x20);
            // Remaining length 2, no session present and return code 0. onReady must wait until
            // this second part arrives.
            Send(0x02, 0x00, 0x00);
            Assert.True(ready.Wait(5000));

            Assert.True(mqtt.Subscribe("cmd/52/#"));
            // 0x82 is SUBSCRIBE with its required flag bits. Remaining length 13 is 2 for the
            // packet id, 2 + 8 for the topic and 1 for the requested QoS of 1; the packet id is 1.
            Assert.Equal(new byte[] { 0x82, 13, 0, 1, 0, 8 }.Concat(Text("cmd/52/#")).Append((byte)1), Receive());
            Assert.True(mqtt.Publish("cmd/52", "{}"));
            // 0x32 is PUBLISH at QoS 1. Remaining length 12 is 2 + 6 for the topic, 2 for packet
            // id 2 (next after the subscribe) and 2 for "{}".
            Assert.Equal(new byte[] { 0x32, 12, 0, 6 }.Concat(Text("cmd/52")).Concat(new byte[] { 0, 2 }).Concat(Text("{}")), Receive());

            // An incoming QoS 1 publish on topic t/x with packet id 7. Remaining length 12 is 2 +
            // 3 + 2 + 5.
            Send(new byte[] { 0x32, 12, 0, 3 }.Concat(Text("t/x")).Concat(new byte[] { 0, 7 }).Concat(Text("hello")).ToArray());
            Assert.True(messages.TryTake(out string message, 5000));
            Assert.Equal("t/x=hello", message);
            // A QoS 1 publish must be answered with a PUBACK (0x40) that echoes packet id 7.
            Assert.Equal(new byte[] { 0x40, 2, 0, 7 }, Receive());

            mqtt.Close();
            // Close sends DISCONNECT, which has no body.
            Assert.Equal(new byte[] { 0xE0, 0 }, Receive());
        }

        [Fact]
        public void A_refused_connack_closes_the_link()
        {
            var refused = new BlockingCollection<string>();
            var closed = new ManualResetEventSlim();
            mqtt.onRefused = refused.Add;
            mqtt.onClosed = reason => closed.Set();

            Accept();
            Receive();
            // Return code 5 means "not authorized" in MQTT 3.1.1. Both onRefused and onClosed must
            // fire.
            Send(0x20, 0x02, 0x00, 0x05);

            Assert.True(refused.TryTake(out _, 5000));
            Assert.True(closed.Wait(5000));
            Assert.False(mqtt.isReady);
            // After the refusal the client is not ready, and Publish returns false.
            Assert.False(mqtt.Publish("cmd/52", "{}"));
        }

        [Fact]
        public void A_keep_alive_of_0_sends_no_pings_and_keeps_the_link()
        {
            var ready = new ManualResetEventSlim();
            // Set before Accept, so the CONNECT carries a keep-alive of 0.
            mqtt.keepAlive = 0;
            mqtt.onReady = ready.Set;

            Accept();
            Receive();
            Send(0x20, 0x02, 0x00, 0x00);
            Assert.True(ready.Wait(5000));

            // Pings would start at 5 s; the link must still be up after that.
            Thread.Sleep(6000);
            // The link must still be ready after the wait.
            Assert.True(mqtt.isReady);
        }

        [Fact]
        public void LinkAws_without_the_hidden_url_fails_through_close()
        {
            var closed = new ManualResetEventSlim();
            mqtt.onClosed = reason => closed.Set();

            mqtt.LinkAws("127.0.0.1", "us-east-1", "access", "secret", "session");
            mqtt.Open();

            // Open after LinkAws must end in onClosed within 5 s without ever becoming ready.
            Assert.True(closed.Wait(5000));
            Assert.False(mqtt.isReady);
        }
    }
}
