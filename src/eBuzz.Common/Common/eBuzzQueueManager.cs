/*
 * Process-wide registries: named outbound queues, channel settings by channel name, and external
 * data tables by key. Queues are created on first request and then reused, so every caller asking
 * for the same name shares one queue.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using eBuzz.BaseClassesNStructs;

namespace eBuzz.Common
{
    public static class eBuzzQueueManager
    {
        public enum QueueTypes
        {
            OutboundMessageQueue
        }

        private static ConcurrentDictionary<string, eBuzzQueue> queueList = new ConcurrentDictionary<string, eBuzzQueue>();

        /// <summary>
        ///     Returns the queue registered under the name, created the first time
        /// </summary>
        public static eBuzzQueue CreateQueue(string strQueueName, QueueTypes eQueueType)
        {
            // GetOrAdd returns the stored queue when the name exists; under concurrent first calls
            // the factory may run more than once, but only one queue is kept and returned to all.
            return queueList.GetOrAdd(strQueueName, strName => new eBuzzOutBoundMessageQueue());
        }
    }

    public static class ChannelManager
    {
        public static Dictionary<string, ChannelInfo> ChannelInfoList = new Dictionary<string, ChannelInfo>();
    }

    public static class ExternalDataSrc
    {
        public static Dictionary<string, object> dcAllDataDictionary = new Dictionary<string, object>();
    }
}
