// Stand-in for the enet C# package, which is not served here: it declares only what this project
// calls and hands each call on to Debian's ENet C library, libenet7 (libenet.so.7). The structs
// follow the field layout of enet.h up to the last field the project reads.
using System.Runtime.InteropServices;

namespace enet
{
    public enum ENetEventType
    {
        ENET_EVENT_TYPE_NONE = 0,
        ENET_EVENT_TYPE_CONNECT = 1,
        ENET_EVENT_TYPE_DISCONNECT = 2,
        ENET_EVENT_TYPE_RECEIVE = 3
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ENetAddress
    {
        public uint host;
        public ushort port;
    }

    // Opaque: only ever handled through a pointer.
    public struct ENetHost
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct ENetPeer
    {
        public void* dispatchListNext;
        public void* dispatchListPrevious;
        public ENetHost* host;
        public ushort outgoingPeerID;
        public ushort incomingPeerID;
        public uint connectID;
        public byte outgoingSessionID;
        public byte incomingSessionID;
        public ENetAddress address;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct ENetPacket
    {
        public nuint referenceCount;
        public uint flags;
        public byte* data;
        public nuint dataLength;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct ENetEvent
    {
        public ENetEventType type;
        public ENetPeer* peer;
        public byte channelID;
        public uint data;
        public ENetPacket* packet;
    }

    public static unsafe class ENet
    {
        const string Lib = "libenet.so.7";

        [DllImport(Lib)] public static extern int enet_initialize();
        [DllImport(Lib)] public static extern void enet_deinitialize();
        [DllImport(Lib)] public static extern int enet_address_set_host_ip(ENetAddress* address, string hostName);
        [DllImport(Lib)] public static extern int enet_address_get_host(ENetAddress* address, byte* hostName, nuint nameLength);
        [DllImport(Lib)] public static extern ENetHost* enet_host_create(ENetAddress* address, nuint peerCount, nuint channelLimit, uint incomingBandwidth, uint outgoingBandwidth);
        [DllImport(Lib)] public static extern ENetPeer* enet_host_connect(ENetHost* host, ENetAddress* address, nuint channelCount, uint data);
        [DllImport(Lib)] public static extern int enet_host_check_events(ENetHost* host, ENetEvent* evt);
        [DllImport(Lib)] public static extern int enet_host_service(ENetHost* host, ENetEvent* evt, uint timeout);
        [DllImport(Lib)] public static extern void enet_host_flush(ENetHost* host);
        [DllImport(Lib)] public static extern void enet_host_destroy(ENetHost* host);
        [DllImport(Lib)] public static extern ENetPacket* enet_packet_create(byte* data, nuint dataLength, uint flags);
        [DllImport(Lib)] public static extern void enet_packet_destroy(ENetPacket* packet);
        [DllImport(Lib)] public static extern int enet_peer_send(ENetPeer* peer, byte channelID, ENetPacket* packet);
    }
}
