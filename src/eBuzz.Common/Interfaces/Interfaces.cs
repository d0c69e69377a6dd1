/*
 * Contracts for gateways and outbound channels; as Program does, a channel is set up from its
 * ChannelInfo, loads its formatter, is started, and is stopped later.
 */
using eBuzz.BaseClassesNStructs;

namespace eBuzz.Interfaces
{
    public interface IGateway
    {
        void Initialize(ChannelInfo channelInfo);
        string GatewayName { get; }
    }

    public interface IOutboundChannel
    {
        void Initialize(ChannelInfo channelInfo);
        bool LoadChannelFormatter();
        void StartChannel();
        void StopChannel();
    }
}
