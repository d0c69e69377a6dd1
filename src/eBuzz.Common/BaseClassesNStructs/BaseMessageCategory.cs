/*
 * Base for message categories: a subclass turns a raw queue message into an eBuzzMessage in
 * ProcessMessage and formats text parts through FormatMessage. IsValidMessage returns the
 * protected bValidMessage field, which stays false until a subclass assigns it. The static
 * MessageCatInfoList is one dictionary shared by every category, keyed by category code and filled
 * by Program.StartChannel.
 */
using System;
using System.Collections.Generic;
using System.Messaging;

namespace eBuzz.BaseClassesNStructs
{
    public abstract class BaseMessageCategory
    {
        public static Dictionary<string, MessageCategoryInfo> MessageCatInfoList = new Dictionary<string, MessageCategoryInfo>();
        protected string messageFormatter;
        protected Message rawMessage;
        protected eBuzzMessage enrichedMessage;
        protected bool bValidMessage;
        protected string messageCatCode;

        public string MessageCatCode
        {
            get
            {
                return messageCatCode;
            }
            set
            {
                messageCatCode = value;
            }
        }

        public bool IsValidMessage
        {
            get
            {
                return bValidMessage;
            }
        }

        public abstract String MessageFormatter { get; set; }

        public abstract eBuzzMessage ProcessMessage(Message oMessage);

        public abstract string FormatMessage(string[] inputMessage);
    }
}
