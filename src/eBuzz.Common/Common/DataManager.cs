/*
 * Opens SQLite connections from the "eBuzz" connection string and runs the few statements the rest
 * needs: a channel's default template blob, a per-name counter and one log row per outbound
 * message. Each method opens its own connection and disposes it on return, so no connection or
 * transaction is shared between calls.
 */
using System;
using System.Configuration;
using Microsoft.Data.Sqlite;
using eBuzz.BaseClassesNStructs;

namespace eBuzz.Common
{
    /// <summary>
    ///     The eBuzz database: a SQLite file named by the connection string "eBuzz"; eBuzz.sql holds its tables
    /// </summary>
    public static class DataManager
    {
        public static SqliteConnection OpenConnection()
        {
            // ConnectionStrings["eBuzz"] gives null when no such entry exists, and reading
            // ConnectionString on it then throws NullReferenceException.
            SqliteConnection oConnection = new SqliteConnection(ConfigurationManager.ConnectionStrings["eBuzz"].ConnectionString);
            // The connection comes back already open; each caller here wraps it in using so it is
            // closed on return.
            oConnection.Open();
            return oConnection;
        }

        public static byte[] GetChannelDefaultTemplate(int iChannelId)
        {
            using (SqliteConnection oConnection = OpenConnection())
            {
                SqliteCommand oCommand = oConnection.CreateCommand();
                oCommand.CommandText = "SELECT blDefaultTemplate FROM tblChannelTemplate WHERE nChannelId = @nChannelId";
                oCommand.Parameters.AddWithValue("@nChannelId", iChannelId);
                // ExecuteScalar gives the first column of the first row, or null when no row
                // matches; the as cast turns null or a non-blob value into null instead of
                // throwing.
                return oCommand.ExecuteScalar() as byte[];
            }
        }

        public static int GetUniqueId(string strAppName, string strIdName)
        {
            using (SqliteConnection oConnection = OpenConnection())
            {
                SqliteCommand oCommand = oConnection.CreateCommand();
                // The upsert starts the counter at 1 on first use and adds 1 on each later call
                // for the same app and id name, giving 1, 2, 3; RETURNING hands the stored value
                // back in the same statement. ON CONFLICT needs a unique constraint on sAppName
                // and sIdName.
                oCommand.CommandText = "INSERT INTO tblUniqueId (sAppName, sIdName, nLastId) VALUES (@sAppName, @sIdName, 1) " +
                                       "ON CONFLICT (sAppName, sIdName) DO UPDATE SET nLastId = nLastId + 1 RETURNING nLastId";
                oCommand.Parameters.AddWithValue("@sAppName", strAppName);
                oCommand.Parameters.AddWithValue("@sIdName", strIdName);
                // SQLite returns the integer as a long, which Convert.ToInt32 narrows.
                return Convert.ToInt32(oCommand.ExecuteScalar());
            }
        }
    }

    public static class MessageLogger
    {
        public static void InsertMessageLog(eBuzzOutBoundMessage oMessage, int iStatus, string strReason, string strLogTime, bool bFlag)
        {
            using (SqliteConnection oConnection = DataManager.OpenConnection())
            {
                SqliteCommand oCommand = oConnection.CreateCommand();
                oCommand.CommandText = "INSERT INTO tblMessageLog (nChannelId, sMessageCatCode, sSubject, sMessageContent, sSenderName, " +
                                       "bThirdPartySender, dtRecDateTime, nStatus, sReason, dtLogTime) VALUES (@nChannelId, @sMessageCatCode, " +
                                       "@sSubject, @sMessageContent, @sSenderName, @bThirdPartySender, @dtRecDateTime, @nStatus, @sReason, @dtLogTime)";
                oCommand.Parameters.AddWithValue("@nChannelId", oMessage.ChannelId);
                // Null text fields are passed as DBNull so the column receives SQL NULL.
                oCommand.Parameters.AddWithValue("@sMessageCatCode", (object)oMessage.MessageCatCode ?? DBNull.Value);
                oCommand.Parameters.AddWithValue("@sSubject", (object)oMessage.Subject ?? DBNull.Value);
                oCommand.Parameters.AddWithValue("@sMessageContent", (object)oMessage.MessageContent ?? DBNull.Value);
                oCommand.Parameters.AddWithValue("@sSenderName", (object)oMessage.SenderName ?? DBNull.Value);
                oCommand.Parameters.AddWithValue("@bThirdPartySender", oMessage.ThirdPartySender);
                oCommand.Parameters.AddWithValue("@dtRecDateTime", oMessage.RecDateTime);
                oCommand.Parameters.AddWithValue("@nStatus", iStatus);
                oCommand.Parameters.AddWithValue("@sReason", (object)strReason ?? DBNull.Value);
                // The log time is stored as the caller's string, while dtRecDateTime is passed as
                // a DateTime.
                oCommand.Parameters.AddWithValue("@dtLogTime", strLogTime);
                oCommand.ExecuteNonQuery();
            }
        }
    }
}
