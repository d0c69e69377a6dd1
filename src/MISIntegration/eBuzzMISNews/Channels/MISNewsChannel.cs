/*
 * Receives outbound messages from a per-channel in-memory queue, wraps each in the channel
 * template and hands it to one MISNewsGateway's queue. Initialize builds the formatter, creates
 * the channel queue, and creates and registers one MISNewsGateway. StartChannel starts the
 * gateways before subscribing to the queue's enqueue event, and StopChannel unsubscribes before
 * stopping them. ProcessOutBoundMessages runs under queueLock, the same lock Start and Stop take
 * to change channelRunning and the subscription, so a drain and a stop never interleave.
 * FormatMessage puts the message text into the template held in channelFormatter.
 */
using System;
using System.Collections;
using eBuzz.BaseClassesNStructs;
using eBuzz.Common;
using eBuzz.Interfaces;
using eBuzz.Gateways;

namespace eBuzz.Channels
{
    public class MISNewsChannel : IOutboundChannel
    {
        /// <summary>
        /// Keyed by IGateway.GatewayName, so Hashtable.Add throws ArgumentException for a second
        /// gateway with the same name. Values are cast to MISNewsGateway in the foreach loops, so
        /// any other IGateway type stored here would throw InvalidCastException there.
        /// </summary>
        Hashtable gatewayList = new Hashtable();
        private Formatter channelFormatter;
        protected eBuzzOutBoundMessageQueue inputQueue;
        protected eBuzzQueue outputQueue;
        private int channelId;
        string channelName = string.Empty;
        /// <summary>
        /// Read and written only under queueLock; it decides whether a finished drain attaches the
        /// handler again.
        /// </summary>
        bool channelRunning = false;
        private readonly object queueLock = new object();
        private eBuzzOutBoundMessageQEnqueueEventHandler OutBoundChannelMsgQHandler;
        public void Initialize(ChannelInfo channelInfo)
        {
            // Built before the try block; Start, Stop and the drain loop all add and remove this
            // one delegate.
            OutBoundChannelMsgQHandler = new eBuzzOutBoundMessageQEnqueueEventHandler(ProcessOutBoundMessages);

            try
            {
                // Setting the generic parameters 
                channelId = channelInfo.ChannelId;
                channelName = channelInfo.ChannelName;
                channelFormatter = new Formatter();
                // The queue name ends with the channel id, so each channel gets its own queue from
                // eBuzzQueueManager; the cast expects the OutboundMessageQueue type to produce an
                // eBuzzOutBoundMessageQueue.
                inputQueue = (eBuzzOutBoundMessageQueue)eBuzzQueueManager.CreateQueue("OutBoundChannelMsgQ_" + channelId, eBuzzQueueManager.QueueTypes.OutboundMessageQueue);
                IGateway objGateway = new MISNewsGateway();
                objGateway.Initialize(channelInfo);
                AddGateway(objGateway);
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrorLog("MISNewsChannel.cs", "MISNewsChannel", "Initialize", ex.ToString());
                // Rethrows after logging, so the caller sees the original exception and the
                // channel is left set up only as far as the failing step.
                throw;
            }
        }

        /// <summary>
        /// Ignores both arguments and returns true without touching channelFormatter, so
        /// ProcessOutBoundMessages formats with whatever template was loaded earlier or assigned
        /// through ChannelFormatter.
        /// </summary>
        public bool LoadChannelFormatter(string strMsgCatCode, string strUserGroupID)
        {
            return true;
        }

        /// <summary>
        /// Reads the channel's default template from DataManager as UTF-8 text into the body, with
        /// an empty header and footer. It returns false when no bytes come back, when the text is
        /// empty or when the read throws, and in each of these cases the body falls back to the
        /// bare placeholder.
        /// </summary>
        public bool LoadChannelFormatter()
        {
            bool bStatus = true;
            try
            {

                byte[] FileBuffer = DataManager.GetChannelDefaultTemplate(channelId);
                // If the formatter file exists
                if (FileBuffer != null)
                {

                    string Template = System.Text.Encoding.UTF8.GetString(FileBuffer);
                    if ((Template != null) && (Template.Length > 0))
                    {
                        channelFormatter.header = string.Empty;
                        channelFormatter.body = Template;
                        channelFormatter.footer = string.Empty;
                        channelFormatter.attachments = null;
                    }
                    else
                    {
                        eBuzz.Common.LogWriter.WriteErrorLog("MISNewsChannel.cs", "MISNewsChannel", "LoadChannelFormatter",
                                                                "No default template found for Boardcast.");
                        bStatus = false;
                    }
                }
                else
                {
                    eBuzz.Common.LogWriter.WriteErrorLog("MISNewsChannel.cs", "MISNewsChannel", "LoadChannelFormatter",
                                                               "No default template found for Boardcast.");
                    bStatus = false;
                }

            }
            catch (Exception ex)
            {
                eBuzz.Common.LogWriter.WriteErrorLog("MISNewsChannel.cs", "MISNewsChannel", "LoadChannelFormatter", ex.ToString());
                bStatus = false;
            }
            if (!bStatus)
            {
                channelFormatter.header = string.Empty;
                // With this body FormatMessage passes content through unchanged: "abc" stays
                // "abc", because the header and footer are empty.
                channelFormatter.body = "%%=MESSAGE=%%";
                channelFormatter.footer = string.Empty;
                channelFormatter.attachments = null;
            }
            return bStatus;
        }

        public Formatter ChannelFormatter
        {
            get
            {
                return channelFormatter;
            }
            set
            {
                channelFormatter = value;
            }
        }

        private void ProcessOutBoundMessages(eBuzzOutBoundMessageEventArgs e)
        {
            lock (queueLock)
            {
                // Detaching first stops each enqueue made during the drain from raising another
                // call; the loop below takes every message that is already queued.
                inputQueue.enqueueEvent -= OutBoundChannelMsgQHandler;

                bool bIsMessageDetailsObtained = true;
                eBuzzOutBoundMessage oEBuzzOutBoundMessage;
                do
                {
                    try
                    {
                        // The loop ends on the first TryDequeue that finds nothing. An exception
                        // for one message is logged and the loop moves on, because
                        // bIsMessageDetailsObtained is still true.
                        bIsMessageDetailsObtained = inputQueue.TryDequeue(out oEBuzzOutBoundMessage);
                        if (bIsMessageDetailsObtained)
                        {
                            LoadChannelFormatter(oEBuzzOutBoundMessage.MessageCatCode, oEBuzzOutBoundMessage.GroupId);
                            // Format the message according to the post filter template configured
                            eBuzzOutBoundMessage sMessageFrmt = FormatMessage(oEBuzzOutBoundMessage);

                            // Send the message for all the Gateways configured for the Channel
                            foreach (MISNewsGateway gatewayInstance in gatewayList.Values)
                            {
                                gatewayInstance.GatewayQueue.Enqueue(sMessageFrmt);
                                break; // Send message only to a single gateway
                            }
                        }
                    }
                    catch (Exception Ex)
                    {
                        LogWriter.WriteErrorLog("MISNewsChannel.cs", "MISNewsChannel", "ProcessOutBoundMessages", Ex.ToString());
                    }
                } while (bIsMessageDetailsObtained);

                // After StopChannel this is false and the handler stays detached. Monitor locks
                // are re-entrant, so the recursive call below runs inside the same lock without
                // blocking.
                if (channelRunning)
                {
                    inputQueue.enqueueEvent += OutBoundChannelMsgQHandler;
                    // A message enqueued while the handler was off raised no event
                    if (!inputQueue.IsEmpty)
                        ProcessOutBoundMessages(e);
                }
            }
        }

        public void AddGateway(IGateway gateway)
        {
            gatewayList.Add(gateway.GatewayName, gateway);
        }

        public void RemoveGateway(IGateway gateway)
        {
            gatewayList.Remove(gateway.GatewayName);
        }

        public void RemoveAllGateway()
        {
            gatewayList.Clear();
        }

        /// <summary>
        /// Returns the live table, not a copy, so changes made through it alter which gateways
        /// receive messages.
        /// </summary>
        public Hashtable Gateways
        {
            get
            {
                return gatewayList;
            }
        }

        public string ChannelName
        {
            get
            {
                return channelName;
            }
        }

        public int ChannelId
        {
            get
            {
                return channelId;
            }
        }

        /// <summary>
        /// Gateways are started before the channel subscribes, so they are running before any
        /// message is forwarded to them; each start failure is logged without stopping the rest.
        /// </summary>
        public void StartChannel()
        {
            foreach (MISNewsGateway gatewayInstance in gatewayList.Values)
            {
                try
                {
                    gatewayInstance.StartGateway();
                }
                catch (Exception Ex)
                {
                    LogWriter.WriteErrorLog("MISNewsChannel.cs", "MISNewsChannel", "StartChannel", Ex.ToString());
                }
            }
            lock (queueLock)
            {
                channelRunning = true;
                inputQueue.enqueueEvent += OutBoundChannelMsgQHandler;
            }
        }

        /// <summary>
        /// Detaches from the queue before stopping the gateways; a drain already running holds
        /// queueLock, so this waits for it to finish. Messages left in the channel queue stay
        /// there.
        /// </summary>
        public void StopChannel()
        {
            lock (queueLock)
            {
                channelRunning = false;
                inputQueue.enqueueEvent -= OutBoundChannelMsgQHandler;
            }

            foreach (MISNewsGateway gatewayInstance in gatewayList.Values)
            {
                try
                {
                    gatewayInstance.StopGateway();
                }
                catch (Exception Ex)
                {
                    LogWriter.WriteErrorLog("MISNewsChannel.cs", "MISNewsChannel", "StopChannel", Ex.ToString());
                }
            }
        }

        public void PauseChannel()
        { }
        public void ResumeChannel()
        { }


        /// <summary>
        /// Replaces every placeholder in the body with the content, wraps the result in the header
        /// and footer, and writes it back into the same message object it returns. Example: body
        /// "&lt;p&gt;%%=MESSAGE=%%&lt;/p&gt;" with content "Hi" gives "&lt;p&gt;Hi&lt;/p&gt;".
        /// </summary>
        private eBuzzOutBoundMessage FormatMessage(eBuzzOutBoundMessage oEBuzzOutBoundMessage)
        {
            string strFormattedMessage = channelFormatter.body;
            strFormattedMessage = strFormattedMessage.Replace("%%=MESSAGE=%%", oEBuzzOutBoundMessage.MessageContent);

            oEBuzzOutBoundMessage.MessageContent = channelFormatter.header + strFormattedMessage + channelFormatter.footer;
            return oEBuzzOutBoundMessage;
        }
    }
}
