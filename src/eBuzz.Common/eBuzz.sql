CREATE TABLE IF NOT EXISTS tblChannelTemplate (nChannelId INTEGER PRIMARY KEY, blDefaultTemplate BLOB);
CREATE TABLE IF NOT EXISTS tblUniqueId (sAppName TEXT, sIdName TEXT, nLastId INTEGER, PRIMARY KEY (sAppName, sIdName));
CREATE TABLE IF NOT EXISTS tblMessageLog (nLogId INTEGER PRIMARY KEY, nChannelId INTEGER, sMessageCatCode TEXT, sSubject TEXT,
    sMessageContent TEXT, sSenderName TEXT, bThirdPartySender INTEGER, dtRecDateTime TEXT, nStatus INTEGER, sReason TEXT, dtLogTime TEXT);
CREATE TABLE IF NOT EXISTS tblMessageCategory (nMessageCategoryId INTEGER PRIMARY KEY, sMessageCategoryCode TEXT UNIQUE,
    bIsActive INTEGER, bIsSystemDefined INTEGER);
CREATE TABLE IF NOT EXISTS tblTPA (sVendorCode TEXT, nMarketSegmentId INTEGER, nInternalCode INTEGER);
