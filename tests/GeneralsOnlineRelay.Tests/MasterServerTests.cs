using System.Text.Json;
using System.Text.RegularExpressions;

namespace GeneralsOnlineRelay.Tests
{
    // The relay's jobs that talk to the master server, against its stand-in.
    public class MasterServerTests
    {
        [Fact]
        public void FirstStartChecksTheConnectionAndPicksTheLowestLatencyRegion()
        {
            using var master = ConsoleProcess.Master(9101);
            using var relay = ConsoleProcess.Relay(Directory.CreateTempSubdirectory().FullName, 9101);
            relay.Answer("Display Name", "");
            relay.Answer("Port (Required)", "5311");
            relay.Answer("Max Connections/Players", "");
            relay.Answer("Location Name", "");
            relay.Answer("Flag", "");
            relay.Expect("Connection check succeeded!");
            string output = relay.Expect("Your relay server is now configured");

            // Group 1 is the region id and group 2 its latency; the test expects exactly two
            // regions to be measured.
            var latencies = Regex.Matches(output, @"Region \((\w+), [^)]+\) has latency (\d+)").Select(m => int.Parse(m.Groups[2].Value)).ToList();
            Assert.Equal(2, latencies.Count);
            var best = Regex.Match(output, @"Best region is .+ with latency (\d+)");
            // The chosen region must be the one with the lowest latency printed.
            Assert.Equal(latencies.Min(), int.Parse(best.Groups[1].Value));

            relay.Expect("Press any key to exit...");
            relay.Type("x");
            Assert.True(relay.WaitForExit(10));
        }

        [Fact]
        public void ConfiguredStartRegistersAndServes()
        {
            using var master = ConsoleProcess.Master(9102);
            using var relay = ConsoleProcess.Relay(ConsoleProcess.ConfiguredFolder(5312), 9102);
            string output = relay.Expect("Relay is now registered with the master server");
            relay.Expect("Relay is now active and listening for connections!");

            string bestName = Regex.Match(output, @"Best region is (.+) with latency").Groups[1].Value;
            // Looks up the id of the best region by its display name; Regex.Escape keeps any
            // special characters in the name literal.
            string regionID = Regex.Match(output, $@"Region \((\w+), {Regex.Escape(bestName)}\)").Groups[1].Value;
            master.Expect("\"refresh\":false");
            // Expect("}") now returns output through the end of that body, and the regex cuts the
            // JSON object out of it.
            var body = JsonDocument.Parse(Regex.Match(master.Expect("}"), @"\{[^{]*""refresh"":false.*\}").Value).RootElement;
            Assert.Equal("Test Relay", body.GetProperty("display_name").GetString());
            Assert.Equal("Here", body.GetProperty("location").GetString());
            Assert.Equal("us", body.GetProperty("flag").GetString());
            Assert.Equal(200, body.GetProperty("max_players").GetInt32());
            Assert.Equal(5312, body.GetProperty("port").GetInt32());
            // The region is sent as a number, so the id name is turned into its enum value to
            // compare.
            Assert.Equal((int)Enum.Parse<Engine.EQoSRegions>(regionID), body.GetProperty("region").GetInt32());
        }

        [Theory]
        [InlineData(9103, 5313, "2", "Could not register relay - your executable is out of date")]
        [InlineData(9107, 5317, "1 noqos", "FATAL ERROR: Could not communicate with master server")]
        public void RefusalFromTheMasterServerTellsTheUserAndEnds(int masterPort, int relayPort, string masterArgs, string message)
        {
            using var master = ConsoleProcess.Master(masterPort, masterArgs);
            using var relay = ConsoleProcess.Relay(ConsoleProcess.ConfiguredFolder(relayPort), masterPort);
            relay.Expect(message);
            relay.Expect("Press any key to exit...");
            relay.Type("x");
            Assert.True(relay.WaitForExit(10));
            // Output holds everything printed, so this also covers text before the last match.
            Assert.DoesNotContain("Relay is now active", relay.Output);
        }

        [Fact]
        public void SilentQoSServerTimesOutAndTheRelayStillRegisters()
        {
            using var master = ConsoleProcess.Master(9104, "1 silent");
            using var relay = ConsoleProcess.Relay(ConsoleProcess.ConfiguredFolder(5314), 9104);
            relay.Expect("[QOS] Timeout for region");
            relay.Expect("Relay is now registered with the master server");
        }
    }
}
