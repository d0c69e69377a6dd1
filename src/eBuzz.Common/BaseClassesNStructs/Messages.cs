/*
 * Enums and data holders passed between categories, channels and the log. eBuzzMessage is a
 * category's processed result, and eBuzzOutBoundMessage is what goes into a channel's outbound
 * queue, its RecDateTime copied from eBuzzMessage.RecDataTime. MessageCategoryInfo mirrors one row
 * of tblMessageCategory.
 */
using System;

namespace eBuzz.BaseClassesNStructs
{
    public enum eChannelType
    {
        /// <summary>
        /// UNIVERSAL_MIS is the first member, value 0, so it gives the 0 in queue names and in
        /// ChannelId.
        /// </summary>
        UNIVERSAL_MIS
    }

    public enum eMessageStatus
    {
        /// <summary>
        /// Fixed at 2, so casting it to int gives 2 wherever a status code is stored.
        /// </summary>
        VALIDATION_FAILED = 2
    }

    public enum MessageStatus
    {
        /// <summary>
        /// Sent is 0 and Failure is 1.
        /// </summary>
        Sent,
        Failure
    }

    public class eBuzzMessage
    {
        public bool ThirdPartySender { get; set; }
        public DateTime RecDataTime { get; set; }
        public string MessageCatCode { get; set; }
        public string Subject { get; set; }
        public string MessageContent { get; set; }
        public string SenderName { get; set; }
        public string[] SubscribedUsers { get; set; }
        public int[] PreferredGatewayIds { get; set; }
        public int[] PreferredChannelTemplateIds { get; set; }
        public string[] MessageCategories { get; set; }
        public string[] PreferredUserCategories { get; set; }
        public int[] PreferredChannelIds { get; set; }
        public string PreferredSMSVendor { get; set; }
    }

    public class eBuzzOutBoundMessage
    {
        public DateTime RecDateTime { get; set; }
        public string GroupId { get; set; }
        public string UserId { get; set; }
        public string DealerCode { get; set; }
        public string Subject { get; set; }
        public int ChannelId { get; set; }
        public string DeliveryAddress { get; set; }
        public string MessageCatCode { get; set; }
        public string MessageContent { get; set; }
        public int PreferredChannelTemplateId { get; set; }
        public int PreferredGatewayId { get; set; }
        public string[] UserList { get; set; }
        public bool ThirdPartySender { get; set; }
        public string SenderName { get; set; }
    }

    public class MessageCategoryInfo
    {
        public int MessageCategoryId { get; set; }
        public string MessageCategoryCode { get; set; }
        public bool IsActive { get; set; }
        public bool IsSystemDefined { get; set; }
    }
}
