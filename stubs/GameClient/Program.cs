// Stand-in for the game's side of the relay (the game is a host program that isn't here): two
// players connect to the relay at 127.0.0.1 over ENet; the second sends one packet to the first,
// so the relay registers it, then the first sends a message to the second through the relay.
// Usage: GameClient <relay port> [message]. Exits 0 when the second player received it, else 1.
using System.Text;
using enet;

namespace GameClient
{
    public unsafe class Player
    {
        public const byte RelayChannel = 3;
        const uint ENET_PACKET_FLAG_RELIABLE = 1;

        readonly ENetHost* m_host;
        readonly ENetPeer* m_peer;
        public long UserID { get; }

        public Player(ushort relayPort, long userID)
        {
            UserID = userID;
            m_host = ENet.enet_host_create(null, 1, 4, 0, 0);
            ENetAddress relay = new ENetAddress();
            ENet.enet_address_set_host_ip(&relay, "127.0.0.1");
            relay.port = relayPort;
            m_peer = ENet.enet_host_connect(m_host, &relay, 4, 0);

            ENetEvent evt = new ENetEvent();
            if (ENet.enet_host_service(m_host, &evt, 5000) <= 0 || evt.type != ENetEventType.ENET_EVENT_TYPE_CONNECT)
                throw new Exception($"Player {userID} could not connect to the relay on port {relayPort}");
        }

        // The payload, then [source user id][target user id][the real channel], as the relay reads it.
        public static byte[] Pack(byte[] payload, long sourceID, long targetID, byte realChannel)
        {
            return payload.Concat(BitConverter.GetBytes(sourceID)).Concat(BitConverter.GetBytes(targetID)).Append(realChannel).ToArray();
        }

        public void Send(byte channel, byte[] data)
        {
            fixed (byte* ptr = data)
                ENet.enet_peer_send(m_peer, channel, ENet.enet_packet_create(ptr, (nuint)data.Length, ENET_PACKET_FLAG_RELIABLE));
            ENet.enet_host_flush(m_host);
        }

        public void SendTo(long targetID, string message)
        {
            Send(RelayChannel, Pack(Encoding.UTF8.GetBytes(message), UserID, targetID, 0));
        }

        // The next packet that arrives within the time, or null.
        public byte[]? Receive(uint milliseconds)
        {
            ENetEvent evt = new ENetEvent();
            if (ENet.enet_host_service(m_host, &evt, milliseconds) <= 0 || evt.type != ENetEventType.ENET_EVENT_TYPE_RECEIVE)
                return null;
            return new ReadOnlySpan<byte>(evt.packet->data, (int)evt.packet->dataLength).ToArray();
        }
    }

    class Program
    {
        static int Main(string[] args)
        {
            ushort relayPort = ushort.Parse(args[0]);
            string message = args.Length > 1 ? args[1] : "Hello from player 1";

            ENet.enet_initialize();
            var first = new Player(relayPort, 1001);
            var second = new Player(relayPort, 1002);
            second.SendTo(first.UserID, "");
            first.SendTo(second.UserID, message);

            byte[]? received = second.Receive(5000);
            if (received == null)
            {
                Console.WriteLine("Nothing arrived for the second player");
                return 1;
            }
            int ids = received.Length - 1 - 2 * sizeof(long);
            Console.WriteLine($"Second player received \"{Encoding.UTF8.GetString(received, 0, ids)}\" from {BitConverter.ToInt64(received, ids)} to {BitConverter.ToInt64(received, ids + sizeof(long))}");
            return 0;
        }
    }
}
