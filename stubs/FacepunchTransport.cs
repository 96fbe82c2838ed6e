// Stand-in for the Facepunch transport under Netcode: carries Netcode's messages to and from SteamIds
// over the Steam stand-in's P2P packets, on a channel of their own (voice uses channel 0).
using Steamworks;
using Unity.Netcode;

namespace Netcode.Transports.Facepunch
{
    public class FacepunchTransport : NetworkTransport
    {
        private const int Channel = 1;
        public ulong targetSteamId;

        public override ulong ServerClientId => targetSteamId;

        public override void Send(ulong peer, byte[] data) { SteamNetworking.SendP2PPacket(peer, data, nChannel: Channel); }

        public override bool Poll(out ulong peer, out byte[] data)
        {
            var packet = SteamNetworking.IsP2PPacketAvailable(Channel) ? SteamNetworking.ReadP2PPacket(Channel) : null;
            peer = packet?.SteamId ?? 0;
            data = packet?.Data;
            return packet.HasValue;
        }
    }
}
