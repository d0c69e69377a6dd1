// The start: does the eBuzz server's part for the MIS news plug-ins, and no more.
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Messaging;
using Microsoft.Data.Sqlite;
using eBuzz.BaseClassesNStructs;
using eBuzz.Channels;
using eBuzz.Common;
using eBuzz.Messages;

namespace MISNewsHost
{
    public static class Program
    {
        /// <summary>
        /// Starts the channel before reading any input and stops it only once standard input ends,
        /// so every line is handled while the channel is started.
        /// </summary>
        public static void Main()
        {
            MISNewsChannel oChannel = StartChannel();
            // One category object serves every line; its code comes from the MISNEWS_CATEGORY_CODE
            // setting and is also used as each message's label.
            MISNewsMessage oCategory = new MISNewsMessage { MessageCatCode = ConfigurationManager.AppSettings["MISNEWS_CATEGORY_CODE"] };
            string strLine;
            int iLine = 0;
            while ((strLine = Console.ReadLine()) != null)
            {
                iLine++;
                // Lines are counted from 1, so the third line read prints "3: refused" when
                // ProcessLine returns false.
                Console.WriteLine(iLine + ": " + (ProcessLine(oCategory, strLine) ? "accepted" : "refused"));
            }
            oChannel.StopChannel();
        }

        /// <summary>
        ///     Applies eBuzz.sql, loads the categories and the TPA table, registers and starts the channel BROADCAST
        /// </summary>
        public static MISNewsChannel StartChannel()
        {
            using (SqliteConnection oConnection = DataManager.OpenConnection())
            {
                SqliteCommand oCommand = oConnection.CreateCommand();
                // The whole eBuzz.sql script runs as one command on each start, before the tables
                // below are read.
                oCommand.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "eBuzz.sql"));
                oCommand.ExecuteNonQuery();

                oCommand.CommandText = "SELECT nMessageCategoryId, sMessageCategoryCode, bIsActive, bIsSystemDefined FROM tblMessageCategory";
                // The shared category list is cleared first, so after a second call it holds only
                // the rows now in the table.
                BaseMessageCategory.MessageCatInfoList.Clear();
                using (SqliteDataReader oReader = oCommand.ExecuteReader())
                {
                    while (oReader.Read())
                    {
                        // Assigning through the indexer keys each entry by category code; a code
                        // seen twice does not throw, and the later row wins.
                        BaseMessageCategory.MessageCatInfoList[oReader.GetString(1)] = new MessageCategoryInfo
                        {
                            MessageCategoryId = oReader.GetInt32(0),
                            MessageCategoryCode = oReader.GetString(1),
                            IsActive = oReader.GetBoolean(2),
                            IsSystemDefined = oReader.GetBoolean(3)
                        };
                    }
                }

                oCommand.CommandText = "SELECT sVendorCode, nMarketSegmentId, nInternalCode FROM tblTPA";
                DataTable dtTPA = new DataTable();
                using (SqliteDataReader oReader = oCommand.ExecuteReader())
                {
                    // Load copies every row into the table, with columns named as in the SELECT.
                    dtTPA.Load(oReader);
                }
                // Published under the key "TPA" in the shared dictionary; a later call replaces
                // the earlier table.
                ExternalDataSrc.dcAllDataDictionary["TPA"] = dtTPA;
            }

            ChannelInfo oChannelInfo = new ChannelInfo
            {
                ChannelId = (int)eChannelType.UNIVERSAL_MIS,
                ChannelName = "BROADCAST",
                IsActive = true,
                MappedGateways = new[] { new GatewayInfo { GatewayName = "MISNEWS", GatewayParameters = "MISNEWS>" + ConfigurationManager.AppSettings["MISNEWS_OUTPUT_QUEUE"] } }
            };
            ChannelManager.ChannelInfoList["BROADCAST"] = oChannelInfo;

            MISNewsChannel oChannel = new MISNewsChannel();
            // The channel is set up from the registered ChannelInfo, then its formatter is loaded,
            // then it is started; the started channel is returned so Main can stop it.
            oChannel.Initialize(oChannelInfo);
            oChannel.LoadChannelFormatter();
            oChannel.StartChannel();
            return oChannel;
        }

        /// <summary>
        ///     Hands one inbound message body to the category and enqueues a valid one into the channel's queue
        /// </summary>
        public static bool ProcessLine(MISNewsMessage oCategory, string strLine)
        {
            // The category keeps its validity in an instance flag shared across lines, so
            // IsValidMessage is read right after this call, when it describes only this line.
            eBuzzMessage oMessage = oCategory.ProcessMessage(new Message { Body = strLine, Label = oCategory.MessageCatCode });
            if (!oCategory.IsValidMessage)
            {
                return false;
            }
            // With UNIVERSAL_MIS at 0 the name is "OutBoundChannelMsgQ_0"; CreateQueue hands back
            // the same queue for that name on every call, and since it only ever creates
            // eBuzzOutBoundMessageQueue the cast holds.
            eBuzzOutBoundMessageQueue oChannelQueue = (eBuzzOutBoundMessageQueue)eBuzzQueueManager.CreateQueue("OutBoundChannelMsgQ_" + (int)eChannelType.UNIVERSAL_MIS,
                                                                                                              eBuzzQueueManager.QueueTypes.OutboundMessageQueue);
            // Only the fields copied from the processed message are set; GroupId and UserId are
            // empty strings, and DealerCode, DeliveryAddress, UserList and the preferred template
            // and gateway ids keep their defaults.
            oChannelQueue.Enqueue(new eBuzzOutBoundMessage
            {
                RecDateTime = oMessage.RecDataTime,
                GroupId = string.Empty,
                UserId = string.Empty,
                Subject = oMessage.Subject,
                ChannelId = (int)eChannelType.UNIVERSAL_MIS,
                MessageCatCode = oMessage.MessageCatCode,
                MessageContent = oMessage.MessageContent,
                ThirdPartySender = oMessage.ThirdPartySender,
                SenderName = oMessage.SenderName
            });
            return true;
        }
    }
}
