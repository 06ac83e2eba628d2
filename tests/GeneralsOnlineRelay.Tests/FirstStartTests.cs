/*
 * Starts the relay in an empty folder so it asks for its settings, checks the answers echoed back
 * and the relayconf.json it writes, then starts it again to see that file loaded. Master port 1
 * has no listener, so the connection check fails.
 */
using System.Text.Json;

namespace GeneralsOnlineRelay.Tests
{
    public class FirstStartTests
    {
        [Fact]
        public void FirstStartAsksTheSettingsSavesThemAndReportsAnUnreachableMaster()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            // Nothing listens on port 1, so the connection check can't succeed.
            using (var relay = ConsoleProcess.Relay(dir, 1))
            {
                relay.Answer("Display Name", "Test Relay");
                relay.Answer("Port (Required)", "999");
                // 999 is expected to be refused, so the same prompt must come again; Expect's
                // cursor lets this second Answer match the repeated prompt.
                relay.Answer("Port (Required)", "5301");
                // An empty answer must give the default of 500 checked below.
                relay.Answer("Max Connections/Players", "");
                relay.Answer("Location Name", "Here");
                relay.Answer("Flag", "us");
                relay.Expect("Display Name: Test Relay");
                relay.Expect("Port: 5301");
                relay.Expect("Max Connections/Players: 500");
                relay.Expect("Location Name: Here");
                relay.Expect("Flag: us");
                relay.Expect("Connection check failed, please make sure the port is correct and open!");
            }

            var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "relayconf.json"))).RootElement;
            Assert.Equal("Test Relay", config.GetProperty("display_name").GetString());
            Assert.Equal(5301, config.GetProperty("port").GetInt32());
            Assert.Equal(500, config.GetProperty("max_players").GetInt32());
            Assert.Equal("Here", config.GetProperty("location").GetString());
            Assert.Equal("us", config.GetProperty("flag").GetString());

            // With relayconf.json present the second start must not prompt again.
            using (var relay = ConsoleProcess.Relay(dir, 1))
                relay.Expect("Configuration file loaded");
        }
    }
}
