/*
 * Exposes settings: the licence values are constants, while EBUZZ_API_KEY and
 * DB_MESSAGE_LOGGING_ENABLED are read from app settings through ConfigurationManager each time
 * they are accessed.
 */
using System;
using System.Configuration;

namespace eBuzz.Common
{
    public static class GenericConfigManager
    {
        // Licence values: fixed here, read from no setting
        public static readonly string EBUZZ_LICENSESTATUS = "ON";
        public static readonly string EBUZZ_API_THRID_PARTY_KEY = "0";
        public static readonly string EBUZZ_MANUALRECOMMENDATION = "OFF";
        public static readonly string RECO_ALLOWED_EXCHANGES = "";

        public static string EBUZZ_API_KEY
        {
            get
            {
                return ConfigurationManager.AppSettings["EBUZZ_API_KEY"];
            }
        }

        public static bool DB_MESSAGE_LOGGING_ENABLED
        {
            get
            {
                // Convert.ToBoolean returns false for a missing setting and throws FormatException
                // for text other than "true" or "false" in any letter case.
                return Convert.ToBoolean(ConfigurationManager.AppSettings["DB_MESSAGE_LOGGING_ENABLED"]);
            }
        }
    }
}
