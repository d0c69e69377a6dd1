/*
 * Drives the news host end to end. Each test gets a fresh temporary folder as its working
 * directory and queue root, seeds the database, then starts the channel. Lines go in through
 * Program.ProcessLine or ProcessMessage, or straight onto the channel's outbound queue. Results
 * are read back from tblMessageLog rows and from packet files written under private$/misnews.
 * Dispose stops the channel and clears pooled Sqlite connections before deleting the folder, so no
 * open connection holds the database file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Messaging;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using eBuzz.BaseClassesNStructs;
using eBuzz.Channels;
using eBuzz.Common;
using eBuzz.Gateways;
using eBuzz.Messages;
using MISNewsHost;
using Xunit;

namespace MISNews.Tests
{
    /// <summary>
    ///     Each test runs the host's start over a new database and output queue in a temporary folder
    /// </summary>
    public class MISNewsTests : IDisposable
    {
        /// <summary>
        /// These are the shared start and end fields for test lines; the start comes before the
        /// end, so the date-order check passes.
        /// </summary>
        private const string strDates = "10Dec2026 09:00:00|31Dec2026 18:00:00|";
        /// <summary>
        /// A new Guid per test instance keeps each test's database and packet files apart.
        /// </summary>
        private readonly string strFolder = Path.Combine(Path.GetTempPath(), "misnews-tests", Guid.NewGuid().ToString("N"));
        private readonly MISNewsChannel oChannel;
        /// <summary>
        /// The same handler object is reused within a test, so its numbering carries over: the
        /// second line it accepts gets news id 2.
        /// </summary>
        private readonly MISNewsMessage oCategory = new MISNewsMessage { MessageCatCode = "MISNEWS" };

        public MISNewsTests()
        {
            Directory.CreateDirectory(strFolder);
            // Both the working directory and MSMQ_ROOT point at the fresh folder, so files the
            // host creates relative to the working directory, and all packet files, end up inside
            // it.
            Directory.SetCurrentDirectory(strFolder);
            Environment.SetEnvironmentVariable("MSMQ_ROOT", strFolder);
            // The schema and seed rows go in before StartChannel. Category 'OLD' has its first
            // flag at 0, and the expected log shows it refused as inactive. The tblTPA rows supply
            // the codes 2885 and 11536 that appear in the third packet of the gateway test.
            Query(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "eBuzz.sql")) +
                  "INSERT INTO tblMessageCategory VALUES (1, 'MISNEWS', 1, 1), (2, 'MARKET', 1, 0), (3, 'RESULTS', 1, 0), (4, 'OLD', 0, 0);" +
                  "INSERT INTO tblTPA VALUES ('RELIANCE', 1, 2885), ('TCS', 1, 11536);");
            oChannel = Program.StartChannel();
        }

        public void Dispose()
        {
            oChannel.StopChannel();
            SqliteConnection.ClearAllPools();
            // The folder stops being the working directory before deletion, because Windows cannot
            // delete a directory that is current.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(strFolder, true);
        }

        /// <summary>
        /// Builds the form ProcessLine accepts: TripleDES in ECB mode, keyed with the configured
        /// API key as ASCII bytes and using the default PKCS7 padding. The result is Base64 with
        /// the marker prefix. The key's byte length must be one TripleDES accepts, or setting Key
        /// throws.
        /// </summary>
        private static string Encrypt(string strLine)
        {
            using (TripleDES oTripleDES = TripleDES.Create())
            {
                oTripleDES.Key = Encoding.ASCII.GetBytes(GenericConfigManager.EBUZZ_API_KEY);
                oTripleDES.Mode = CipherMode.ECB;
                byte[] arrPlain = Encoding.UTF8.GetBytes(strLine);
                return "~@~#~" + Convert.ToBase64String(oTripleDES.CreateEncryptor().TransformFinalBlock(arrPlain, 0, arrPlain.Length));
            }
        }

        /// <summary>
        /// Runs any SQL on the host's own connection and joins the first two columns of each row
        /// with '|'. Statements with no result set return an empty list, which is how the setup and
        /// template inserts use it.
        /// </summary>
        private static List<string> Query(string strSql)
        {
            List<string> listRows = new List<string>();
            using (SqliteConnection oConnection = DataManager.OpenConnection())
            {
                SqliteCommand oCommand = oConnection.CreateCommand();
                oCommand.CommandText = strSql;
                using (SqliteDataReader oReader = oCommand.ExecuteReader())
                {
                    while (oReader.Read())
                    {
                        // A null column prints as empty, so an accepted line's log row reads "0|".
                        listRows.Add(oReader.GetValue(0) + "|" + oReader.GetValue(1));
                    }
                }
            }
            return listRows;
        }

        private static List<string> LogRows()
        {
            return Query("SELECT nStatus, sReason FROM tblMessageLog ORDER BY nLogId");
        }

        /// <summary>
        /// Each sent packet is one file in this folder. A missing folder means nothing was sent
        /// yet. The file order is not guaranteed, so callers sort.
        /// </summary>
        private string[] Packets()
        {
            string strQueue = Path.Combine(strFolder, "private$", "misnews");
            return Directory.Exists(strQueue) ? Directory.GetFiles(strQueue) : new string[0];
        }

        /// <summary>
        /// Reads a fixed-width ASCII field and cuts it at the first null byte, dropping the
        /// padding. For example, the 476-byte category field holding "2,3" reads back as "2,3".
        /// </summary>
        private static string PacketText(byte[] arrPacket, int iOffset, int iSize)
        {
            return Encoding.ASCII.GetString(arrPacket, iOffset, iSize).Split('\0')[0];
        }

        /// <summary>
        /// Skips line parsing and puts a message directly on the channel's outbound queue. The
        /// tests rely on CreateQueue with this name returning the same instance the channel listens
        /// to.
        /// </summary>
        private static void EnqueueToChannel(string strContent)
        {
            ((eBuzzOutBoundMessageQueue)eBuzzQueueManager.CreateQueue("OutBoundChannelMsgQ_0", eBuzzQueueManager.QueueTypes.OutboundMessageQueue))
                .Enqueue(new eBuzzOutBoundMessage { Subject = "2", MessageContent = strContent, SenderName = "ANALYST1", GroupId = string.Empty });
        }

        [Fact]
        public void InternalMessageIsDecryptedAndAcceptedWithNextNewsId()
        {
            // The first field becomes Subject. A news id of 0 gets the next free one. Category
            // names are trimmed, deduplicated and mapped to ids, giving "2,3". Flags are
            // lower-cased. The sender is upper-cased into SenderName and dropped from the content.
            string strLine = "0|4|0|MARKET, RESULTS,MARKET|1$3|TRUE|true|false|true|" + strDates + "Markets open higher|heckyl";

            eBuzzMessage oFirst = oCategory.ProcessMessage(new Message { Body = Encrypt(strLine), Label = "MISNEWS" });
            Assert.True(oCategory.IsValidMessage);
            Assert.Equal("1|2,3|1$3|true|true|false|true|" + strDates + "Markets open higher|", oFirst.MessageContent);
            Assert.Equal("4", oFirst.Subject);
            Assert.Equal("HECKYL", oFirst.SenderName);
            Assert.False(oFirst.ThirdPartySender);

            Assert.StartsWith("2|", oCategory.ProcessMessage(new Message { Body = Encrypt(strLine), Label = "MISNEWS" }).MessageContent);
        }

        [Fact]
        public void BadMessagesAreRefusedAndLoggedWithTheirReasons()
        {
            string strValid = "0|4|5|MARKET|1$3|true|true|false|true|" + strDates + "Markets open higher|ANALYST1";

            // A line with several faults gives one log row, with the reasons joined by ", ". Here
            // they are the inactive category, the "yes" flag, a start after the end, and an empty
            // sender.
            Assert.False(Program.ProcessLine(oCategory, Encrypt("0|4|5|MARKET,OLD|1$3|true|yes|false|true|31Dec2026 09:00:00|30Dec2026 18:00:00|Text|")));
            Assert.False(Program.ProcessLine(oCategory, Encrypt("0|4|5|MARKET|1$3|true|true|false|true|31Feb2026|31Dec2026 18:00:00|Text|A-B")));
            Assert.False(Program.ProcessLine(oCategory, Convert.ToBase64String(Encoding.UTF8.GetBytes(strValid))));
            Assert.False(Program.ProcessLine(oCategory, "~@~#~" + Convert.ToBase64String(Encoding.UTF8.GetBytes(strValid))));
            Assert.True(Program.ProcessLine(oCategory, Encrypt(strValid)));
            // A truncated line is refused, but the expected log has five rows for six calls, so it
            // adds no row.
            Assert.False(Program.ProcessLine(oCategory, Encrypt("0|4|5|MARKET")));

            Assert.Equal(new List<string>
            {
                "2|OLD are invalid/System defined/inactive Message Category Codes, IsHot value is invalid, " +
                "News Start DateTime should be less than News End DateTime, Sender Name not be provided",
                "2|News Start DateTime is invalid date or date format is invalid, Sender Name contains invalid characters",
                "2|eBuzz API license is not enable/ API license has expired",
                "2|eBuzz encryption key is incorrect/ incorrect data",
                "0|"
            }, LogRows());
            // Only the valid line reached the gateway.
            Assert.Single(Packets());
        }

        [Fact]
        public void ChannelAppliesDefaultTemplateAndHandsMessageToGateway()
        {
            MISNewsGateway oGateway = (MISNewsGateway)oChannel.Gateways["BROADCAST_MISNEWS"];
            // Stopping the gateway leaves handed-over messages on its queue, so the test can
            // inspect them.
            oGateway.StopGateway();
            eBuzzOutBoundMessage oReceived;

            EnqueueToChannel("5|2|1$3|");
            Assert.True(oGateway.GatewayQueue.TryDequeue(out oReceived));
            // With no template row, the content passes through unchanged.
            Assert.Equal("5|2|1$3|", oReceived.MessageContent);

            // After the reload, the placeholder is replaced by the message. "1%%=MESSAGE=%%END"
            // around "5|2|1$3|" gives "15|2|1$3|END".
            Query("INSERT INTO tblChannelTemplate VALUES (0, CAST('1%%=MESSAGE=%%END' AS BLOB))");
            Assert.True(oChannel.LoadChannelFormatter());
            EnqueueToChannel("5|2|1$3|");
            Assert.True(oGateway.GatewayQueue.TryDequeue(out oReceived));
            Assert.Equal("15|2|1$3|END", oReceived.MessageContent);
            // Each enqueue produces exactly one handoff.
            Assert.False(oGateway.GatewayQueue.TryDequeue(out oReceived));
        }

        [Fact]
        public void GatewaySendsNewsPacketWithMappedSegmentsAndLogsSent()
        {
            // The non-ASCII 'à' reads back as '|' in the packet's headline field.
            Assert.True(Program.ProcessLine(oCategory, Encrypt("0|4|42|MARKET,RESULTS|1$3,2$99|true|true|true|false|" + strDates + "Results dueàtoday|HECKYL")));
            Assert.True(Program.ProcessLine(oCategory, Encrypt("0|5|43|MARKET|3$INE002A01018|false|false|false|true|" + strDates + "Rates|ANALYST1")));
            Assert.True(Program.ProcessLine(oCategory, Encrypt("0|6|44|MARKET|RELIANCE,TCS|true|false|false|false|" + strDates + "Board meet|ANALYST1")));
            // INFY has no tblTPA row, so this line is logged as unmapped and sends no packet.
            Assert.True(Program.ProcessLine(oCategory, Encrypt("0|6|45|MARKET|INFY|true|false|false|false|" + strDates + "Unmapped|ANALYST1")));

            string[] arrPackets = Packets();
            Array.Sort(arrPackets);
            Assert.Equal(3, arrPackets.Length);
            byte[] arrPacket = File.ReadAllBytes(arrPackets[0]);
            // Every packet has this fixed size. Integer fields are read with BitConverter in
            // machine byte order, and text fields with PacketText at their offsets and widths.
            Assert.Equal(62051, arrPacket.Length);
            Assert.Equal(30402, BitConverter.ToInt16(arrPacket, 7));
            Assert.Equal(1, BitConverter.ToInt16(arrPacket, 9));
            Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), PacketText(arrPacket, 11, 9));
            Assert.Equal(4, BitConverter.ToInt16(arrPacket, 22));
            Assert.Equal(42, BitConverter.ToInt32(arrPacket, 24));
            Assert.Equal("12", PacketText(arrPacket, 28, 6));
            Assert.Equal("SV", PacketText(arrPacket, 34, 3));
            Assert.Equal("2,3", PacketText(arrPacket, 37, 476));
            // The segment codes are mapped before sending: "1$3,2$99" becomes "1$8,2$9999".
            Assert.Equal("1$8,2$9999", PacketText(arrPacket, 513, 301));
            Assert.Equal("YN", PacketText(arrPacket, 814, 2));
            Assert.Equal("Results due|today", PacketText(arrPacket, 816, 1025));
            Assert.Equal('H', (char)arrPacket[1845]);
            Assert.Equal("2,3", PacketText(arrPacket, 61847, 200));
            Assert.Equal(1483207200, BitConverter.ToInt32(arrPacket, 62047));

            arrPacket = File.ReadAllBytes(arrPackets[1]);
            // A line with "3$INE002A01018" maps its segment to 8 and keeps the ISIN. All-false
            // leading flags give "NN".
            Assert.Equal("G3", PacketText(arrPacket, 28, 6));
            Assert.Equal("8$INE002A01018", PacketText(arrPacket, 513, 301));
            Assert.Equal("NN", PacketText(arrPacket, 814, 2));
            arrPacket = File.ReadAllBytes(arrPackets[2]);
            Assert.Equal("G2", PacketText(arrPacket, 28, 6));
            // Names are looked up in tblTPA and sent as "1$2$code" pairs, for example RELIANCE
            // becoming 1$2$2885.
            Assert.Equal("1$2$2885,1$2$11536", PacketText(arrPacket, 513, 301));

            // Sent lines log status 0. The unmapped line logs status 1 with its reason.
            Assert.Equal(new List<string> { "0|", "0|", "0|", "1|Failed to send message since vendor codes are not mapped" }, LogRows());

            // The channel stopped while its batch is sent takes no later message, nor does its gateway
            ((DataTable)ExternalDataSrc.dcAllDataDictionary["TPA"]).DefaultView.ListChanged += (oSender, oArgs) => oChannel.StopChannel();
            Assert.True(Program.ProcessLine(oCategory, Encrypt("0|6|46|MARKET|TCS|true|false|false|false|" + strDates + "Board meet|ANALYST1")));
            EnqueueToChannel("5|2|1$3|true|true|false|true|" + strDates + "Buy|");
            MISNewsGateway oGateway = (MISNewsGateway)oChannel.Gateways["BROADCAST_MISNEWS"];
            oGateway.GatewayQueue.Enqueue(new eBuzzOutBoundMessage { Subject = "2", MessageContent = "5|2|1$3|true|true|false|true|" + strDates + "Buy|" });
            // Only the TCS line was sent. The message on the stopped channel's queue and the one
            // on its gateway's queue both stay unconsumed, as the two dequeues show.
            Assert.Equal(4, Packets().Length);
            eBuzzOutBoundMessage oWaiting;
            Assert.True(((eBuzzOutBoundMessageQueue)eBuzzQueueManager.CreateQueue("OutBoundChannelMsgQ_0", eBuzzQueueManager.QueueTypes.OutboundMessageQueue)).TryDequeue(out oWaiting));
            Assert.True(oGateway.GatewayQueue.TryDequeue(out oWaiting));
        }

        [Fact]
        public void GatewayRefusesRecoMissingNewsIdAndTooLongFields()
        {
            // Each line carries one fault. RECO fails the license check, then come an empty news
            // id, an empty category, 476 category characters over the 475 limit, 300 ISIN
            // characters over 299, and a 1025-character headline over 1024.
            EnqueueToChannel("RECO|2|1$3|true|true|false|true|" + strDates + "Buy|");
            EnqueueToChannel("|2|1$3|true|true|false|true|" + strDates + "Buy|");
            EnqueueToChannel("5||1$3|true|true|false|true|" + strDates + "Buy|");
            EnqueueToChannel("5|" + new string('2', 476) + "|1$3|true|true|false|true|" + strDates + "Buy|");
            EnqueueToChannel("5|2|" + new string('1', 300) + "|true|true|false|true|" + strDates + "Buy|");
            EnqueueToChannel("5|2|1$3|true|true|false|true|" + strDates + new string('x', 1025) + "|");

            Assert.Equal(new List<string>
            {
                "1|Failed to send message since Recommendation license doesn't exist",
                "1|Failed to send message since New Id not provided",
                "1|Failed to send message since Category Id not provided",
                "1|Failed to send message since Category Ids is greater than 475 characters",
                "1|Failed to send message since ISINs is greater than 299 characters",
                "1|Failed to send messsage, Message/Headline is greater than 1024 characters"
            }, LogRows());
            // None of the faulty messages produced a packet.
            Assert.Empty(Packets());
        }
    }
}
