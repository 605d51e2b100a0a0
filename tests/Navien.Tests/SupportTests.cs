/*
 * Checks the support pieces one at a time: a loopback HTTP endpoint, a queued logger, a debug
 * switch driven by flag files, the controller version parser and an interlocked mode list.
 * Callbacks feed BlockingCollections, so the assertions wait with TryTake timeouts or by polling
 * instead of reading at once. The debug test swaps Console.Out and sets process-wide flags, and
 * its finally block restores both.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace Navien.Tests
{
    public class SupportTests
    {
        [Fact]
        public async Task Http_endpoint_hands_on_posted_bodies_and_refuses_a_taken_prefix()
        {
            string url = $"http://127.0.0.1:{Loopback.FreePort()}/hook/";
            // RemoveCRLF turns the carriage return and the line feed into one space each, so
            // "first\r\nline" arrives as "first  line" with two spaces.
            using var endpoint = new SOLNOTECHttpCws { RemoveCRLF = true };
            var received = new BlockingCollection<string>();
            endpoint.onReceived = received.Add;
            Assert.True(endpoint.Link(url));

            // A second listener on the taken prefix is refused and leaves the first one working.
            using var duplicate = new SOLNOTECHttpCws();
            bool reported = false;
            duplicate.onDuplicate = () => reported = true;
            Assert.False(duplicate.Link(url));
            Assert.True(reported);

            using (var client = new HttpClient())
            {
                (await client.PostAsync(url, new StringContent("first\r\nline"))).EnsureSuccessStatusCode();
                (await client.PostAsync(url, new StringContent("second"))).EnsureSuccessStatusCode();
            }
            Assert.True(received.TryTake(out string first, 5000));
            Assert.True(received.TryTake(out string second, 5000));
            Assert.Equal(("first  line", "second"), (first, second));

            // After UnLink nothing answers on the prefix, so the late post fails with an
            // HttpRequestException.
            endpoint.UnLink();
            Assert.False(endpoint.IsListening);
            using (var client = new HttpClient())
                await Assert.ThrowsAnyAsync<HttpRequestException>(() => client.PostAsync(url, new StringContent("late")));
        }

        [Fact]
        public void Logger_passes_messages_only_between_start_and_stop()
        {
            var logger = new SOLNOTECLogger();
            var shown = new BlockingCollection<string>();
            logger.displayMessage = shown.Add;

            logger.Log("before");
            logger.Start();
            logger.Log("one");
            logger.Log("two");
            // The first two messages taken are "one" and "two", so "before", logged ahead of
            // Start, was never queued.
            Assert.True(shown.TryTake(out string first, 5000));
            Assert.True(shown.TryTake(out string second, 5000));
            Assert.Equal(("one", "two"), (first, second));

            logger.Stop();
            logger.Log("after");
            // After Stop, nothing arrives within 300 milliseconds.
            Assert.False(shown.TryTake(out _, 300));
        }

        [Fact]
        public void Debug_switch_follows_its_flag_files()
        {
            string name = typeof(SupportTests).Assembly.GetName().Name;
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // Log lines show up later (the test polls for them), so the captured writer is
            // synchronized.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                using (var debug = new SOLNOTECDebugSwitch(typeof(SupportTests).Assembly, "NavienTest", false))
                {
                    var changes = new BlockingCollection<bool>();
                    debug.onChanged = changes.Add;
                    debug.Start();
                    debug.Log("while off");

                    // The flag is named after the test assembly. Setting it switches logging on,
                    // fires onChanged with true and writes an announcement with the switch name
                    // and version.
                    SOLNOTECFile.SetFlag("debug", name, true);
                    Assert.True(changes.TryTake(out bool on, 5000) && on);
                    Assert.Contains("NavienTest 1.0.0.0 is now on", output.ToString());
                    debug.Log("while on");
                    Assert.True(Loopback.Until(() => output.ToString().Contains("NavienTest while on")));

                    SOLNOTECFile.SetFlag("debug", name, false);
                    Assert.True(changes.TryTake(out on, 5000) && !on);

                    // A "modlog" flag also turns the switch on.
                    SOLNOTECFile.SetFlag("debug", "modlog", true);
                    Assert.True(changes.TryTake(out on, 5000) && on);
                }

                // Passing true starts the switch on with neither Start nor a flag.
                using (var debug = new SOLNOTECDebugSwitch(typeof(SupportTests).Assembly, "AtStart", true))
                {
                    Assert.True(debug.isOn);
                    debug.Log("from the start");
                    Assert.True(Loopback.Until(() => output.ToString().Contains("AtStart from the start")));
                }
                // The line logged while the switch was off never reached the console.
                Assert.DoesNotContain("while off", output.ToString());
            }
            finally
            {
                Console.SetOut(console);
                // Both flags are cleared here, so a failed assertion does not leave them set.
                SOLNOTECFile.SetFlag("debug", name, false);
                SOLNOTECFile.SetFlag("debug", "modlog", false);
            }
        }

        [Fact]
        public void Controller_version_is_read_from_the_console()
        {
            Environment.SetEnvironmentVariable("CONTROL_SYSTEM_VERSION", null);
            // With the variable cleared, the version is empty, and atLeast still returns true when
            // its third argument is true.
            Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
            Assert.True(SOLNOTECHomeVersion.atLeast(2, 7, true));

            Environment.SetEnvironmentVariable("CONTROL_SYSTEM_VERSION", "Neptune Core 2.8001.00123 (Dec 1 2026)");
            // The version is the dotted token taken out of the longer console text.
            Assert.Equal("2.8001.00123", SOLNOTECHomeVersion.version());
            // The minor is the whole number, 8001.
            Assert.True(SOLNOTECHomeVersion.atLeast(2, 8001));
            Assert.False(SOLNOTECHomeVersion.atLeast(2, 8002));
        }

        [Fact]
        public void Interlocked_list_holds_one_mode()
        {
            var list = new CPLLCSDKDeviceListInterlock(null, new SOLNOTECListButtonsDevice(), "Mode");
            // The list starts with no mode, and each setMode replaces the current one.
            Assert.Equal(string.Empty, list.Current);
            list.setMode("Heat");
            Assert.Equal("Heat", list.Current);
            list.setMode("Auto");
            Assert.Equal("Auto", list.Current);
        }
    }
}
