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
                game.Expect("Second player received \"hello relay\" from 1001 to 1002");
                Assert.True(game.WaitForExit(10));
            }
            master.Expect("\"num_players\":2");
            master.Expect("\"num_players\":0", 60);
        }

        [Fact]
        public void ShortMisroutedAndOffChannelPacketsAreDropped()
        {
            using var master = ConsoleProcess.Master(9106);
            using var relay = ConsoleProcess.Relay(ConsoleProcess.ConfiguredFolder(5316), 9106);
            relay.Expect("Relay is now active and listening for connections!");
            enet.ENet.enet_initialize();
            var first = new Player(5316, 2001);
            var second = new Player(5316, 2002);
            second.SendTo(first.UserID, "");

            first.Send(Player.RelayChannel, new byte[16]);
            first.Send(2, Player.Pack(Encoding.UTF8.GetBytes("other channel"), first.UserID, second.UserID, 0));
            first.SendTo(2999, "nobody");
            first.SendTo(second.UserID, "good");

            Assert.Equal(Player.Pack(Encoding.UTF8.GetBytes("good"), first.UserID, second.UserID, 0), second.Receive(5000));
        }
    }
}
