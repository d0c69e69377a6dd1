/*
 * Plain data holders for channel setup: a ChannelInfo names a channel and lists its mapped
 * gateways, each a name plus one parameter string, and Formatter holds header, body, footer and
 * attachment texts.
 */
namespace eBuzz.BaseClassesNStructs
{
    public class ChannelInfo
    {
        public int ChannelId { get; set; }
        public string ChannelName { get; set; }
        public bool IsActive { get; set; }
        public GatewayInfo[] MappedGateways { get; set; }
    }

    public class GatewayInfo
    {
        public string GatewayName { get; set; }
        public string GatewayParameters { get; set; }
    }

    public class Formatter
    {
        public string header;
        public string body;
        public string footer;
        public string[] attachments;
    }
}
