/*
 * Checks the relay's forwarding between ENet players: the GameClient program end to end, then
 * Player objects in this process sending packets the relay must drop, and a flood of large packets
 * that must not make its memory grow. In each case the receiving player first sends one packet so
 * the relay knows it. The last test gives the relay more players than ENet allows and expects it
 * to stop.
 */
using System.Diagnostics;
using System.Text;
using GameClient;

namespace GeneralsOnlineRelay.Tests
{
    // The relay's forwarding of game packets between players, with the game client stand-in.
    public class RelayTests
    {
        [Fact]
        public void PacketReachesTheTargetPlayerAndThePlayerCountIsReported()
        {
            using var master = ConsoleProcess.Master(9105);
            using var relay = ConsoleProcess.Relay(ConsoleProcess.ConfiguredFolder(5315), 9105);
            relay.Expect("Relay is now active and listening for connections!");
            using (var game = new ConsoleProcess("GameClient.dll", "5315 'hello relay'", AppContext.BaseDirectory, ""))
            {
                // The ids printed come from the trailer, so the relay passes on the packed bytes
                // as sent.
                game.Expect("Second player received \"hello relay\" from 1001 to 1002");
                Assert.True(game.WaitForExit(10));
            }
            master.Expect("\"num_players\":2");
            // After the client exits the count must fall back to 0; later registrations may take
            // longer, hence 60 seconds.
            master.Expect("\"num_players\":0", 60);
        }

        [Fact]
        public void ShortMisroutedSpoofedAndOffChannelPacketsAreDroppedAndFreed()
        {
            using var master = ConsoleProcess.Master(9106);
            using var relay = ConsoleProcess.Relay(ConsoleProcess.ConfiguredFolder(5316), 9106);
            relay.Expect("Relay is now active and listening for connections!");
            // The Player class calls ENet directly, so this process needs the library initialized
            // too.
            enet.ENet.enet_initialize();
            var first = new Player(5316, 2001);
            var second = new Player(5316, 2002);
            var third = new Player(5316, 2003);
            second.SendTo(first.UserID, "");

            // Four bad packets: an unknown target, a third player claiming the first's id, 16
            // bytes (shorter than the 17-byte trailer of 8 + 8 + 1) and the right trailer on
            // channel 2 instead of RelayChannel.
            first.SendTo(2999, "nobody");
            third.Send(Player.RelayChannel, Player.Pack(Encoding.UTF8.GetBytes("spoofed"), first.UserID, second.UserID, 0));
            first.Send(Player.RelayChannel, new byte[16]);
            first.Send(2, Player.Pack(Encoding.UTF8.GetBytes("other channel"), first.UserID, second.UserID, 0));
            first.SendTo(second.UserID, "good");

            // The first packet to arrive must be "good", byte for byte, so none of the bad ones
            // got through.
            Assert.Equal(Player.Pack(Encoding.UTF8.GetBytes("good"), first.UserID, second.UserID, 0), second.Receive(5000));

            // 32 MB to nobody, then a packet behind it on the same channel: the relay's memory stays put.
            long before = RelayMemory();
            for (int i = 0; i < 32; i++)
                first.Send(Player.RelayChannel, Player.Pack(new byte[1 << 20], first.UserID, 2999, 0));
            first.SendTo(second.UserID, "after");
            byte[]? received = null;
            for (int i = 0; i < 3000 && received == null; i++)
            {
                // Servicing the first host as well keeps its reliable sends moving while waiting
                // up to about 3000 ms.
                first.Receive(1);
                received = second.Receive(1);
            }
            Assert.NotNull(received);
            // WorkingSet64 >> 20 is in MB, so the relay may grow by at most 16 MB while the 32 MB
            // passes through.
            Assert.InRange(RelayMemory() - before, long.MinValue, 16);
        }

        [Fact]
        public void RelayThatCannotOpenItsHostTellsTheUserAndEnds()
        {
            using var master = ConsoleProcess.Master(9108);
            // More players than ENet takes (4095), as setup allowed before.
            using var relay = ConsoleProcess.Relay(ConsoleProcess.ConfiguredFolder(5318, 5000), 9108);
            // ENet's enet_host_create returns null for more than 4095 peers, and the relay must
            // report that and stop.
            relay.Expect("FATAL ERROR: Could not start the relay");
            relay.Expect("Press any key to exit...");
            relay.Type("x");
            Assert.True(relay.WaitForExit(10));
        }

        // Resident memory of the running relay, in MB.
        static long RelayMemory() => Process.GetProcessesByName("dotnet")
            .Single(p => File.ReadAllText($"/proc/{p.Id}/cmdline").Contains("GeneralsOnlineRelay.dll")).WorkingSet64 >> 20;
    }
}
