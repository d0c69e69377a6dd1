/*
 * Checks an MIS news message read from a System.Messaging queue and reshapes it into an
 * eBuzzMessage. ProcessMessage records the raw message, clears bValidMessage and hands off to
 * ParseMessage. ParseMessage strips a marker prefix or picks a third-party key, decrypts the body,
 * splits it on '|' and checks each field against the position constants and length limits. Valid
 * fields are rebuilt into a new pipe string in MessageContent. Errors pile up in one
 * comma-separated list, so every problem is reported at once; a non-empty list sends the message
 * through handleValidationMessage, and bValidMessage becomes true only when the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Messaging;
using System.Text;
using System.Text.RegularExpressions;
using eBuzz.BaseClassesNStructs;
using eBuzz.Common;

namespace eBuzz.Messages
{
    /// <summary>
    ///     Message category object
    /// </summary>
    public class MISNewsMessage : BaseMessageCategory
    {
        /// <summary>
        /// Indexes into the array from splitting the decrypted body on '|'. Channel ids, subject
        /// and sender are checked or copied to other properties, not put in MessageContent. The
        /// rebuilt string holds, in order: news id, category ids, ISINs, active, hot, popup,
        /// message bar, start, end, message.
        /// </summary>
        private const int posChannelIds = 0;
        private const int posSubject = 1;
        private const int posNewsId = 2;
        private const int posMsgCatCodes = 3;
        private const int posISINs = 4;
        private const int posActive = 5;
        private const int posHot = 6;
        private const int posPopup = 7;
        private const int posMessageBar = 8;
        private const int posNewsDateTime = 9;
        private const int posNewsEndDateTime = 10;
        private const int posMessage = 11;
        private const int posSenderName = 12;
        /// <summary>
        /// Character limits. iMsgCatIdLength applies to the joined category id string after its
        /// trailing comma is removed, not to the number of codes.
        /// </summary>
        private const int iMsgCatIdLength = 475;
        private const int iMessageLength = 1024;
        private const int iISINLength = 299;
        private const int iSenderLength = 10;

        public override String MessageFormatter {
            get { return messageFormatter; }
            set { messageFormatter = value; }
        }

        /// <summary>
        ///     Enriches the message object
        /// </summary>
        /// <param name="oMessage">message to enrich</param>
        /// <returns>enriched message</returns>
        public override eBuzzMessage ProcessMessage(Message oMessage) {
            // Set before parsing so the raw message stays available even if ParseMessage throws
            // and returns a partial result.
            rawMessage = oMessage;
            bValidMessage = false;
            enrichedMessage = ParseMessage(oMessage);
            return enrichedMessage;
        }

        /// <summary>
        ///     Parses the message object
        /// </summary>
        /// <param name="oMessage">message to parse</param>
        /// <returns>parsed message</returns>
        private eBuzzMessage ParseMessage(Message oMessage) {
            var oMessageOut = new eBuzzMessage();
            string[] arrMsg = null;
            var sbErrorMsg = new StringBuilder();
            var sbTemp = new StringBuilder();
            var sbNew = new StringBuilder();
            // "0" stands for no key; the license check treats it the same as an empty key.
            var strAPIKey = "0";
            var strMessage = string.Empty;
            var bVerifyKey = true;

            try {
                // A body that is not a string throws here; the outer catch only logs it, so a
                // partly filled message comes back with bValidMessage still false.
                var strIncomingMessage = (string)oMessage.Body;
                var tDESCrypto = new TDESCrypto();

                // The marker prefix marks an internal sender, which is decrypted with the internal
                // API key once the prefix is removed.
                if (strIncomingMessage.StartsWith("~@~#~")) {
                    strIncomingMessage = strIncomingMessage.Substring("~@~#~".Length);
                    oMessageOut.ThirdPartySender = false;
                    strAPIKey = GenericConfigManager.EBUZZ_API_KEY;
                } else {
                    // This sentinel third-party key turns off both the license check and
                    // decryption, so the body is parsed as plain text.
                    if (GenericConfigManager.EBUZZ_API_THRID_PARTY_KEY == "NOKEY00000000000") {
                        bVerifyKey = false;
                        oMessageOut.ThirdPartySender = true;
                    } else {
                        oMessageOut.ThirdPartySender = true;
                        strAPIKey = GenericConfigManager.EBUZZ_API_THRID_PARTY_KEY;
                    }
                }

                oMessageOut.RecDataTime = DateTime.Now;
                oMessageOut.MessageCatCode = oMessage.Label;
                oMessageOut.Subject = string.Empty;
                oMessageOut.MessageContent = string.Empty;

                // Only applies to third-party senders whose key is verified. The jump skips all
                // field parsing, so MessageContent stays empty when the error is logged.
                if (GenericConfigManager.EBUZZ_LICENSESTATUS == "ON" && oMessageOut.ThirdPartySender && bVerifyKey) {
                    if (strAPIKey.Length == 0 || strAPIKey == "0") {
                        sbErrorMsg.Append("eBuzz API license is not enable/ API license has expired, ");
                        goto PostValidation;
                    }
                }

                if (bVerifyKey) {
                    try {
                        // A wrong key or bad ciphertext returns at once with empty content and
                        // subject instead of going on to field checks.
                        strIncomingMessage = tDESCrypto.Decrypt(strIncomingMessage, strAPIKey);
                    } catch {
                        sbErrorMsg.Append("eBuzz encryption key is incorrect/ incorrect data, ");
                        oMessageOut.MessageContent = string.Empty;
                        handleValidationMessage(oMessageOut, sbErrorMsg);
                        bValidMessage = false;
                        return oMessageOut;
                    }
                }

                LogWriter.WriteMISLog("MISLogs", "Incoming message after decrpytion: " + strIncomingMessage);
                // A body with fewer than thirteen pieces throws IndexOutOfRangeException on a
                // later index. That exception lands in the outer catch, so no validation log is
                // written.
                arrMsg = strIncomingMessage.Split('|');
                var strChannelIds = arrMsg[posChannelIds].Trim();

                if (strChannelIds.Length == 0)
                    sbErrorMsg.Append("Channel Id not provided, ");
                else {
                    // The value must equal the enum's number exactly as a string, so a numeric but
                    // padded value such as a leading-zero form is rejected. When it matches, the
                    // shared BROADCAST channel must be active.
                    if (!CommonMethods.IsNumeric(strChannelIds) || strChannelIds != ((int)eChannelType.UNIVERSAL_MIS).ToString()) {
                        sbErrorMsg.Append(strChannelIds).Append(" is invalid Channel Id, ");
                    } else {
                        ChannelInfo oChannelInfo;
                        ChannelManager.ChannelInfoList.TryGetValue("BROADCAST", out oChannelInfo);
                        if (!oChannelInfo.IsActive) {
                            sbErrorMsg.Append("BROADCAST").Append(" is inactive, ");
                        }
                    }
                }

                var strNewsId = arrMsg[posNewsId].Trim();
                if (strNewsId.Length == 0)
                    sbErrorMsg.Append("News Id not provided, ");
                else if (!CommonMethods.IsNumeric(strNewsId))
                    sbErrorMsg.Append(strNewsId).Append(" is invalid New Id, ");
                else {
                    // A news id of 0 asks for a new id from the EBUZZ/NEWSID sequence, and that id
                    // is written into the rebuilt content.
                    var iNewsId = Convert.ToInt32(strNewsId);
                    if (iNewsId == 0) {
                        iNewsId = DataManager.GetUniqueId("EBUZZ", "NEWSID");
                    }
                    sbNew.Append(iNewsId).Append('|');
                }

                sbTemp.Clear();
                var strMsgCatCodes = arrMsg[posMsgCatCodes].Trim();
                var sbMsgCatIds = new StringBuilder();

                if (strMsgCatCodes.Length > 0) {
                    // Distinct compares the codes before trimming, so "NEWS, NEWS" keeps both
                    // entries and the category id gets added twice.
                    var listMsgCatCodes = strMsgCatCodes.Split(',').Distinct().ToList();
                    // Only active categories that are not system-defined are accepted. The query
                    // is deferred, so each Contains call runs it again over MessageCatInfoList.
                    var validMsgCatCodes = from element in MessageCatInfoList.Values
                        where !element.IsSystemDefined && element.IsActive
                        select element.MessageCategoryCode;

                    //##check if all message category code is valid or not
                    foreach (var strMsgCatCode in listMsgCatCodes) {
                        var strMsgCatCodeToCheck = strMsgCatCode.Trim();
                        if (!validMsgCatCodes.Contains(strMsgCatCodeToCheck)) {
                            sbTemp.Append(strMsgCatCodeToCheck).Append(",");
                            continue;
                        }
                        MessageCategoryInfo oMessageCategoryInfo;
                        MessageCatInfoList.TryGetValue(strMsgCatCodeToCheck, out oMessageCategoryInfo);
                        sbMsgCatIds.Append(oMessageCategoryInfo.MessageCategoryId).Append(',');
                    }

                    // Invalid codes are reported alone; the length limit is checked only when
                    // every code was valid.
                    if (sbTemp.Length > 0) {
                        sbTemp.Remove(sbTemp.Length - 1, 1);
                        sbErrorMsg.Append(sbTemp).Append(" are invalid/System defined/inactive Message Category Codes, ");
                    }
                    else if (sbMsgCatIds.Length > 0) {
                        sbMsgCatIds.Remove(sbMsgCatIds.Length - 1, 1);
                        if (sbMsgCatIds.Length > iMsgCatIdLength) {
                            sbErrorMsg.Append("Message Category Codes list exceeds maximum limit, ");
                        }
                    }
                    // Appended even when codes failed, but any error replaces MessageContent at
                    // PostValidation, so the partial list is never used.
                    sbNew.Append(sbMsgCatIds).Append('|');
                }
                else {
                    sbErrorMsg.Append("Message Category not provided, ");
                }
                sbTemp.Clear();

                var strISINs = arrMsg[posISINs].Trim();
                // ISINs are optional; only their total length is limited, and an empty value adds
                // an empty field.
                if (strISINs.Length > 0 && strISINs.Length > iISINLength) {
                    sbErrorMsg.Append("ISIN code exceeds maximum limit, ");
                }
                sbNew.Append(strISINs).Append('|');

                // Only the literal values true/false are accepted, in any letter case; the
                // lower-case form is stored.
                var strActive = arrMsg[posActive].Trim().ToLower();
                if (strActive.Length == 0)
                    sbErrorMsg.Append("IsActive not provided, ");
                else if (strActive == "true" || strActive == "false")
                    sbNew.Append(strActive).Append('|');
                else
                    sbErrorMsg.Append("IsActive value is invalid, ");

                var strHot = arrMsg[posHot].Trim().ToLower();
                if (strHot.Length == 0)
                    sbErrorMsg.Append("IsHot not provided, ");
                else if (strHot == "true" || strHot == "false")
                    sbNew.Append(strHot).Append('|');
                else
                    sbErrorMsg.Append("IsHot value is invalid, ");

                var strPopup = arrMsg[posPopup].Trim().ToLower();
                if (strPopup.Length == 0)
                    sbErrorMsg.Append("IsPopup not provided, ");
                else if (strPopup == "true" || strPopup == "false")
                    sbNew.Append(strPopup).Append('|');
                else
                    sbErrorMsg.Append("IsPopup value is invalid, ");

                // Unlike the other flags there is no "not provided" case, so an empty value is
                // reported as invalid.
                var strMessageBar = arrMsg[posMessageBar].Trim().ToLower();
                if (strMessageBar == "true" || strMessageBar == "false")
                    sbNew.Append(strMessageBar).Append('|');
                else
                    sbErrorMsg.Append("IsMessageBar value is invalid, ");

                var strNewsDateTime = arrMsg[posNewsDateTime].Trim();

                if (strNewsDateTime.Length == 0)
                    sbErrorMsg.Append("News Start DateTime not provided, ");
                else if (IsValidDateFormat(strNewsDateTime))
                    sbNew.Append(strNewsDateTime).Append('|');
                else
                    sbErrorMsg.Append("News Start DateTime is invalid date or date format is invalid, ");

                var strNewsEndDateTime = arrMsg[posNewsEndDateTime].Trim();

                if (strNewsEndDateTime.Length == 0)
                    sbErrorMsg.Append("News End DateTime not provided, ");
                else if (IsValidDateFormat(strNewsEndDateTime))
                    sbNew.Append(strNewsEndDateTime).Append('|');
                else
                    sbErrorMsg.Append("News End DateTime is invalid date or date format is invalid, ");

                // The order check runs only when both values pass the regex. The test uses >= 0,
                // so equal start and end times are rejected.
                if (IsValidDateFormat(strNewsDateTime) && IsValidDateFormat(strNewsEndDateTime)) {
                    if (DateTime.Compare(Convert.ToDateTime(strNewsDateTime), Convert.ToDateTime(strNewsEndDateTime)) >= 0) {
                        sbErrorMsg.Append("News Start DateTime should be less than News End DateTime, ");
                    }
                }

                // Kept in the outer variable because on failure MessageContent is set to this raw
                // text. A '|' inside the message text splits it, so the sender would be read from
                // the next piece.
                strMessage = arrMsg[posMessage].Trim();

                if (strMessage.Length == 0)
                    sbErrorMsg.Append("Message not provided, ");
                else if (strMessage.Length > iMessageLength)
                    sbErrorMsg.Append("Message is greater than ").Append(iMessageLength).Append(" characters, ");
                else
                    sbNew.Append(strMessage).Append('|');

                // Upper-cased before the length and alphanumeric checks. The sender is carried in
                // SenderName, not in the rebuilt content.
                oMessageOut.SenderName = arrMsg[posSenderName].Trim().ToUpper();
                if (oMessageOut.SenderName.Length == 0)
                    sbErrorMsg.Append("Sender Name not be provided, ");
                else {
                    if (oMessageOut.SenderName.Length > iSenderLength)
                        sbErrorMsg.Append("Sender Name should not be greater than ").Append(iSenderLength).Append(" characters, ");
                    if (!CommonMethods.IsAlphaNumeric(oMessageOut.SenderName))
                        sbErrorMsg.Append("Sender Name contains invalid characters, ");
                }

                oMessageOut.MessageContent = sbNew.ToString();
                // Replaces the queue label set earlier with this category's own code.
                oMessageOut.MessageCatCode = messageCatCode;
                oMessageOut.Subject = arrMsg[posSubject].Trim();
                oMessageOut.SubscribedUsers = null;
                oMessageOut.PreferredGatewayIds = null;
                oMessageOut.PreferredChannelTemplateIds = null;
                oMessageOut.MessageCategories = null;
                oMessageOut.PreferredUserCategories = null;
                // Routing is pinned to the UNIVERSAL_MIS channel; other preference lists are
                // cleared.
                oMessageOut.PreferredChannelIds = new int[] { (int)eChannelType.UNIVERSAL_MIS };
                oMessageOut.PreferredSMSVendor = string.Empty;

            PostValidation:
                if (sbErrorMsg.Length == 0) {
                    bValidMessage = true;
                } else {
                    // A failed message carries the raw message text instead of the partly rebuilt
                    // pipe string.
                    oMessageOut.MessageContent = strMessage;
                    handleValidationMessage(oMessageOut, sbErrorMsg);
                    bValidMessage = false;
                }
            } catch (Exception e) {
                // Parsing exceptions are only logged; the caller gets whatever was set before the
                // throw, with bValidMessage false.
                LogWriter.WriteErrorLog("MISNewsMessage.cs", "MISNewsMessage", "ProcessMessage", e.ToString());
            }
            return oMessageOut;
        }

        private void handleValidationMessage(eBuzzMessage oMessage, StringBuilder sbErrorMsg) {
            if (GenericConfigManager.DB_MESSAGE_LOGGING_ENABLED) {
                //##Remove comma and space at the end
                sbErrorMsg.Remove(sbErrorMsg.Length - 2, 2);
                // Builds an outbound record only to log the rejection; its category code comes
                // from this class, not from the message.
                var eOutMessage = new eBuzzOutBoundMessage {
                    RecDateTime = oMessage.RecDataTime,
                    GroupId = string.Empty,
                    UserId = string.Empty,
                    DealerCode = null,
                    Subject = oMessage.Subject,
                    ChannelId = (int)eChannelType.UNIVERSAL_MIS,
                    DeliveryAddress = null,
                    MessageCatCode = MessageCatCode,
                    MessageContent =  oMessage.MessageContent,
                    PreferredChannelTemplateId = -1,
                    PreferredGatewayId = -1,
                    UserList = null,
                    ThirdPartySender = oMessage.ThirdPartySender
                };

                // Records the message with VALIDATION_FAILED status and the joined error text.
                MessageLogger.InsertMessageLog(eOutMessage, (int)eMessageStatus.VALIDATION_FAILED, sbErrorMsg.ToString(), DateTime.Now.ToString(), true);
            }
            bValidMessage = false;
            LogWriter.WriteMISLog("MISLogs", "handleValidationMessage " + sbErrorMsg);
        }

        /// <summary>
        ///     Formats the message object to enriched format for processing
        /// </summary>
        /// <param name="inputMessage">formatted message</param>
        /// <returns>enriched message</returns>
        public override string FormatMessage(string[] inputMessage) {
            // Returns an empty string; messages of this category are not reformatted here.
            return string.Empty;
        }

        /// <summary>
        /// Checks only the shape of the text, not calendar validity: "10Jun2017 10:51:00" matches,
        /// and so does "31Feb2017 00:00:00". A date without a time, such as "10Jun2017", fails
        /// because the time part is required. Month names match in any letter case, and hours run
        /// 00–23.
        /// </summary>
        public static bool IsValidDateFormat(string strSource) {
            // Pattern to be matched   
            //10Jun2017 10:51:00
            // ddMMMyyyy HH:mm:ss
            const string strRegex = @"^([012]?\d|3[01])([Jj][Aa][Nn]|[Ff][Ee][bB]|[Mm][Aa][Rr]|[Aa][Pp][Rr]|[Mm][Aa][Yy]|[Jj][Uu][Nn]|[Jj][Uu][Ll]|[aA][Uu][gG]|[Ss][eE][pP]|[oO][Cc][Tt]|[Nn][oO][Vv]|[Dd][Ee][Cc])([0-9]{4})( ([0-1][0-9]|2[0-3])(:[0-5][0-9]){2})$";

            // A new Regex is built on every call; ParseMessage calls this up to four times per
            // message.
            var objRegEx = new Regex(strRegex);

            return objRegEx.IsMatch(strSource);
        }
    }
}
