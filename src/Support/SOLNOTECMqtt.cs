/*
 * Speaks MQTT over a CPLLCWS socket: it builds CONNECT, SUBSCRIBE, PUBLISH, PINGREQ and DISCONNECT
 * packets by hand and decodes incoming ones. Link replaces the current socket with a new one whose
 * callbacks carry that socket. OnOpened, OnBytesReceived, HandlePacket and Shutdown compare it
 * with client, so events from a replaced socket are ignored. When the socket opens, CONNECT is
 * sent. An accepted CONNACK sets ready and starts the ping timer, and only then do Subscribe and
 * Publish send. Close and Shutdown clear client, ready and the timer under syncRoot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SOLNOTEC.Support
{
    public class SOLNOTECMqtt : IDisposable
    {
        public Action<string>                 onConsole;

        public Action<string,System.Exception> onException;

        public Action                         onReady;

        public Action<string,string>          onMessage;

        public Action<string>                 onRefused;

        public Action<string>                 onError;

        public Action<string>                 onClosed;

        /// <summary>
        /// Leaving username, password or willTopic empty omits both the matching CONNECT flag and
        /// its field.
        /// </summary>
        public string clientId = string.Empty, username = string.Empty, password = string.Empty, willTopic = string.Empty, willPayload = string.Empty;

        /// <summary>
        /// keepAlive is in seconds. It is sent in CONNECT and also sets the ping period and the
        /// silence timeout. Any willQos above 0 is sent as QoS 1.
        /// </summary>
        public int keepAlive = 60, willQos = 1;

        public bool cleanSession = true, useOwnClient = false;

        public bool isReady { get { return ready; } }

        private readonly object syncRoot = new object();

        private CPLLCWS client;

        private SOLNOTECTimer pingTimer;

        /// <summary>
        /// ready means CONNACK was accepted. closing makes a second Shutdown return early and is
        /// cleared only by Link. connectSent records that CONNECT went out on the socket and
        /// decides how OnError reacts.
        /// </summary>
        private bool ready, closing, connectSent;

        /// <summary>
        /// Holds the bytes of an incomplete packet between receives. It is locked on itself and
        /// emptied by each Link.
        /// </summary>
        private readonly MemoryStream buffer = new MemoryStream();

        /// <summary>
        /// The last packet identifier used, kept in the range 1 to 65535.
        /// </summary>
        private int packetId;

        /// <summary>
        /// Time of the last accepted CONNACK or PINGRESP. Ping compares against it.
        /// </summary>
        private DateTime lastPong = DateTime.UtcNow;

        public void Link(string url)
        {
            onConsole?.Invoke(ai.hl(-1979852566) + url);
            // Tears down the old socket first, sending DISCONNECT if it was ready.
            Close();
            lock (syncRoot)
            {
                ready       = false;
                closing     = false;
                connectSent = false;
                buffer.SetLength(0);
                var ws   = new CPLLCWS();
                ws.onConsole  = onConsole;
                ws.onException= onException;
                ws.SubProtocol = ai.hl(-1979852581);
                ws.UseOwnClient= useOwnClient;
                // Each lambda captures this ws, so the handlers can tell it apart from a later
                // socket.
                ws.onOpened        = () => OnOpened(ws);
                ws.onBytesReceived = bytes => OnBytesReceived(ws, bytes);
                ws.onClosed        = () => Shutdown(ws, ai.hl(-1979857475));
                ws.onError         = message => OnError(ws, message);
                ws.Link(url);
                client = ws;
            }
        }

        /// <summary>
        /// Builds a presigned socket URL. The query carries a credential made of the access key and
        /// a date/region scope, plus a signature computed over stringToSign with a key derived by
        /// four chained HMAC-SHA256 steps. The session token is appended after signing, so it is
        /// not part of the signed text. Failures are reported to onException and nothing connects.
        /// </summary>
        public void LinkAws(string host, string region, string accessKey, string secretKey, string sessionToken = "")
        {
            onConsole?.Invoke(ai.hl(-1979852586) + host + ai.hl(-1979934920) + region + ai.hl(-1979934920) +
                              accessKey);
            try
            {
                // A single UtcNow feeds both amzDate and dateStamp, so the two cannot fall on
                // different days.
                var now = DateTime.UtcNow;
                string amzDate = now.ToString(ai.hl(-1979852486));
                string dateStamp = now.ToString(ai.hl(-1979852511));
                string scope = dateStamp + ai.hl(-1979927506) + region + ai.hl(-1979852528);
                string credential = ai.hl(-1979852427) +
                                    Uri.EscapeDataString(accessKey + ai.hl(-1979927506) + scope) +
                                    ai.hl(-1979852366) + amzDate + ai.hl(-1979852383);
                // The canonical text ends with the hex SHA-256 of an empty string as the payload
                // hash.
                string canonical = ai.hl(-1979852415) + credential +
                                   ai.hl(-1979852298) + host +
                                   ai.hl(-1979852317) +
                                   ToHex(Sha256(string.Empty));
                string stringToSign = ai.hl(-1979852323) + amzDate +
                             ai.hl(-1979860727) + scope +
                             ai.hl(-1979860727) + ToHex(Sha256(canonical));
                var   signingKey = HmacSha256(HmacSha256(HmacSha256(HmacSha256(Encoding.UTF8.GetBytes(ai.hl(-1979852347) + secretKey), dateStamp), region),
                    ai.hl(-1979857360)), ai.hl(-1979857381));
                string signature     = ToHex(HmacSha256(signingKey, stringToSign));
                string url     = ai.hl(-1979857394) + host + ai.hl(-1979857285) + credential +
                                 ai.hl(-1979857292) + signature;
                if (!string.IsNullOrEmpty(sessionToken))
                    url += ai.hl(-1979857316) + Uri.EscapeDataString(sessionToken);
                Link(url);
            }
            catch (Exception ex)
            {
                onException?.Invoke(ai.hl(-1979857223), ex);
            }
        }

        public void Open()
        {
            onConsole?.Invoke(ai.hl(-1979857236));
            lock (syncRoot) client?.Open();
        }

        /// <summary>
        /// State is cleared under the lock and teardown happens outside it. Detaching onClosed and
        /// onError first keeps disposing the socket from triggering Shutdown or onClosed.
        /// </summary>
        public void Close()
        {
            onConsole?.Invoke(ai.hl(-1979857252));
            CPLLCWS     ws;
            SOLNOTECTimer timer;
            bool        wasOpen;
            lock (syncRoot)
            {
                ws        = client;
                timer     = pingTimer;
                wasOpen   = ready;
                client    = null;
                pingTimer = null;
                ready     = false;
                closing   = true;
            }
            timer?.Dispose();
            if (ws == null) return;
            ws.onClosed = null;
            ws.onError  = null;
            try
            {
                // E0 00 is a zero-length DISCONNECT. It is sent only when CONNACK had been
                // accepted.
                if (wasOpen) ws.SendBytes(new byte[]{0xE0,0x00});
                ws.Dispose();
            }
            catch (Exception ex)
            {
                onException?.Invoke(ai.hl(-1979857252), ex);
            }
        }

        public void Dispose()
        {
            onConsole?.Invoke(ai.hl(-1979857267));
            // Clearing onClosed means a disposed instance raises no further close event.
            onClosed = null;
            Close();
        }

        /// <summary>
        /// Returns false when not ready or when the send throws. True means the packet was sent,
        /// not acknowledged; refusals arrive later through onError. Any qos above 0 is requested as
        /// QoS 1.
        /// </summary>
        public bool Subscribe(string topic, int qos = 1)
        {
            onConsole?.Invoke(string.Format(ai.hl(-1979857168), topic, qos));
            try
            {
                CPLLCWS ws;
                lock (syncRoot) ws = ready ? client : null;
                if (ws == null) return false;
                using (var body = new MemoryStream())
                {
                    WriteUInt16(body, NextPacketId());
                    WriteString(body, topic);
                    body.WriteByte((byte) (qos > 0 ? 1 : 0));
                    // 0x82 is SUBSCRIBE with the reserved flag bits set to 0010, as the standard
                    // requires.
                    ws.SendBytes(BuildPacket(0x82, body.ToArray()));
                }

                return true;
            }
            catch (Exception ex)
            {
                onException?.Invoke(ai.hl(-1979857199), ex);
            }

            return false;
        }

        public bool Publish(string topic, string payload, int qos = 1, bool retain = false)
        {
            onConsole?.Invoke(string.Format(ai.hl(-1979857094), topic, qos, payload));
            try
            {
                CPLLCWS ws;
                lock (syncRoot) ws = ready ? client : null;
                if (ws == null) return false;
                // For qos 1 without retain, this gives 0x30|0x02 = 0x32. qos 2 also gives 0x32,
                // because any qos above 0 becomes QoS 1.
                int flags = 0x30 | (qos > 0 ? 0x02 : 0x00) | (retain ? 0x01 : 0x00);
                using (var body = new MemoryStream())
                {
                    WriteString(body, topic);
                    // A packet identifier is written only for QoS 1, matching the flag bit set
                    // above.
                    if (qos > 0) WriteUInt16(body, NextPacketId());
                    byte[] pay = Encoding.UTF8.GetBytes(payload ?? string.Empty);
                    body.Write(pay, 0, pay.Length);
                    ws.SendBytes(BuildPacket((byte) flags, body.ToArray()));
                }

                return true;
            }
            catch (Exception ex)
            {
                onException?.Invoke(ai.hl(-1979857127), ex);
            }

            return false;
        }

        private void OnOpened(CPLLCWS ws)
        {
            onConsole?.Invoke(string.Format(ai.hl(-1979857140), clientId, keepAlive));
            try
            {
                lock (syncRoot)
                {
                    if (!ReferenceEquals(client, ws))
                        return;
                    // Set before CONNECT is sent, so from this point OnError no longer shuts the
                    // connection down.
                    connectSent = true;
                }
                bool willFlag = !string.IsNullOrEmpty(willTopic);
                // Flag bits are 0x02 clean session, 0x04 will, 0x08 will QoS 1, 0x40 password and
                // 0x80 username. For example, cleanSession with a username and password gives
                // 0xC2.
                int flags = cleanSession ? 0x02 : 0x00;
                if (willFlag)
                    flags |= 0x04 | ((willQos > 0 ? 1 : 0) << 3);
                if (!string.IsNullOrEmpty(username)) flags |= 0x80;
                if (!string.IsNullOrEmpty(password)) flags |= 0x40;
                using (var body = new MemoryStream())
                {
                    // The body follows the CONNECT field order: protocol name, level 4, flags,
                    // keep-alive, client id, then the will, username and password when present.
                    WriteString(body, ai.hl(-1979857055));
                    body.WriteByte(0x04);
                    body.WriteByte((byte) flags);
                    WriteUInt16(body, keepAlive);
                    WriteString(body, clientId);
                    if (willFlag)
                    {
                        WriteString(body, willTopic);
                        WriteString(body, willPayload);
                    }
                    if (!string.IsNullOrEmpty(username)) WriteString(body, username);
                    if (!string.IsNullOrEmpty(password)) WriteString(body, password);
                    ws.SendBytes(BuildPacket(0x10, body.ToArray()));
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke(ai.hl(-1979857060), ex);
            }
        }

        /// <summary>
        /// Runs on the timer. If no CONNACK or PINGRESP has arrived for more than 1.5 keep-alives
        /// (90 s at 60), the connection is shut down; otherwise C0 00 (PINGREQ) is sent.
        /// </summary>
        private void Ping(CPLLCWS ws)
        {
            onConsole?.Invoke(ai.hl(-1979857085));
            if ((DateTime.UtcNow - lastPong).TotalSeconds > keepAlive * 1.5)
            {
                Shutdown(ws, ai.hl(-1979856973));
                return;
            }

            try
            {
                ws.SendBytes(new byte[]
                {
                    0xC0, 0x00
                });
            }
            catch (Exception ex)
            {
                onException?.Invoke(ai.hl(-1979857085), ex);
            }
        }

        private int NextPacketId()
        {
            onConsole?.Invoke(ai.hl(-1979856988));
            lock (syncRoot)
            {
                // Wraps from 65535 back to 1, so 0 is never used as an identifier. The first call
                // returns 1.
                packetId = packetId >= 65535 ? 1 : packetId + 1;
                return packetId;
            }
        }

        /// <summary>
        /// Writes a 16-bit big-endian byte count followed by the UTF-8 bytes. Null is written as an
        /// empty string with length 0.
        /// </summary>
        private static void WriteString(MemoryStream stream, string text)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty);
            WriteUInt16(stream, bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Only the low 16 bits are written, high byte first.
        /// </summary>
        private static void WriteUInt16(MemoryStream stream, int value)
        {
            stream.WriteByte((byte) (value >> 8));
            stream.WriteByte((byte) value);
        }

        /// <summary>
        /// The length uses 7 bits per byte, low groups first, with the high bit marking that more
        /// bytes follow. For example, 200 gives 72|0x80 = 0xC8 and then 0x01.
        /// </summary>
        private static byte[] BuildPacket(byte header, byte[] body)
        {
            using (var packet = new MemoryStream())
            {
                packet.WriteByte(header);
                int length = body.Length;
                do
                {
                    int digit = length % 128;
                    length /= 128;
                    if (length > 0) digit |= 0x80;
                    packet.WriteByte((byte) digit);
                } while (length > 0);

                packet.Write(body, 0, body.Length);
                return packet.ToArray();
            }
        }

        private void OnBytesReceived(CPLLCWS ws, byte[] bytes)
        {
            onConsole?.Invoke(string.Format(ai.hl(-1979857014), bytes.Length));
            try
            {
                var packets = new List<KeyValuePair<byte, byte[]>>();
                // Bytes from a socket already replaced by a newer Link are ignored.
                lock (syncRoot)
                    if (!ReferenceEquals(client, ws))
                        return;
                lock (buffer)
                {
                    buffer.Write(bytes, 0, bytes.Length);
                    byte[] data = buffer.ToArray();
                    int    offset = 0;
                    // Each packet needs at least a header byte and one length byte.
                    while (data.Length - offset >= 2)
                    {
                        int  index      = offset + 1;
                        int  remaining  = 0;
                        int  multiplier = 1;
                        bool parsed     = false;
                        // Reads at most four length bytes, which stops at the end of the data
                        // received so far.
                        while (index < data.Length && index - offset <= 4)
                        {
                            byte value = data[index++];
                            remaining += (value & 0x7F) * multiplier;
                            multiplier *= 128;
                            if ((value & 0x80) == 0)
                            {
                                parsed = true;
                                break;
                            }
                        }

                        // The continuation bit set on all four bytes means a malformed length.
                        // This throws and the catch shuts the connection down. A length cut short
                        // by the data end instead waits for more bytes.
                        if (!parsed && index - offset > 4)
                            throw new IOException(ai.hl(-1979856910));
                        // An incomplete length or body leaves offset at this packet's start, so it
                        // is kept for the next call.
                        if (!parsed || data.Length - index < remaining) break;
                        byte[] body = new byte[remaining];
                        Array.Copy(data, index, body, 0, remaining);
                        packets.Add(new KeyValuePair<byte, byte[]>(data[offset], body));
                        offset = index + remaining;
                    }

                    // Leftover bytes of a partial packet are moved to the start of the buffer.
                    buffer.SetLength(0);
                    buffer.Write(data, offset, data.Length - offset);
                }

                // Packets are handled after the buffer lock is released, so handlers never run
                // while holding it.
                foreach (var packet in packets) HandlePacket(ws, packet.Key, packet.Value);
            }
            catch (Exception ex)
            {
                onException?.Invoke(ai.hl(-1979856937), ex);
                Shutdown(ws, ai.hl(-1979857861));
            }
        }

        private void HandlePacket(CPLLCWS ws, byte header, byte[] body)
        {
            onConsole?.Invoke(string.Format(ai.hl(-1979857896), header >> 4, body.Length));
            // The high nibble of the header is the packet type.
            switch (header >> 4)
            {
                case 2:
                    // The CONNACK return code is the second body byte. A body too short to have
                    // one is treated as 255 and refused.
                    int code = body.Length > 1 ? body[1] : 255;
                    if (code != 0)
                    {
                        string reason = DescribeReturnCode(code);
                        try
                        {
                            onRefused?.Invoke(reason);
                        }
                        catch (Exception ex) { onException?.Invoke(ai.hl(-1979857914), ex); }
                        Shutdown(ws, ai.hl(-1979857813) + reason);
                        break;
                    }

                    lock (syncRoot)
                    {
                        if (!ReferenceEquals(client, ws)) return;
                        ready = true;
                        lastPong = DateTime.UtcNow;
                        pingTimer?.Dispose();
                        // Pings every half keep-alive, never under 5 s, so at 60 the period is 30
                        // s; a keep-alive of 0 turns pings off.
                        pingTimer = keepAlive > 0 ? new SOLNOTECTimer(t => Ping(ws),
                            Math.Max(keepAlive, 10) / 2.0, true, false) : null;
                    }

                    try
                    {
                        onReady?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        onException?.Invoke(ai.hl(-1979857829), ex);
                    }

                    break;
                case 3: // PUBLISH
                    // QoS is bits 1–2 of the header. QoS 1 is answered with PUBACK 40 02 echoing
                    // the two identifier bytes. For QoS 2, the identifier is skipped and no reply
                    // is sent.
                    int qos = (header >> 1) & 3;
                    int topicLen = (body[0] << 8) | body[1];
                    string topic = Encoding.UTF8.GetString(body, 2, topicLen);
                    int offset = 2 + topicLen;
                    if (qos > 0)
                    {
                        if (qos == 1) ws.SendBytes(new byte[]{0x40, 0x02, body[offset], body[offset + 1]});
                        offset += 2;
                    }
                    string payload = Encoding.UTF8.GetString(body, offset, body.Length - offset);
                    onConsole?.Invoke(ai.hl(-1979857842) + topic + ai.hl(-1979934920) + payload);
                    try { onMessage?.Invoke(topic, payload); }
                    catch (Exception ex) { onException?.Invoke(ai.hl(-1979857742), ex); }
                    break;
                case 9: // SUBACK
                    // The bytes after the 2-byte identifier are return codes. Each 0x80 failure
                    // reports onError with that identifier.
                    for (int i = 2; i < body.Length; i++)
                        if (body[i] == 0x80)
                        {
                            try { onError?.Invoke(string.Format(ai.hl(-1979857753), (body[0] << 8) | body[1])); }
                            catch (Exception ex) { onException?.Invoke(ai.hl(-1979857670), ex); }
                        }
                    break;
                case 13: // PINGRESP
                    // Only refreshes the time Ping checks; nothing else changes.
                    lastPong = DateTime.UtcNow;
                    break;
            }
        }

        private string DescribeReturnCode(int code)
        {
            onConsole?.Invoke(string.Format(ai.hl(-1979857687), code));
            // Codes 1 to 5 have fixed texts; any other code is formatted with its number.
            switch (code)
            {
                case 1:
                    return ai.hl(-1979857712);
                case 2:
                    return ai.hl(-1979857612);
                case 3:
                    return ai.hl(-1979857635);
                case 4:
                    return ai.hl(-1979857542);
                case 5:
                    return ai.hl(-1979857563);
                default:
                    return string.Format(ai.hl(-1979857586), code);
            }
        }

        /// <summary>
        /// Errors before CONNECT is sent shut the connection down. Later errors are only logged
        /// here, leaving onClosed or a ping timeout to end the session.
        /// </summary>
        private void OnError(CPLLCWS ws, string message)
        {
            onConsole?.Invoke(ai.hl(-1979857479) + message);
            bool afterConnect;
            lock (syncRoot)
            {
                afterConnect = connectSent;
            }

            if (!afterConnect)
                Shutdown(ws, ai.hl(-1979857489) + message);
        }

        private void Shutdown(CPLLCWS ws, string reason)
        {
            onConsole?.Invoke(ai.hl(-1979857514) + reason);
            SOLNOTECTimer timer;
            lock (syncRoot)
            {
                // Runs at most once per current socket: it returns when ws was replaced or a close
                // has already started.
                if (!ReferenceEquals(client, ws) || closing) return;
                closing    = true;
                ready      = false;
                timer      = pingTimer;
                pingTimer  = null;
                client     = null;
            }
            // Teardown happens outside the lock. Handlers are detached before Dispose, so the
            // socket's own close event cannot re-enter this method.
            timer?.Dispose();
            ws.onClosed     = null;
            ws.onError      = null;
            try
            {
                ws.Dispose();
            }
            catch (Exception ex)
            {
                onException?.Invoke(ai.hl(-1979857532), ex);
            }
            try
            {
                // The owner learns the reason only after the socket is disposed. A throwing
                // handler is reported to onException.
                onClosed?.Invoke(reason);
            }
            catch (Exception ex)
            {
                onException?.Invoke(ai.hl(-1979857419), ex);
            }
        }

        private byte[] Sha256(string text)
        {
            onConsole?.Invoke(ai.hl(-1979857447));
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(text));
        }

        private byte[] HmacSha256(byte[] key, string data)
        {
            onConsole?.Invoke(ai.hl(-1979857457));
            using (var hmac = new HMACSHA256(key))
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
        }

        private string ToHex(byte[] bytes)
        {
            onConsole?.Invoke(ai.hl(-1979858369));
            StringBuilder builder = new StringBuilder(bytes.Length * 2);
            foreach (byte value in bytes)
                builder.Append(value.ToString(ai.hl(-1979858386)));
            return builder.ToString();
        }
    }
}
