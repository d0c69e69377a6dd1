/*
 * Takes formatted news messages from its in-memory queue, checks and rewrites their pipe-separated
 * fields, packs each one into a fixed-layout binary record and sends it to an MSMQ queue.
 * Initialize reads the MSMQ path from the gateway parameters, creates the input queue and picks up
 * the optional TPA mapping table. StartGateway and StopGateway attach and detach
 * ProcessOutBoundMessages on the queue's enqueue event under queueLock. ProcessMessages drains the
 * queue, remaps segment lists by message type, rejects messages that fail its checks with a
 * failure log entry, and calls SendNewsMessage. SendNewsMessage fills tagMISNewsStruct_TP and
 * turns it into bytes with StructToByte.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Messaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using eBuzz.Interfaces;
using eBuzz.Common;
using eBuzz.BaseClassesNStructs;
using System.Data;
using System.Linq;


namespace eBuzz.Gateways
{
    public class MISNewsGateway : IGateway
    {
        protected eBuzzOutBoundMessageQueue inputQueue;
        protected MessageQueue outputQueue;
        TimeSpan queueTimeout;
        bool workerRunning = false;
        private readonly object queueLock = new object();
        private int channelId;
        string gatewayName = string.Empty;
        Task msgReaderTask;
        CancellationTokenSource cancelTokenSrc = null;
        int iQueuePollInterval = 100;
        private const string PRODUCT = "GN";
        private const string SERVICE = "SV";
        private const int TP_VENDORID = 4;
        private const int TP_MSGCODE = 30402;
        static int TPVendorNewsMsg_Size = Marshal.SizeOf(typeof(tagMISNewsStruct_TP));
        private const string Heckyl_Sender = "HECKYL";
        /// <summary>
        /// Set in Initialize only when ExternalDataSrc holds a "TPA" entry; while it is null, type
        /// "6" messages skip the vendor-code mapping and keep Subject "6".
        /// </summary>
        private DataTable dtTPAMapping;

        /// <summary>
        /// Pack = 1 lays the fields out with no padding, so the bytes from StructToByte are the
        /// fields back to back in declaration order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class tagMessageHeader
        {
            public int TimeStamp;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.U1)]
            public byte[] AlphaChar;
            public short MsgCode;
            public short ErrorCode;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9, ArraySubType = UnmanagedType.U1)]
            public byte[] TimeStamp1;
            public short MsgLength;
            public short MarketSegmentID;
        }

        /// <summary>
        /// Each ByValTStr field holds its text plus a terminating null, and the marshaler cuts
        /// longer strings. The 476 and 1025 byte fields therefore fit at most 475 and 1024
        /// characters, which matches the limits ProcessMessages enforces.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class tagMISNewsStruct_TP
        {
            public tagMessageHeader MsgHeader;
            public int NewsId;
            [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 6)]
            public string Reserved1;
            [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 3)]
            public string Reserved2;
            [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 476)]
            public string Category;
            [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 301)]
            public string ISINCode;
            public Char ActiveFlag;
            public Char UpdateFlag;
            [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 1025)]
            public string Headline;
            public int LastUpdateTime;
            public Char NewsType;
            [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 60001)]
            public string StoryData;
            [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 200)]
            public string ParentCategory;
            public int NewsExpiryTime;
        }

        private eBuzzOutBoundMessageQEnqueueEventHandler OutBoundChannelMsgQHandler;
        /// <summary>
        /// Only MappedGateways[0] is read. Its parameters are split on '^' and the first one on
        /// '&gt;', and the text after the first '&gt;' becomes the MSMQ path, so "name&gt;path"
        /// yields "path". A first parameter with no '&gt;' throws IndexOutOfRangeException, which
        /// reaches the caller.
        /// </summary>
        public void Initialize(ChannelInfo channelInfo)
        {
            OutBoundChannelMsgQHandler = new eBuzzOutBoundMessageQEnqueueEventHandler(ProcessOutBoundMessages);
            // Splitting the gateway parameters
            string[] strArGatewayParameters = channelInfo.MappedGateways[0].GatewayParameters.Split('^');// Build the set of parameters
            channelId = channelInfo.ChannelId;

            // This name is also the key under which the channel stores the gateway and part of the
            // input queue name, so two gateways that produce the same name clash in the channel's
            // table.
            gatewayName = channelInfo.ChannelName + "_" + channelInfo.MappedGateways[0].GatewayName;

            //// Splitting the Queue Name
            string[] strArTemp = strArGatewayParameters[0].Split('>');

            outputQueue = new MessageQueue(strArTemp[1]);

            // Creating a new input queue for this Gateway
            inputQueue = (eBuzzOutBoundMessageQueue)eBuzzQueueManager.CreateQueue("OutBoundGatewayMsgQ_" + gatewayName, eBuzzQueueManager.QueueTypes.OutboundMessageQueue);
            queueTimeout = new TimeSpan(0, 0, 0, 1);

            workerRunning = false;
            cancelTokenSrc = new CancellationTokenSource();


            if (ExternalDataSrc.dcAllDataDictionary.ContainsKey("TPA"))
                dtTPAMapping = (DataTable)ExternalDataSrc.dcAllDataDictionary["TPA"];

        }

        /// <summary>
        /// workerRunning keeps a second call from adding the handler again, so the event never
        /// carries it twice.
        /// </summary>
        public void StartGateway()
        {
            // Start the worker thread if it is not running already
            lock (queueLock)
            {
                if (!workerRunning)
                {
                    workerRunning = true;
                    inputQueue.enqueueEvent += OutBoundChannelMsgQHandler;
                }
            }
        }

        private void ProcessOutBoundMessages(eBuzzOutBoundMessageEventArgs e)
        {
            lock (queueLock)
            {
                // Detaching during the drain keeps each new enqueue from raising a nested call,
                // and the lock serializes this with StartGateway and StopGateway. After
                // StopGateway workerRunning is false, so the handler stays detached. Monitor locks
                // are re-entrant, so the recursive call below does not block.
                inputQueue.enqueueEvent -= OutBoundChannelMsgQHandler;
                ProcessMessages();
                if (workerRunning)
                {
                    inputQueue.enqueueEvent += OutBoundChannelMsgQHandler;
                    // A message enqueued while the handler was off raised no event
                    if (!inputQueue.IsEmpty)
                        ProcessOutBoundMessages(e);
                }
            }
        }

        /// <summary>
        /// Loops until TryDequeue finds nothing. Inside a do-while, continue jumps to the loop
        /// test, and because bIsMessageDetailsObtained is true at that point, a rejected message
        /// moves on to the next one instead of ending the drain. An exception thrown while handling
        /// a message goes to the error log with no message-log entry.
        /// </summary>
        private void ProcessMessages()
        {
            eBuzz.BaseClassesNStructs.eBuzzOutBoundMessage oMessage;
            bool bIsMessageDetailsObtained = true;
            bool isReco = false;
            do
            {
                try
                {
                    // Attempt to dequeue a message from input queue 
                    bIsMessageDetailsObtained = inputQueue.TryDequeue(out oMessage);
                    if (bIsMessageDetailsObtained)
                    {
                        isReco = false;
                        // Separate out the tab delimited data required for formatting the message
                        string[] strArMessageDetails = oMessage.MessageContent.Split('|');
                        LogWriter.WriteMISLog("MISLogs", "MISNewsGateway: Message - " + oMessage.MessageContent);

                        // Subject selects the remapping below. Types 4 and 6 rewrite it to "2" and
                        // type 5 to "3", and that value reaches SendNewsMessage as SendBy.
                        string strMType = oMessage.Subject;
                        string strActiveMktSegIDs = strArMessageDetails[2];
                        // Each comma-separated entry is an "a$b" pair, and both halves go through
                        // GetMappedMktSegmentID, so "3$7" becomes "8$64" and an unknown id becomes
                        // "9999". An entry without '$' throws, and the catch leaves the list and
                        // Subject as received while the message still goes on to be sent.
                        if (strMType == "4")
                        {
                            try
                            {
                                string[] arrMarketSegmentID = strActiveMktSegIDs.Split(',');
                                for (int i = 0; i < arrMarketSegmentID.Length; i++)
                                {
                                    string[] arrActiveMktSegID = arrMarketSegmentID[i].Split('$');
                                    arrActiveMktSegID[0] = GetMappedMktSegmentID(arrActiveMktSegID[0]);
                                    arrActiveMktSegID[1] = GetMappedMktSegmentID(arrActiveMktSegID[1]);
                                    arrMarketSegmentID[i] = string.Join("$", arrActiveMktSegID);
                                }

                                strActiveMktSegIDs = string.Join(",", arrMarketSegmentID);

                                oMessage.Subject = "2";
                            }
                            catch (Exception ex)
                            {
                                LogWriter.WriteMISLog("MISLogs", "MISNewsGateway: SendBy 4- " + ex.ToString());
                            }
                        }
                        else if (strMType == "5")
                        {
                            try
                            {
                                string[] arrMarketSegmentID = strActiveMktSegIDs.Split(',');
                                for (int i = 0; i < arrMarketSegmentID.Length; i++)
                                {
                                    string[] arrActiveMktSegID = arrMarketSegmentID[i].Split('$');
                                    arrActiveMktSegID[0] = GetMappedMktSegmentID(arrActiveMktSegID[0]);
                                    arrMarketSegmentID[i] = string.Join("$", arrActiveMktSegID);
                                }

                                strActiveMktSegIDs = string.Join(",", arrMarketSegmentID);

                                oMessage.Subject = "3";
                            }
                            catch (Exception ex)
                            {
                                LogWriter.WriteMISLog("MISLogs", "MISNewsGateway: SendBy 5- " + ex.ToString());
                            }
                        }
                        else if (strMType == "6" && dtTPAMapping != null)
                        {
                            try
                            {
                                DataTable dRowNews;
                                string strSymbol = "'" + strActiveMktSegIDs.Replace("'", "''").Replace(",", "','") + "'";
                                string strNewMktSegId = "";
                                DataView dv = dtTPAMapping.DefaultView;
                                dv.RowFilter = "sVendorCode in (" + strSymbol + ")";
                                dRowNews = dv.ToTable();

                                for (int i = 0; i < dRowNews.Rows.Count; i++)
                                {
                                    StringBuilder strNewMktSegIDs = new StringBuilder();
                                    strNewMktSegIDs.Append(Convert.ToString(dRowNews.Rows[i]["nMarketSegmentId"]));
                                    strNewMktSegIDs.Append($"${MapBaseDerivedSegmentId(Convert.ToString(dRowNews.Rows[i]["nMarketSegmentId"]), true)}");
                                    strNewMktSegIDs.Append($"${Convert.ToString(dRowNews.Rows[i]["nInternalCode"])},");
                                    strNewMktSegId += strNewMktSegIDs.ToString();
                                }

                                // Drops the trailing comma. With no matching rows the string is
                                // empty and Substring(0, -1) throws, which lands in the catch
                                // below and rejects the message as unmapped.
                                strNewMktSegId = strNewMktSegId.Substring(0, strNewMktSegId.Length - 1);
                                strActiveMktSegIDs = strNewMktSegId;
                                oMessage.Subject = "2";
                            }
                            catch (Exception ex)
                            {
                                LogWriter.WriteMISLog("MISLogs", "MISNewsGateway: SendBy 6- " + ex.ToString());
                                if (GenericConfigManager.DB_MESSAGE_LOGGING_ENABLED)
                                    MessageLogger.InsertMessageLog(oMessage, (int)MessageStatus.Failure, "Failed to send message since vendor codes are not mapped", DateTime.Now.ToString(), true);
                                continue;
                            }
                        }


                        // '|' separates the fields, so the text in field 9 carries its own pipes
                        // as 'à', and they are restored here. This text then replaces the content,
                        // so the log entries below record it.
                        string strMessage = strArMessageDetails[9].Replace('à', '|');
                        oMessage.MessageContent = strMessage;
                        int nNewId = 0;
                        // An empty id rejects the message. "RECO" marks a recommendation and
                        // leaves nNewId at 0. Any other value must parse as an Int32, or the outer
                        // catch drops the message.
                        if (strArMessageDetails[0].Length == 0)
                        {
                            if (GenericConfigManager.DB_MESSAGE_LOGGING_ENABLED)
                                MessageLogger.InsertMessageLog(oMessage, (int)MessageStatus.Failure, "Failed to send message since New Id not provided", DateTime.Now.ToString(), true);
                            continue;
                        }
                        else if (strArMessageDetails[0] == "RECO")
                        {
                            isReco = true;
                            if (GenericConfigManager.EBUZZ_MANUALRECOMMENDATION == "OFF")
                            {
                                // This rejection is logged even when DB_MESSAGE_LOGGING_ENABLED is
                                // off, unlike the other checks.
                                MessageLogger.InsertMessageLog(oMessage, (int)MessageStatus.Failure, "Failed to send message since Recommendation license doesn't exist", DateTime.Now.ToString(), true);
                                continue;
                            }
                            else
                            {
                                string[] allowedExchanges = GenericConfigManager.RECO_ALLOWED_EXCHANGES.Split(',');
                                // Only the text before the first '$' is tested, so for "2$1,4$8"
                                // only segment "2" is checked against the allowed list.
                                string activeMktSegIDs = strActiveMktSegIDs.Split('$')[0];
                                // Each of the segment values tested here needs its own token in
                                // the comma-separated RECO_ALLOWED_EXCHANGES setting. Segments not
                                // named in these checks pass without one.
                                if (!allowedExchanges.Contains("NSEEQ") && activeMktSegIDs.Equals("1"))
                                {
                                    MessageLogger.InsertMessageLog(oMessage, (int)MessageStatus.Failure, "Failed to send message since RECO NSE EQ license doesn't exist", DateTime.Now.ToString(), true);
                                    continue;
                                }
                                if (!allowedExchanges.Contains("NSEFAO") && activeMktSegIDs.Equals("2"))
                                {
                                    MessageLogger.InsertMessageLog(oMessage, (int)MessageStatus.Failure, "Failed to send message since RECO NSE FAO license doesn't exist", DateTime.Now.ToString(), true);
                                    continue;
                                }
                                if (!allowedExchanges.Contains("NSECDS") && (activeMktSegIDs.Equals("2048") || activeMktSegIDs.Equals("2049")))
                                {
                                    MessageLogger.InsertMessageLog(oMessage, (int)MessageStatus.Failure, "Failed to send message since RECO NSE CDS license doesn't exist", DateTime.Now.ToString(), true);
                                    continue;
                                }
                            }
                        }
                        else
                            nNewId = Convert.ToInt32(strArMessageDetails[0]);

                        // The checks form one else-if chain, so only the first failing check is
                        // logged. The 299 limit for the list leaves room within the 301-byte ISIN
                        // field.
                        string strCategoryIDs = strArMessageDetails[1];
                        if (strCategoryIDs.Length == 0)
                        {
                            if (GenericConfigManager.DB_MESSAGE_LOGGING_ENABLED)
                                MessageLogger.InsertMessageLog(oMessage, (int)MessageStatus.Failure, "Failed to send message since Category Id not provided", DateTime.Now.ToString(), true);
                            continue;
                        }

                        else if (strCategoryIDs.Length > 475)
                        {
                            if (GenericConfigManager.DB_MESSAGE_LOGGING_ENABLED)
                                MessageLogger.InsertMessageLog(oMessage, (int)MessageStatus.Failure, "Failed to send message since Category Ids is greater than 475 characters", DateTime.Now.ToString(), true);
                            continue;
                        }

                        else if (strActiveMktSegIDs.Length > 299)
                        {
                            if (GenericConfigManager.DB_MESSAGE_LOGGING_ENABLED)
                                MessageLogger.InsertMessageLog(oMessage, (int)MessageStatus.Failure, "Failed to send message since ISINs is greater than 299 characters", DateTime.Now.ToString(), true);
                            continue;
                        }
                        else if (strMessage.Length > 1024)
                        {
                            if (GenericConfigManager.DB_MESSAGE_LOGGING_ENABLED)
                                MessageLogger.InsertMessageLog(oMessage, (int)MessageStatus.Failure, "Failed to send messsage, Message/Headline is greater than 1024 characters", DateTime.Now.ToString(), true);
                            continue;
                        }
                        // Convert.ToBoolean accepts only "True" or "False", in any case, and
                        // Convert.ToDateTime parses with the current culture. A bad value throws
                        // into the outer catch, so the message is dropped with an error log and no
                        // message-log entry.
                        if (SendNewsMessage(nNewId, strCategoryIDs, strActiveMktSegIDs, Convert.ToBoolean(strArMessageDetails[3]), Convert.ToBoolean(strArMessageDetails[4]), Convert.ToBoolean(strArMessageDetails[5]), Convert.ToBoolean(strArMessageDetails[6]), Convert.ToDateTime(strArMessageDetails[7]),
                                 Convert.ToDateTime(strArMessageDetails[8]),
                                 strMessage, oMessage.SenderName, oMessage.Subject, isReco))
                        {
                            if (GenericConfigManager.DB_MESSAGE_LOGGING_ENABLED)
                                MessageLogger.InsertMessageLog(oMessage, (int)MessageStatus.Sent, null, DateTime.Now.ToString(), true);
                        }
                        else
                        {
                            if (GenericConfigManager.DB_MESSAGE_LOGGING_ENABLED)
                                MessageLogger.InsertMessageLog(oMessage, (int)MessageStatus.Failure, "Failed to send messsage", DateTime.Now.ToString(), true);
                        }

                    }
                }
                catch (Exception ex)
                {
                    LogWriter.WriteErrorLog("MISNewsGateway.cs", "MISNewsGateway", "ProcessMessages", ex.ToString());
                }
            } while (bIsMessageDetailsObtained);

        }

        /// <summary>
        /// Fills a tagMISNewsStruct_TP from the arguments, turns it into bytes and writes them as
        /// the body of one MSMQ message. It returns false after logging if any step throws, and
        /// true otherwise.
        /// </summary>
        public bool SendNewsMessage(int NewsId, string CategoryCode, string ISINCode, bool ActiveFlag, bool isHotNews, bool isPopup, bool isMessageBar, DateTime NewsTime,
             DateTime NewsExpiryTime,
             string Headline, string Sender, string SendBy, bool isReco)
        {
            //News data to be sent
            bool bSent = true;
            tagMISNewsStruct_TP oTPVendorNewsData = new tagMISNewsStruct_TP();

            try
            {

                // Chooses a marker whose first character goes into Reserved1 ahead of SendBy. The
                // Heckyl_Sender sender without isReco gives "1", isReco gives "2", ISIN "MTMALERT"
                // gives "3", and anything else gives the first letter of PRODUCT. So with SendBy
                // "2", an ordinary message carries "G2".
                if (Sender == Heckyl_Sender && !isReco)
                {
                    oTPVendorNewsData.Reserved1 = "1";
                }
                else if (isReco)
                {
                    oTPVendorNewsData.Reserved1 = "2";
                }
                else if (ISINCode != null && ISINCode.Equals("MTMALERT"))
                {
                    oTPVendorNewsData.Reserved1 = "3";
                    // In this case the ISIN field is sent empty, and each '#' in the headline
                    // becomes '|'.
                    Headline = Headline.Replace('#', '|');
                    ISINCode = "";
                }
                else
                {
                    oTPVendorNewsData.Reserved1 = PRODUCT;
                }
                // SendBy is the possibly rewritten Subject from ProcessMessages. The 6-byte field
                // keeps the marker plus at most four characters of it.
                oTPVendorNewsData.Reserved1 = oTPVendorNewsData.Reserved1.Substring(0, 1) + SendBy;
                oTPVendorNewsData.Reserved2 = SERVICE;

                oTPVendorNewsData.MsgHeader = new tagMessageHeader();
                // Nine bytes: the yyyyMMdd date written below fills the first eight and leaves the
                // last one at zero.
                oTPVendorNewsData.MsgHeader.TimeStamp1 = new byte[9];
                oTPVendorNewsData.MsgHeader.MsgCode = TP_MSGCODE;
                // The header's MarketSegmentID field carries the vendor id constant here, not a
                // market segment.
                oTPVendorNewsData.MsgHeader.MarketSegmentID = TP_VENDORID;
                oTPVendorNewsData.MsgHeader.TimeStamp = CommonMethods.GetDateOffsetSeconds(NewsTime);

                // A null CategoryCode leaves both category fields null. ProcessMessages passes
                // split fields, which are never null, and it rejects empty ones first.
                if (null != CategoryCode)
                {
                    oTPVendorNewsData.Category = CategoryCode;
                    oTPVendorNewsData.ParentCategory = CategoryCode;
                }
                oTPVendorNewsData.NewsId = NewsId;

                oTPVendorNewsData.ISINCode = ISINCode;
                oTPVendorNewsData.Headline = Headline;
                oTPVendorNewsData.NewsExpiryTime = CommonMethods.GetDateOffsetSeconds(NewsExpiryTime);

                if (ActiveFlag)
                {
                    oTPVendorNewsData.ActiveFlag = 'Y';
                }
                else
                {
                    oTPVendorNewsData.ActiveFlag = 'N';
                }
                oTPVendorNewsData.UpdateFlag = 'N';

                // NewsType keeps the default char unless the news is hot, and UpdateFlag is always
                // 'N'.
                if (isHotNews)
                {
                    oTPVendorNewsData.NewsType = 'H';
                }

                oTPVendorNewsData.MsgHeader.ErrorCode = 0;
                //0 --> No tag is selected
                //1 --> Only Popup Tag is selected
                //2 --> Only Buzz Ticker tag is selected
                //3 -->Both are selected
                if (isPopup & isMessageBar)
                {
                    oTPVendorNewsData.MsgHeader.ErrorCode = 3;

                }
                else if (isPopup)
                {
                    oTPVendorNewsData.MsgHeader.ErrorCode = 1;
                }
                else if (isMessageBar)
                {
                    oTPVendorNewsData.MsgHeader.ErrorCode = 2;
                }

                // The current time overwrites the NewsTime value set earlier in TimeStamp, so the
                // header records when the record was built. NewsTime is not carried in any other
                // field.
                DateTime dtLastUpdateTime = DateTime.Now;
                int nlastUpdatetime = CommonMethods.GetDateOffsetSeconds(dtLastUpdateTime);
                oTPVendorNewsData.LastUpdateTime = nlastUpdatetime;
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(dtLastUpdateTime.ToString("yyyyMMdd")), 0, oTPVendorNewsData.MsgHeader.TimeStamp1, 0, dtLastUpdateTime.ToString("yyyyMMdd").Length);
                oTPVendorNewsData.MsgHeader.TimeStamp = nlastUpdatetime;

                //Send message to TP
                byte[] arrPMessage = StructToByte(oTPVendorNewsData, oTPVendorNewsData.GetType());

                // The bytes go straight into BodyStream, so no MSMQ formatter serializes them, and
                // the receiver gets the raw record.
                System.Messaging.Message newMessage = new System.Messaging.Message();
                newMessage.BodyStream.Write(arrPMessage, 0, arrPMessage.Length);

                outputQueue.Send(newMessage);
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrorLog("MISNewsGateway.cs", "MISNewsGateway", "SendNewsMessage", ex.ToString());
                bSent = false;
            }
            return bSent;
        }

        /// <summary>
        /// Marshals Obj into unmanaged memory sized by Marshal.SizeOf, then copies that many bytes
        /// back into a managed array. The ByValTStr and ByValArray fields come out at their fixed
        /// lengths.
        /// </summary>
        private byte[] StructToByte(object Obj, System.Type structType)
        {
            try
            {
                byte[] dataBuffer;

                int iSize = Marshal.SizeOf(structType);

                dataBuffer = new byte[iSize];

                IntPtr iptr = Marshal.AllocCoTaskMem(iSize);

                Marshal.StructureToPtr(Obj, iptr, true);

                Marshal.Copy(iptr, dataBuffer, 0, iSize);

                Marshal.FreeCoTaskMem(iptr);
                iptr = IntPtr.Zero;
                return dataBuffer;
            }
            catch (Exception objException)
            {
                throw objException;
            }
        }

        /// <summary>
        /// Maps one segment id through the table below, and an id in neither chain gives "9999".
        /// The second chain starts a new if, but its ids differ from those of the first chain, so
        /// at most one branch sets the value.
        /// </summary>
        private string GetMappedMktSegmentID(string strMktSegID)
        {
            string strNewMktSegID = "9999";
            if (strMktSegID == "1") // NSECM
                strNewMktSegID = "1";
            else if (strMktSegID == "2") // NSEFO
                strNewMktSegID = "2";
            else if (strMktSegID == "3") //NSECDS
                strNewMktSegID = "8";
            else if (strMktSegID == "4") // BSECM
                strNewMktSegID = "4";
            else if (strMktSegID == "5") // MSECM
                strNewMktSegID = "16";
            else if (strMktSegID == "6") // MSETRADEABLE
                strNewMktSegID = "32";
            else if (strMktSegID == "21") // NSEETF
                strNewMktSegID = "65536";
            else if (strMktSegID == "22") // NSESME
                strNewMktSegID = "65537";
            else if (strMktSegID == "25") // NSEIRD
                strNewMktSegID = "262144";
            else if (strMktSegID == "26") // NSESGB
                strNewMktSegID = "262145";
            else if (strMktSegID == "19") // CDSLSEQ
                strNewMktSegID = "32768";
            else if (strMktSegID == "20") // CDSLFO
                strNewMktSegID = "32769";
            else if (strMktSegID == "7") // BSEFO
                strNewMktSegID = "64";
            else if (strMktSegID == "8") // BSECDS
                strNewMktSegID = "128";
            else if (strMktSegID == "9") // SEBONEGOTIABLE
                strNewMktSegID = "256";
            else if (strMktSegID == "10") // BSEETF
                strNewMktSegID = "257";
            else if (strMktSegID == "11") // NCDEXSPOT
                strNewMktSegID = "1024";
            else if (strMktSegID == "12") // NCDEXETF
                strNewMktSegID = "1025";
            else if (strMktSegID == "13") // NCDEX
                strNewMktSegID = "2048";
            else if (strMktSegID == "14") // NCDEXIRD
                strNewMktSegID = "2049";
            else if (strMktSegID == "15") // DSECM
                strNewMktSegID = "512";
            else if (strMktSegID == "16") // BSEMF
                strNewMktSegID = "4096";
            else if (strMktSegID == "17") // NSEMF
                strNewMktSegID = "8192";
            else if (strMktSegID == "18") // BSEIRD
                strNewMktSegID = "16384";
            if (strMktSegID == "33") // OLDMUB
                strNewMktSegID = "536870912";
            else if (strMktSegID == "37") // MCXSXGOLD
                strNewMktSegID = "134217728";
            else if (strMktSegID == "38") // MCX
                strNewMktSegID = "268435456";
            else if (strMktSegID == "39") // MCXNON
                strNewMktSegID = "268435457";
            else if (strMktSegID == "34") // CDUSD
                strNewMktSegID = "8388608";
            return strNewMktSegID;
        }

        /// <summary>
        /// The false branch is the exact inverse of the true branch for the ten listed pairs: true
        /// maps "1" to "2" and false maps "2" back to "1". Any other id returns "999".
        /// ProcessMessages calls this only with bBase true.
        /// </summary>
        public static string MapBaseDerivedSegmentId(string sMktSegId, bool bBase)
        {
            string sMarketSegId = "999";
            if (bBase)
            {
                switch (sMktSegId)
                {
                    case "1":
                        sMarketSegId = "2";
                        break;
                    case "8":
                        sMarketSegId = "4";
                        break;
                    case "32":
                        sMarketSegId = "16";
                        break;
                    case "128":
                        sMarketSegId = "64";
                        break;
                    case "257":
                        sMarketSegId = "256";
                        break;
                    case "1025":
                        sMarketSegId = "1024";
                        break;
                    case "2049":
                        sMarketSegId = "2048";
                        break;
                    case "512":
                        sMarketSegId = "4096";
                        break;
                    case "262145":
                        sMarketSegId = "262144";
                        break;
                    case "32769":
                        sMarketSegId = "32768";
                        break;
                    default:
                        break;
                }
            }
            else
            {
                switch (sMktSegId)
                {
                    case "2":
                        sMarketSegId = "1";
                        break;
                    case "4":
                        sMarketSegId = "8";
                        break;
                    case "16":
                        sMarketSegId = "32";
                        break;
                    case "64":
                        sMarketSegId = "128";
                        break;
                    case "256":
                        sMarketSegId = "257";
                        break;
                    case "1024":
                        sMarketSegId = "1025";
                        break;
                    case "2048":
                        sMarketSegId = "2049";
                        break;
                    case "4096":
                        sMarketSegId = "512";
                        break;
                    case "262144":
                        sMarketSegId = "262145";
                        break;
                    case "32768":
                        sMarketSegId = "32769";
                        break;
                    default:
                        break;
                }
            }
            return sMarketSegId;
        }

        /// <summary>
        /// Only detaches the handler. Messages still in the input queue wait until the gateway is
        /// started again and a new enqueue raises the event.
        /// </summary>
        public void StopGateway()
        {
            lock (queueLock)
            {
                if (workerRunning)
                {
                    workerRunning = false;
                    inputQueue.enqueueEvent -= OutBoundChannelMsgQHandler;
                }
            }
        }

        public string GatewayName
        {
            get
            {
                return gatewayName;
            }
        }


        /// <summary>
        /// The channel enqueues formatted messages here, and that enqueue raises the event that
        /// drives ProcessOutBoundMessages.
        /// </summary>
        public eBuzzOutBoundMessageQueue GatewayQueue
        {
            get
            {
                return inputQueue;
            }
        }

        /// <summary>
        /// Returns null, since this gateway runs only from queue events and has no task of its own.
        /// </summary>
        public Task GatewayTask
        {
            get
            {
                return null;
            }
        }
        public void PauseGateway()
        { }
        public void ResumeGateway()
        { }

    }
}
