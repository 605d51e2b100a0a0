/*
 * Connects a Crestron program to a cloud service for heater units. Link logs in over HTTP to get a
 * session token and AWS credentials, reads the account's units, then opens an AWS-signed MQTT
 * session and starts a poller. When MQTT is ready, each unit's topics are subscribed and the unit
 * is probed and asked for channel info. Replies in mqttMessage create NavienHeater devices keyed
 * "mac-channel" and apply field values to them. Writes go out through writeField, and a dropped
 * MQTT connection triggers backoff reconnects that repeat login and unit discovery. The sync lock
 * guards the HTTP and MQTT clients, timers and credentials, while the Units list and Devices
 * dictionary are locked on themselves.
 */
namespace SOLNOTEC.Devices
{
    using Crestron.SimplSharp;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.Support;

    /// <summary>
    /// Owns one account session at a time; heaters call back into it through the internal set
    /// methods to write fields.
    /// </summary>
    public class SOLNOTECNavien : SOLNOTEC.BaseClass.SOLNOTECBaseActions
    {
        public static string cApiUrl = "https://nlus.naviensmartcontrol.com/api/v2/";
        /// <summary>
        /// Broker host and region are handed to LinkAws together with the temporary keys returned
        /// by login.
        /// </summary>
        public static string cBroker    = "a1t30mldyslmuq-ats.iot.us-east-1.amazonaws.com";
        public const string cRegion    = "us-east-1";
        /// <summary>
        /// Passed unchanged as the MQTT username for every connection.
        /// </summary>
        public const string cMqttUser  = "?SDK=Android&Version=2.16.12";

        private SOLNOTECHttp http;
        private SOLNOTECMqtt mqtt;
        /// <summary>
        /// Guards http, mqtt, retryTimer, verifyTimer and the credential fields; login holds it for
        /// the whole HTTP round trip, so other locked work waits on a slow reply.
        /// </summary>
        private readonly object sync = new object();
        private string user = string.Empty;
        private string pass = string.Empty;
        private string sessionToken = string.Empty;
        private string accessKey = string.Empty;
        private string secretKey = string.Empty;
        private string awsSessionToken = string.Empty;
        private string internetId = string.Empty;
        private string clientId = string.Empty;
        /// <summary>
        /// UTC instant before which login refuses to contact the server; Link resets it to MinValue
        /// when the username or password changes.
        /// </summary>
        private DateTime loginBlockedUntil = DateTime.MinValue;
        private SOLNOTECPolling poller;
        /// <summary>
        /// Stored as given, but polling and the staleness window both apply a 30 second floor to
        /// it.
        /// </summary>
        private int pollSeconds = 30;
        private List<NavienUnit> units = new List<NavienUnit>();
        /// <summary>
        /// Keys are "mac-channel", so one unit with two described channels yields two heaters.
        /// </summary>
        private Dictionary<string, NavienHeater> devices = new Dictionary<string, NavienHeater>();
        /// <summary>
        /// At most one pending reconnect; each new schedule disposes the previous timer first.
        /// </summary>
        private SOLNOTECTimer retryTimer;
        private Action<string> consoleHandler;
        /// <summary>
        /// Set by Dispose and cleared by Link; mqttClosed and reconnect stop rescheduling while it
        /// is true.
        /// </summary>
        private bool closing;
        public Action<NavienHeater, string> onAlert;
        /// <summary>
        /// Single pending re-read after a write; a later write to any heater replaces it.
        /// </summary>
        private SOLNOTECTimer verifyTimer;
        /// <summary>
        /// Consecutive MQTT closes since the last ready callback; drives the reconnect delay and
        /// the offline marking.
        /// </summary>
        private int mqttFailures;

        public SOLNOTECNavien() {}

        public override int pollingSeconds { get { return this.pollSeconds; } set { this.pollSeconds = value; } }

        /// <summary>
        /// True only when a client exists and reports itself ready, which is the same test send
        /// applies before publishing.
        /// </summary>
        public bool pushReady { get { return this.mqtt != null && this.mqtt.isReady; } }

        public List<NavienUnit> Units { get { return this.units; } private set { this.units = value; } }

        public Dictionary<string, NavienHeater> Devices { get { return this.devices; } private set { this.devices = value; } }

        /// <summary>
        /// Pushes the handler to helpers and heaters that already exist; objects created later pick
        /// it up from onConsole or consoleHandler when they are built.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            this.consoleHandler = console;
            this.onConsole = console;
            if (this.onConsole != null) this.onConsole("SOLNOTECNavien console attached");
            if (this.http != null) this.http.onConsole = console;
            if (this.mqtt != null) this.mqtt.onConsole = console;
            if (this.poller != null) this.poller.onConsole = console;
            lock (this.Devices) { foreach (NavienHeater heater in this.Devices.Values) heater.onConsole = console; }
        }

        /// <summary>
        /// Tears down any previous poller and MQTT session before validating, so callbacks from an
        /// old session do not run against new credentials.
        /// </summary>
        public bool Link(string username, string password)
        {
            if (this.onConsole != null) this.onConsole(string.Format("SOLNOTECNavien Link {0} pollingSeconds {1}", username, this.pollingSeconds));
            try
            {
                if (this.onBegin != null) this.onBegin();
                stopPolling();
                stopMqtt();

                // A null or whitespace username, or a null or empty password, is rejected without
                // any network call.
                string name = (username ?? string.Empty).Trim();
                if (name.Length == 0 || string.IsNullOrEmpty(password))
                {
                    if (this.onInvalidLogin != null) this.onInvalidLogin();
                    return false;
                }
                lock (this.sync)
                {
                    // Changing either credential lifts a 15 minute login block, so a corrected
                    // password is tried at once; the user name is compared case-insensitively and
                    // the password exactly.
                    if (!name.Equals(this.user, StringComparison.OrdinalIgnoreCase) || password != this.pass)
                        this.loginBlockedUntil = DateTime.MinValue;
                    this.user = name; this.pass = password; this.closing = false;
                    // A fresh HTTP client is built on every Link, with a 20 second argument and
                    // JSON accept header.
                    if (this.http != null) this.http.Dispose();
                    this.http = new SOLNOTECHttp(false, true);
                    this.http.onConsole = this.onConsole;
                    this.http.onException = this.onException;
                    this.http.Link(cApiUrl, 20, @"application/json");
                    this.http.AddAcceptHeader(@"application/json");
                }
                // On failure heaters are marked offline and neither MQTT nor polling is started,
                // so nothing retries until Link is called again.
                if (!login() || !getUnits()) { markOffline(); return false; }
                startMqtt(); startPolling();
                this.isLinked = true;
                if (this.onEnd != null) this.onEnd();
                return true;
            }
            catch (Exception e) { if (this.onException != null) this.onException("Link", e); }
            return false;
        }

        /// <summary>
        /// closing is set before the MQTT client is disposed, so a close callback raised by the
        /// dispose does not schedule a reconnect.
        /// </summary>
        public override void Dispose()
        {
            if (this.onConsole != null) this.onConsole("SOLNOTECNavien Dispose");
            this.closing = true;
            stopPolling(); stopMqtt();
            if (this.http != null) this.http.Dispose();
            this.http = null; this.isLinked = false;
        }

        /// <summary>
        /// Returns true only for a 2xx reply carrying a non-empty data.user.token; it also stores
        /// the MQTT keys and internetId that startMqtt and cloudTopic use later.
        /// </summary>
        private bool login()
        {
            if (this.onConsole != null) this.onConsole("SOLNOTECNavien login");
            lock (this.sync)
            {
                if (this.http == null) return false;
                // While a block is in force, no request is sent and only an error is reported.
                if (DateTime.UtcNow < this.loginBlockedUntil)
                { if (this.onError != null) this.onError(string.Format("SOLNOTECNavien login throttled until {0} (remove batteries to release)", this.loginBlockedUntil.ToLocalTime())); return false; }
                JObject request = new JObject
                {
                    [@"email"]    = this.user,
                    [@"password"] = this.pass
                };
                JObject reply = parse(this.http.postString(@"login", request.ToString(Formatting.None), null, @"application/json"));
                // Status is null when there was no HTTP response at all; the failure message then
                // shows "net" instead of a code.
                System.Net.HttpStatusCode? status = this.http.Response != null ? this.http.Response.StatusCode : (System.Net.HttpStatusCode?)null;
                JToken data = reply != null ? reply[@"data"] : null;
                JToken account = data != null ? data[@"user"] : null;
                string token = (string)(account != null ? account[@"token"] : null);
                if (isSuccess(status) && !(string.IsNullOrEmpty(token)))
                {
                    this.sessionToken = token;
                    this.accessKey = (string)account[@"wssAccessKey"] ?? string.Empty;
                    this.secretKey = (string)account[@"wssAccessSecretKey"] ?? string.Empty;
                    this.awsSessionToken = (string)account[@"wssSessionToken"] ?? string.Empty;
                    // The field names are read exactly as the server spells them; a missing
                    // internetId leaves an empty segment in cloudTopic.
                    this.internetId = (data[@"addtionalInfo"]?[@"internetId"])?.ToString() ?? string.Empty;
                    this.isOnline = true;
                    return true;
                }
                this.isOnline = false;
                string message = (string)reply?[@"message"] ?? string.Empty;
                // Failures counted as credential problems are 400, 401, 403, two specific message
                // codes, or a 2xx reply without a token. Only these set the 15 minute block and
                // raise onInvalidLogin; anything else is a plain error that can be retried at
                // once.
                if (status == System.Net.HttpStatusCode.BadRequest || status == System.Net.HttpStatusCode.Unauthorized || status == System.Net.HttpStatusCode.Forbidden
                    || message == @"api.login.unmatched_user" || message == @"api.user.not_approved" || (isSuccess(status) && string.IsNullOrEmpty(token)))
                {
                    this.loginBlockedUntil = DateTime.UtcNow.AddMinutes(15);
                    if (this.onError != null) this.onError(string.Format("SOLNOTECNavien login rejected ({0}:{1}), pausing retries 15 minutes", (int?)status, message));
                    if (this.onInvalidLogin != null) this.onInvalidLogin();
                }
                else { if (this.onError != null) this.onError(@"SOLNOTECNavien login failed " + (status.HasValue ? ((int)status.Value).ToString() : @"net") + @":" + message + @" retry"); }
                return false;
            }
        }

        /// <summary>
        /// Merges the server's unit list into Units by MAC address: existing units are updated in
        /// place, new ones appended, and none are ever removed.
        /// </summary>
        private bool getUnits()
        {
            if (this.onConsole != null) this.onConsole("SOLNOTECNavien getunits");
            try
            {
                JObject reply;
                System.Net.HttpStatusCode? status;
                lock (this.sync)
                {
                    if (this.http == null) return false;
                    // The session token from login goes in a sessiontoken header; the HTTP call
                    // runs under sync, but parsing of the reply happens outside it.
                    JObject request = new JObject{ [@"productKey"] = 0, [@"status"] = 20, [@"email"] = this.user };
                    reply = parse(this.http.postString(@"common/getunits", request.ToString(Formatting.None),
                        new Dictionary<string, string>{ {@"sessiontoken", this.sessionToken} }, @"application/json"));
                    status = this.http.Response != null ? this.http.Response.StatusCode : (System.Net.HttpStatusCode?)null;
                }
                JArray list = (reply != null ? reply[@"data"] : null) as JArray;
                // A 2xx status whose data is not an array still counts as a failure.
                if (!isSuccess(status) || list == null)
                { if (this.onError != null) this.onError(@"SOLNOTECNavien getunits failed " + (status.HasValue ? ((int)status.Value).ToString() : @"net") + @":" + (string)reply?[@"message"] + @" retry"); return false; }
                foreach (JObject entry in list.OfType<JObject>())
                {
                    JObject info = entry[@"addtionalInfo"] as JObject;
                    string mac = (string)info?[@"macAddress"];
                    // Entries without a MAC address are skipped because the MAC is the unit's
                    // identity in topics and device keys.
                    if (string.IsNullOrEmpty(mac)) continue;
                    lock (this.Units)
                    {
                        NavienUnit unit = Units.FirstOrDefault(x => x.mac == mac);
                        if (unit == null) { unit = new NavienUnit { mac = mac }; Units.Add(unit); }
                        // deviceType falls back to 1 and modelTypeCode to 0, which send treats as
                        // absent.
                        unit.deviceType = sInt(info[@"deviceType"], 1);
                        unit.modelTypeCode = sInt(info[@"modelTypeCode"], 0);
                        unit.homeSeq = (info[@"homeSeq"])?.ToString() ?? string.Empty;
                        unit.additionalValue = (info[@"additionalValue"])?.ToString() ?? string.Empty;
                        unit.name = (string)info[@"statusInfo"] ?? @"Navien";
                        if (this.onConsole != null) this.onConsole(string.Format(@"Unit {0} {1} type {2} raw {3}", unit.name, unit.mac, unit.deviceType, info[@"deviceType"]));
                    }
                }
                return true;
            }
            catch (Exception ex) { if (this.onException != null) this.onException(@"SOLNOTECNavien getunits", ex); return false; }
        }

        /// <summary>
        /// A new poller is created each time; the interval gets a 30 second floor, so a setting of
        /// 10 still polls every 30 seconds.
        /// </summary>
        private void startPolling()
        {
            if (this.onConsole != null) this.onConsole(string.Format("SOLNOTECNavien start polling {0}", this.pollingSeconds));
            this.poller = new SOLNOTECPolling();
            this.poller.onConsole = this.onConsole;
            this.poller.onException = this.onException;
            this.poller.onTimedout = Poll;
            this.poller.Start(Math.Max(30, this.pollingSeconds));
        }

        private void stopPolling()
        {
            if (this.onConsole != null) this.onConsole("SOLNOTECNavien stop polling");
            if (this.poller != null) this.poller.Dispose();
            this.poller = null;
        }

        /// <summary>
        /// Works on snapshots of Units and Devices so that network sends and onUpdate callbacks run
        /// without holding either lock.
        /// </summary>
        public void Poll()
        {
            if (this.onConsole != null) this.onConsole("SOLNOTECNavien Poll");
            try
            {
                List<NavienUnit> list;
                lock (this.Units) { list = this.Units.ToList(); }
                foreach (NavienUnit unit in list)
                {
                    // A unit stays unknown until a UseTypeInfoRes for it is handled, so it is
                    // probed again on every poll until then.
                    if (!unit.known) probe(unit);
                    // Channels are copied first because describeChannel can add to the list while
                    // replies arrive.
                    foreach (int channel in unit.channels.ToList()) requestUseType(unit, channel);
                }
                // Staleness limit in seconds: three polling periods plus 15. With the 30 s floor
                // this is at least 105; with 60 s polling it is 195. Heaters not seen within it
                // are marked offline.
                int stale = Math.Max(30, this.pollingSeconds) * 3 + 15;
                List<NavienHeater> heaters;
                lock (this.Devices) { heaters = this.Devices.Values.ToList(); }
                foreach (NavienHeater heater in heaters.Where(d => !d.isAlive(stale)))
                {
                    heater.offline();
                    if (this.onUpdate != null) this.onUpdate(heater);
                }
            }
            catch (Exception e) { if (this.onException != null) this.onException(@"SOLNOTECNavien Poll", e); }
        }

        /// <summary>
        /// Used after a failed Link, a failed reconnect and every MQTT close from the third onward;
        /// it selects heaters seen within 180 seconds or already not online, and reports each one
        /// through onUpdate.
        /// </summary>
        private void markOffline()
        {
            if (this.onConsole != null) this.onConsole("SOLNOTECNavien markderoffline");
            List<NavienHeater> heaters;
            lock (this.Devices) { heaters = this.Devices.Values.ToList(); }
            foreach (NavienHeater heater in heaters.Where(h => h.isAlive(180) || !h.isOnline))
            { heater.offline(); if (this.onUpdate != null) this.onUpdate(heater); }
        }

        /// <summary>
        /// Each session gets a new GUID client id, which also changes every cloudTopic.
        /// Subscriptions are made later in mqttReady, not here.
        /// </summary>
        private void startMqtt()
        {
            if (this.onConsole != null) this.onConsole("SOLNOTECNavien mqtt");
            try
            {
                lock (this.sync)
                {
                    // The previous client is disposed before the new one is built, so only one
                    // MQTT session exists at a time.
                    if (this.mqtt != null) this.mqtt.Dispose();
                    this.clientId = Guid.NewGuid().ToString();
                    SOLNOTECMqtt client = new SOLNOTECMqtt();
                    client.onConsole = this.consoleHandler; client.onException = this.onException;
                    client.clientId = this.clientId; client.username = cMqttUser; client.useOwnClient = true;
                    client.onReady = mqttReady;
                    client.onMessage = mqttMessage;
                    client.onError = mqttError;
                    client.onRefused = mqttRefused;
                    client.onClosed = mqttClosed;
                    client.LinkAws(cBroker, cRegion, this.accessKey, this.secretKey, this.awsSessionToken);
                    client.Open();
                    this.mqtt = client;
                }
            }
            catch (Exception e) { if (this.onException != null) this.onException(@"SOLNOTECNavien mqtt", e); }
        }

        /// <summary>
        /// Cancels both timers before disposing the client, so no pending reconnect or re-read
        /// fires against a session that is being torn down.
        /// </summary>
        private void stopMqtt()
        {
            if (this.onConsole != null) this.onConsole("SOLNOTECNavien mqttdownmstop");
            lock (this.sync)
            {
                if (this.retryTimer != null) this.retryTimer.Dispose();
                this.retryTimer = null;
                if (this.verifyTimer != null) this.verifyTimer.Dispose();
                this.verifyTimer = null;
                if (this.mqtt != null) this.mqtt.Dispose();
                this.mqtt = null;
            }
        }

        /// <summary>
        /// Runs on each successful connect: it resets the failure count, subscribes every unit's
        /// topics at QoS 1, then probes the unit and re-requests each channel it already knows.
        /// </summary>
        private void mqttReady()
        {
            if (this.onConsole != null) this.onConsole("SOLNOTECNavien ready");
            try
            {
                this.isOnline = true; this.mqttFailures = 0;
                List<NavienUnit> list;
                lock (this.Units) { list = this.Units.ToList(); }
                foreach (NavienUnit unit in list)
                {
                    if (this.mqtt != null)
                    {
                        this.mqtt.Subscribe(cloudTopic(unit) + @"/subscribe", 1);
                        this.mqtt.Subscribe(cloudTopic(unit) + @"/publish", 1);
                    }
                    if (this.mqtt != null) this.mqtt.Subscribe(this.unitTopic(unit) + @"/subscribe", 1);
                    if (this.mqtt != null) this.mqtt.Subscribe(this.unitTopic(unit) + @"/publish", 1);
                    // Wildcard subscription that picks up every reply published under the unit's
                    // response branch.
                    if (this.mqtt != null) this.mqtt.Subscribe(string.Format(@"cmd/{0}/{1}/+/res/#", unit.deviceType, unit.mac), 1);
                    probe(unit);
                    foreach (int channel in unit.channels.ToList()) requestUseType(unit, channel);
                }
            }
            catch (Exception e) { if (this.onException != null) this.onException(@"SOLNOTECNavien ready", e); }
        }

        /// <summary>
        /// Schedules a one-shot reconnect with exponential backoff of 15 × 2^failures seconds,
        /// where the exponent is capped at 5 and the delay at 300. Traced: 0 → 15 s, 1 → 30, 2 →
        /// 60, 3 → 120, 4 → 240, 5 or more → 480, capped to 300.
        /// </summary>
        private void mqttClosed(string reason)
        {
            if (this.onConsole != null) this.onConsole(@"SOLNOTECNavien mqttdown " + reason);
            if (this.closing) return;
            lock (this.sync)
            {
                int delay = Math.Min(300, 15 * (1 << Math.Min(this.mqttFailures, 5)));
                this.mqttFailures++;
                // The error is raised once, on the third consecutive close, while heaters are
                // marked offline on that close and every later one.
                if (this.mqttFailures == 3)
                    { if (this.onError != null) this.onError(@"SOLNOTECNavien mqtt refused " + reason + @" retry"); }
                if (this.retryTimer != null) this.retryTimer.Dispose();
                this.retryTimer = new SOLNOTECTimer(reconnect, delay, false, false);
            }
            if (this.mqttFailures >= 3) markOffline();
        }

        /// <summary>
        /// Repeats the full login and unit discovery before opening MQTT, because the MQTT keys
        /// come from login. The poller is left running, and mqttFailures is reset only when the new
        /// session reports ready.
        /// </summary>
        private void reconnect()
        {
            if (this.onConsole != null) this.onConsole("SOLNOTECNavien reconnect");
            try
            {
                if (this.closing) return;
                if (login() && getUnits()) { startMqtt(); return; }
                // After a failed attempt the retry interval is a fixed 60 seconds; while a login
                // block is in force, each attempt fails at once until the block expires.
                markOffline();
                lock (this.sync)
                {
                    if (this.retryTimer != null) this.retryTimer.Dispose();
                    this.retryTimer = new SOLNOTECTimer(reconnect, 60, false, false);
                }
            }
            catch (Exception e) { if (this.onException != null) this.onException(@"SOLNOTECNavien reconnect", e); }
        }

        /// <summary>
        /// Base topic for a unit. With deviceType 1 and MAC "ab12" it yields "cmd/1/ab12"; send
        /// appends the command name directly after it.
        /// </summary>
        private string unitTopic(NavienUnit unit) { return string.Format(@"cmd/{0}/{1}", unit.deviceType, unit.mac); }

        /// <summary>
        /// Reply topic base; it embeds homeSeq, internetId and the current clientId, so it changes
        /// with every MQTT session.
        /// </summary>
        private string cloudTopic(NavienUnit unit) { return string.Format(@"cmd/{0}/Cloud/{1}/{2}/{3}", unit.deviceType, unit.homeSeq, internetId, this.clientId); }

        /// <summary>
        /// Returns false without reporting anything when there is no ready client. The caller
        /// decides whether that is an error: writeField reports it, while probe and requestUseType
        /// ignore it.
        /// </summary>
        private bool send(NavienUnit unit, int channel, string command, string replyTopic, string payloadName, JObject payload)
        {
            if (this.onConsole != null) this.onConsole(string.Format("SOLNOTECNavien send unit {0} ch {1} {2}", unit.name, channel, command));
            try
            {
                SOLNOTECMqtt client = this.mqtt;
                if (client == null || !client.isReady) return false;
                JObject request = new JObject
                {
                    [@"additionalValue"] = unit.additionalValue,
                    [@"channel"]         = channel
                };
                // The payload is added only when a name is given; probe passes null for both.
                if (payloadName != null) request[payloadName] = payload;
                request[@"deviceType"] = unit.deviceType;
                request[@"macAddress"] = unit.mac;
                // A modelTypeCode of 0 means the field is left out of the request.
                if (unit.modelTypeCode != 0) request[@"modelTypeCode"] = unit.modelTypeCode;
                // Milliseconds since the Unix epoch, written as a decimal string.
                string stamp = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds).ToString();
                string topic = unitTopic(unit) + command;
                JObject message = new JObject
                {
                    [@"clientID"] = this.clientId,
                    [@"protocolVersion"] = 1,
                    [@"request"] = request,
                    [@"topic"] = topic,
                    [@"requestTopic"] = cloudTopic(unit) + replyTopic,
                    [@"requestTm"] = stamp
                };
                // Published at QoS 1 and not retained; the requestTopic tells the device which
                // cloud topic to reply on.
                return client.Publish(topic, message.ToString(Formatting.None), 1, false);
            }
            catch (Exception x) { if (this.onException != null) this.onException(@"SOLNOTECNavien send unit", x); }
            return false;
        }

        /// <summary>
        /// Sends an InitReq on a fixed channel value, with the reply directed to the cloud
        /// subscribe topic.
        /// </summary>
        private void probe(NavienUnit unit)
        {
            if (this.onConsole != null) this.onConsole(@"SOLNOTECNavien probe " + unit.name);
            send(unit, 16777217, @"InitReq", @"/subscribe", null, null);
        }

        /// <summary>
        /// Asks for channel info; the unit count comes from an already known heater and is never
        /// below 1.
        /// </summary>
        private void requestUseType(NavienUnit unit, int channel)
        {
            if (this.onConsole != null) this.onConsole(string.Format("SOLNOTECNavien drive unit {0} ch {1}", unit.name, channel));
            NavienHeater heater;
            lock (this.Devices) this.Devices.TryGetValue(string.Format(@"{0}-{1}", unit.mac, channel), out heater);
            JObject info = new JObject
            {
                [@"channel"] = channel,
                [@"unitCount"] = Math.Max(1, heater != null ? heater.unitCount : 1),
                [@"tempUnit"]  = 1
            };
            send(unit, 16777220, @"UseTypeInfoReq", @"/publish", @"useTypeInfo", info);
        }

        /// <summary>
        /// Wraps the value in a one-element array and publishes it. On success, it schedules one
        /// re-read of the channel three seconds later; otherwise, it reports the field as not sent.
        /// </summary>
        internal bool writeField(NavienHeater heater, int command, string field, int value)
        {
            if (this.onConsole != null) this.onConsole(string.Format("SOLNOTECNavien track {0} {1} {2}", heater?.Name, field, value));
            if (heater == null) return false;
            JObject write = new JObject { [@"channel"] = heater.channel, [@"fieldName"] = field, [@"value"] = new JArray { value } };
            if (!this.send(heater.unit, command, @"FieldValueWrite", @"/publish", @"FieldValueWrite", write)) { if (this.onError != null) this.onError(@"SOLNOTECNavien " + heater.Name + @" " + field + @" not sent"); return false; }
            lock (this.sync)
            {
                if (this.verifyTimer != null) this.verifyTimer.Dispose();
                // Disposing the previous timer means two writes within three seconds trigger only
                // the second heater's re-read.
                this.verifyTimer = new SOLNOTECTimer(() => this.requestUseType(heater.unit, heater.channel), 3, false, false);
            }
            return true;
        }

        /// <summary>
        /// The boolean setters send 1 for on and 2 for off.
        /// </summary>
        internal bool setPower(NavienHeater heater, bool on) { return this.writeField(heater, 33554433, @"sw_power", on ? 1 : 2); }

        internal bool setOperation(NavienHeater heater, bool on) { return this.writeField(heater, 33554437, @"operation_mode", on ? 1 : 2); }

        internal bool setHeatTemp(NavienHeater heater, int temperature) { return this.writeField(heater, 33554435, @"heat_temp_set", temperature); }

        internal bool setRecirculation(NavienHeater heater, bool on) { return this.writeField(heater, 33554434, @"cp_power", on ? 1 : 2); }

        internal bool setRecirculationTemp(NavienHeater heater, int temperature) { return this.writeField(heater, 33554436, @"cp_temp_set", temperature); }

        /// <summary>
        /// Dispatches on topic suffix. Unknown suffixes are ignored, and parse or lookup exceptions
        /// are reported through onException instead of being thrown to the MQTT client.
        /// </summary>
        private void mqttMessage(string topic, string text)
        {
            if (this.onConsole != null) this.onConsole(@"SOLNOTECNavien recv " + topic);
            try
            {
                JObject message = parse(text);
                if (topic.EndsWith(@"/MachInfoRes"))
                {
                    JToken info = message?[@"response"]?[@"machInfo"]?[@"useTypeInfo"];
                    string deviceMac = (string)message?[@"response"]?[@"macAddress"] ?? string.Empty;
                    // Only a scalar useTypeInfo of 0 or less marks the unit's heaters offline; an
                    // object or array makes sInt return the fallback 1, so the message is ignored.
                    if (info == null || sInt(info, 1) > 0) return;
                    List<NavienHeater> gone;
                    lock (this.Devices)
                        gone = this.Devices.Values.Where(h => h.unit != null && h.unit.mac == deviceMac).ToList();
                    foreach (NavienHeater heater in gone) { heater.offline(); if (this.onUpdate != null) this.onUpdate(heater); }
                    return;
                }
                JObject request = message?[@"request"] as JObject;
                if (request == null) return;
                string requestMac = (string)request[@"macAddress"] ?? string.Empty;
                NavienUnit unit;
                lock (this.Units)
                    unit = this.Units.FirstOrDefault(u => u.mac == requestMac) ?? this.Units.FirstOrDefault(u => u.mac == topic.Split('/')[2]);
                if (unit == null) return;
                // Every write response on this topic is reported as declined, with the raw text.
                if (topic.EndsWith(@"/FieldValueWriteRes"))
                {
                    if (this.onError != null) this.onError(@"SOLNOTECNavien " + unit.name + @" write declined " + text);
                    return;
                }
                if (topic.EndsWith(@"/UseTypeInfoRes"))
                {
                    JArray channels = request[@"response"]?[@"channels"] as JArray;
                    if (channels == null) return;
                    // A missing channel number defaults to 1; unit.known is set even when no
                    // channel qualifies, which stops Poll from probing it.
                    foreach (JObject entry in channels.OfType<JObject>()) describeChannel(unit, sInt(entry[@"channel"], 1), entry[@"values"] as JObject);
                    unit.known = true;
                    return;
                }
                if (topic.EndsWith(@"/FieldValueRes"))
                {
                    JObject response = request[@"response"] as JObject;
                    if (response == null) return;
                    NavienHeater heater;
                    // The device is found by the same "mac-channel" key that describeChannel used,
                    // so values for channels that were never described are dropped.
                    lock (this.Devices)
                        this.Devices.TryGetValue(string.Format(@"{0}-{1}", unit.mac, sInt(response[@"channel"], 1)), out heater);
                    if (heater == null) return;
                    // An alert is detected by comparing lastAlertTime before and after apply, so
                    // repeated values with an unchanged time do not raise onAlert again.
                    DateTime lastAlert = heater.lastAlertTime;
                    if (heater.apply(response[@"values"] as JObject) && this.onUpdate != null) this.onUpdate(heater);
                    if (heater.lastAlertTime != lastAlert && this.onAlert != null) this.onAlert(heater, heater.lastAlert);
                    return;
                }
            }
            catch (Exception ex) { if (this.onException != null) this.onException(@"SOLNOTECNavien recv", ex); }
        }

        /// <summary>
        /// Turns a channel description into a heater. Channels whose erFlag is 0 or less and whose
        /// covFlag is 0 are skipped, so no device is created for them.
        /// </summary>
        private void describeChannel(NavienUnit unit, int channel, JObject info)
        {
            if (this.onConsole != null) this.onConsole(string.Format(@"SOLNOTECNavien use {0} ch {1} {2}", unit.name, channel, info != null ? info.ToString(Formatting.None) : null));
            if (info == null) return;
            if (sInt(info[@"erFlag"], 0) <= 0 && sInt(info[@"covFlag"], 0) == 0) return;
            string key = string.Format(@"{0}-{1}", unit.mac, channel);
            NavienHeater heater;
            lock (this.Devices) this.Devices.TryGetValue(key, out heater);
            if (heater == null)
            {
                // The channel is recorded on the unit under the Units lock, so Poll and mqttReady
                // re-request it from then on.
                lock (this.Units) if (!unit.channels.Contains(channel)) unit.channels.Add(channel);
                heater = new NavienHeater(this, unit, channel, key);
                heater.onConsole = this.onConsole; heater.onException = this.onException;
                heater.describe(info);
                // The device is stored before onAdd runs, so a handler that looks it up through
                // Devices finds it.
                lock (this.Devices) this.Devices[key] = heater;
                if (this.onConsole != null) this.onConsole(@"SOLNOTECNavien device " + heater);
                if (this.onAdd != null) this.onAdd(heater);
            }
            else if (heater.describe(info) && this.onUpdate != null) this.onUpdate(heater);
            // Channel info is requested again after every description, whether the heater is new
            // or already existed.
            requestUseType(unit, channel);
        }

        private void mqttError(string reason) { if (this.onError != null) this.onError(@"SOLNOTECNavien " + reason); }

        private void mqttRefused(string reason) { if (this.onError != null) this.onError(@"SOLNOTECNavien mqtt refused " + reason + @" retry"); }

        /// <summary>
        /// Null, meaning no response, counts as failure; so does any code outside 200–299.
        /// </summary>
        private static bool isSuccess(HttpStatusCode? status) { return status.HasValue && (int)status.Value >= 200 && (int)status.Value < 300; }

        /// <summary>
        /// Non-scalar tokens, nulls and unconvertible values all give 0; the invariant culture
        /// makes "1.5" parse the same on every locale.
        /// </summary>
        internal static double toDouble(JToken token)
        {
            try { object value = (token as JValue)?.Value; return value == null ? 0 : Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        /// <summary>
        /// Rounds with Math.Round's default banker's rule, so 2.5 gives 2 and 3.5 gives 4. Null,
        /// non-scalar or unconvertible tokens return the fallback.
        /// </summary>
        internal static int sInt(JToken token, int fallback = 0)
        {
            try { object value = (token as JValue)?.Value; return value == null ? fallback : (int)Math.Round(Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture)); }
            catch { return fallback; }
        }

        /// <summary>
        /// Null text, invalid JSON, and JSON whose root is not an object all give null, which
        /// callers treat as a failed reply.
        /// </summary>
        private static JObject parse(string text) { try { return JToken.Parse(text ?? string.Empty) as JObject; } catch { return null; } }
    }
}
