/*
 * Checks the account object against a local HTTP cloud server started on a free loopback port,
 * covering sign-in, unit listing, the credential rules and the poll that marks stale heaters
 * offline. xUnit builds a fresh instance for each test, so the constructor points the account's
 * static API address and broker at that server before anything links. Dispose releases the account
 * before the server. Console lines and error messages are gathered into lists that the assertions
 * search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NavienCloud;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;

namespace Navien.Tests
{
    public class NavienAccountTests : IDisposable
    {
        private const string User = "owner@example.com", Password = "hot-water-2026";
        private readonly NavienCloudServer cloud;
        private readonly SOLNOTECNavien account = new SOLNOTECNavien();
        private readonly List<string> console = new List<string>(), errors = new List<string>();

        public NavienAccountTests()
        {
            // The API address and broker are static, so they are set again for each test, and the
            // server is then built from that same address.
            SOLNOTECNavien.cApiUrl = $"http://127.0.0.1:{Loopback.FreePort()}/api/v2/";
            SOLNOTECNavien.cBroker = "127.0.0.1";
            cloud = new NavienCloudServer(SOLNOTECNavien.cApiUrl, Path.Combine(AppContext.BaseDirectory, "accounts.json"));
            cloud.Start();
            // Console lines can arrive from another thread, so both the additions and the later
            // read in the link test lock the list.
            account.setConsole(line => { lock (console) console.Add(line); });
            account.onError = errors.Add;
        }

        public void Dispose()
        {
            account.Dispose();
            cloud.Dispose();
        }

        /// <summary>
        /// Builds a heater on one shared unit with a channel-specific ID and applies an empty
        /// state. It then backdates the last-seen time by the given seconds and registers the
        /// heater, so Poll and failed sign-ins act on it.
        /// </summary>
        private NavienHeater AddHeater(int channel, double secondsSinceSeen)
        {
            var heater = new NavienHeater(account, new NavienUnit { mac = "04786332a1f0", name = "Basement Heater" }, channel, "04786332a1f0-" + channel);
            heater.apply(new JObject());
            heater.lastSeen = DateTime.Now.AddSeconds(-secondsSinceSeen);
            account.Devices[heater.ID] = heater;
            return heater;
        }

        [Fact]
        public void Link_signs_in_and_lists_the_accounts_units()
        {
            var events = new List<string>();
            account.onBegin = () => events.Add("begin");
            account.onEnd = () => events.Add("end");

            Assert.True(account.Link(User, Password));

            Assert.True(account.isLinked);
            Assert.Equal(new[] { "begin", "end" }, events);
            Assert.Equal(new[] { "Basement Heater", "Garage Boiler" }, account.Units.Select(u => u.name));
            NavienUnit boiler = account.Units[1];
            Assert.Equal(("04786332b7c4", 52, 50, "1201", "5323"), (boiler.mac, boiler.deviceType, boiler.modelTypeCode, boiler.homeSeq, boiler.additionalValue));
            // The broker link cannot form (hidden strings); it fails through the client's own close path.
            Assert.True(Loopback.Until(() => { lock (console) return console.Any(l => l.StartsWith("SOLNOTECNavien mqttdown")); }));
            Assert.False(account.pushReady);
        }

        [Fact]
        public void Sign_in_rules_empty_user_rejected_credentials_and_the_pause()
        {
            int invalid = 0;
            account.onInvalidLogin = () => invalid++;
            NavienHeater known = AddHeater(1, 0);

            // A blank user name counts as an invalid login and is refused before any request
            // reaches the server, which still shows zero requests.
            Assert.False(account.Link(" ", Password));
            Assert.Equal((1, 0), (invalid, cloud.Requests));

            Assert.False(account.Link(User, "wrong"));
            Assert.Equal(2, invalid);
            Assert.Contains(errors, e => e.Contains("401:api.login.unmatched_user"));
            // A rejected sign-in also takes heaters that are already registered offline.
            Assert.Equal(SOLNOTECApplianceStatus.offline, known.status);

            // The same credentials, the user name in other case, send nothing for 15 minutes.
            int sent = cloud.Requests;
            Assert.False(account.Link(User.ToUpperInvariant(), "wrong"));
            Assert.Equal(sent, cloud.Requests);
            Assert.Contains(errors, e => e.Contains("throttled"));

            // Other credentials lift the pause.
            Assert.True(account.Link(User, Password));
        }

        [Fact]
        public void Poll_marks_only_heaters_past_the_stale_limit_offline()
        {
            // The heaters were last seen 0, 70 and 106 seconds ago, and only the last one goes
            // offline, so the limit lies between 70 and 106 seconds.
            NavienHeater fresh = AddHeater(1, 0), recent = AddHeater(2, 70), stale = AddHeater(3, 106);
            var updated = new List<SOLNOTECApplianceDevice>();
            account.onUpdate = updated.Add;

            account.Poll();

            // onUpdate reports only the heater whose state changed.
            Assert.Equal(new[] { stale }, updated);
            Assert.Equal(SOLNOTECApplianceStatus.offline, stale.status);
            Assert.False(stale.isOnline);
            Assert.True(fresh.isOnline && recent.isOnline);
        }
    }
}
