/*
 * Maps named application settings for MQTT, SMTP, SMS, proxy, cloud, logging and UI options onto
 * the key-value store behind UserSettings, with one static property per setting. Each getter and
 * setter forwards straight to UserSettings.getString, getBoolean, getDateTime or set, using a
 * string key that matches the property's name. The class holds no fields, so every read goes back
 * to the store and nothing is cached between calls. Six secret values pass passwordProtection:
 * true on both sides, and the rest use the plain calls. Ports stay strings, so callers must parse
 * and range-check them.
 */
using System;
using TempReport.API.PlugIns;

namespace TempReportCore
{
    /// <summary>
    /// Static with no fields, so there is no setup order: any property may be read or written at
    /// any time, and all state lives in UserSettings. The regions group settings loosely, and the
    /// proxy, SMTP and SMS settings each appear in more than one region.
    /// </summary>
    public static class Settings
    {
        #region MQTT

        /// <summary>
        /// Each key string is the property's name. Renaming the property is harmless, but changing
        /// the key string orphans values already stored under the old key.
        /// </summary>
        public static string MQTTTopic
        {
            get { return UserSettings.getString("MQTTTopic"); }
            set { UserSettings.set("MQTTTopic", value); }
        }

        public static string MQTTClient
        {
            get { return UserSettings.getString("MQTTClient"); }
            set { UserSettings.set("MQTTClient", value); }
        }

        /// <summary>
        /// Only the username is stored in plain form. Its matching password below goes through the
        /// protected calls.
        /// </summary>
        public static string MQTTUsername
        {
            get { return UserSettings.getString("MQTTUsername"); }
            set { UserSettings.set("MQTTUsername", value); }
        }

        public static string MQTTPassword
        {
            // Protected like SMTPPassword: the getter and setter agree on passwordProtection.
            get { return UserSettings.getString("MQTTPassword", passwordProtection: true); }
            set { UserSettings.set("MQTTPassword", value, passwordProtection: true); }
        }

        public static string MQTTHost
        {
            get { return UserSettings.getString("MQTTHost"); }
            set { UserSettings.set("MQTTHost", value); }
        }

        #endregion

        #region SMTP

        /// <summary>
        /// Host and port are stored separately, and neither is checked here, so an empty or
        /// malformed host reaches whatever code builds the SMTP connection.
        /// </summary>
        public static string SMTPHost
        {
            get { return UserSettings.getString("SMTPHost"); }
            set { UserSettings.set("SMTPHost", value); }
        }

        /// <summary>
        /// This is a string, not a number, so a value like "587" must be parsed by the caller. A
        /// non-numeric value is stored as written because set does no validation here.
        /// </summary>
        public static string SMTPPort
        {
            get { return UserSettings.getString("SMTPPort"); }
            set { UserSettings.set("SMTPPort", value); }
        }

        /// <summary>
        /// This sits beside SMTPFrom, which has its own key. The two are separate entries, so
        /// writing one never changes the other.
        /// </summary>
        public static string DirectSMTPFrom
        {
            get { return UserSettings.getString("DirectSMTPFrom"); }
            set { UserSettings.set("DirectSMTPFrom", value); }
        }

        public static string SMTPLogin
        {
            get { return UserSettings.getString("SMTPLogin"); }
            set { UserSettings.set("SMTPLogin", value); }
        }

        /// <summary>
        /// The getter and setter both pass passwordProtection: true. Dropping the flag on one side
        /// only would make reads and writes use different modes for the same key.
        /// </summary>
        public static string SMTPPassword
        {
            get { return UserSettings.getString("SMTPPassword", passwordProtection: true); }
            set { UserSettings.set("SMTPPassword", value, passwordProtection: true); }
        }

        public static string SMTPFrom
        {
            get { return UserSettings.getString("SMTPFrom"); }
            set { UserSettings.set("SMTPFrom", value); }
        }

        /// <summary>
        /// This is kept as a plain string alongside the SMTP connection settings rather than in the
        /// "Last sms settings" group with the LastEmail entries.
        /// </summary>
        public static string SMTPLastTestEmail
        {
            get { return UserSettings.getString("SMTPLastTestEmail"); }
            set { UserSettings.set("SMTPLastTestEmail",value); }
        }

        #endregion

        #region SMS

        public static string SMSExpressUserName
        {
            get { return UserSettings.getString("SMSExpressUserName"); }
            set { UserSettings.set("SMSExpressUserName", value); }
        }

        /// <summary>
        /// This is one of the six protected entries. MQTT, SMTP, SMSExpress, SMSGlobal,
        /// CloudSubscriptionKey and ProxyPassword all use passwordProtection: true on both get and
        /// set.
        /// </summary>
        public static string SMSExpressPassword
        {
            get { return UserSettings.getString("SMSExpressPassword",passwordProtection: true); }
            set { UserSettings.set("SMSExpressPassword", value, passwordProtection: true); }
        }

        public static string SMSGlobalUserName
        {
            get { return UserSettings.getString("SMSGlobalUserName"); }
            set { UserSettings.set("SMSGlobalUserName", value); }
        }

        public static string SMSGlobalPassword
        {
            get { return UserSettings.getString("SMSGlobalPassword", passwordProtection: true); }
            set { UserSettings.set("SMSGlobalPassword", value, passwordProtection: true); }
        }

        public static string SMSGlobalSenderID
        {
            get { return UserSettings.getString("SMSGlobalSenderID"); }
            set { UserSettings.set("SMSGlobalSenderID", value); }
        }

        #endregion

        #region General proxy

        /// <summary>
        /// The proxy address, user name and password live in three different regions but form one
        /// logical group. IsUseCustomProxy, IsNoProxy and IsUseCustomProxyCredentials are the flags
        /// stored next to them.
        /// </summary>
        public static string ProxyHost
        {
            get { return UserSettings.getString("ProxyHost"); }
            set { UserSettings.set("ProxyHost", value); }
        }

        /// <summary>
        /// Like the other ports, this is held as a string with no parsing or range check in this
        /// class.
        /// </summary>
        public static string ProxyPort
        {
            get { return UserSettings.getString("ProxyPort"); }
            set { UserSettings.set("ProxyPort", value); }
        }
        #endregion

        #region  General cloud

        /// <summary>
        /// This is stored as given, with no URL validation. Any trailing slash or scheme handling
        /// is left to the consumer.
        /// </summary>
        public static string CloudUrl
        {
            get { return UserSettings.getString("CloudUrl"); }
            set { UserSettings.set("CloudUrl", value); }
        }

        #endregion

        #region General proxy credential

        /// <summary>
        /// The user name is plain while ProxyPassword is protected. Both must be set for a
        /// credentialed proxy, and IsUseCustomProxyCredentials is a separate flag.
        /// </summary>
        public static string ProxyUserName
        {
            get { return UserSettings.getString("ProxyUserName"); }
            set { UserSettings.set("ProxyUserName", value); }
        }

        #endregion

        #region General cloud sync
        /// <summary>
        /// The getDateTime calls supply a fixed date, 2001-01-01, as a second argument, while
        /// getBoolean and getString are given none. Any default for booleans or strings therefore
        /// comes from UserSettings itself.
        /// </summary>
        public static DateTime LastCloudPagesSync
        {
            get { return UserSettings.getDateTime("LastCloudPagesSync", new DateTime(2001, 1, 1)); }
            set { UserSettings.set("LastCloudPagesSync",value); }
        }
        /// <summary>
        /// This is independent of LastCloudPagesSync. Each has its own key, so updating one sync
        /// time leaves the other untouched.
        /// </summary>
        public static DateTime LastCloudReportsSync
        {
            get { return UserSettings.getDateTime("LastCloudReportsSync", new DateTime(2001, 1, 1)); }
            set { UserSettings.set("LastCloudReportsSync", value ); }
        }
        
        /// <summary>
        /// This is treated as a secret, with passwordProtection: true on both sides, although it is
        /// grouped with the sync timestamps.
        /// </summary>
        public static string CloudSubscriptionKey
        {
            get { return UserSettings.getString("CloudSubscriptionKey",passwordProtection: true); }
            set { UserSettings.set("CloudSubscriptionKey", value, passwordProtection: true); }
        }

        #endregion

        #region Proxy

        /// <summary>
        /// This is the protected half of the proxy credentials. It is paired by meaning with
        /// ProxyUserName, which sits in the "General proxy credential" region.
        /// </summary>
        public static string ProxyPassword
        {
            get { return UserSettings.getString("ProxyPassword", passwordProtection: true); }
            set { UserSettings.set("ProxyPassword", value, passwordProtection: true); }
        }
        #endregion

        #region Logging
        /// <summary>
        /// The paths in this region are stored as plain strings. Nothing here checks that a
        /// directory exists or creates it.
        /// </summary>
        public static string BinaryLogsPath
        {
            get { return UserSettings.getString("BinaryLogsPath"); }
            set { UserSettings.set("BinaryLogsPath",value); }
        }

        public static string MessageLogsPath
        {
            get { return UserSettings.getString("MessageLogsPath"); }
            set { UserSettings.set("MessageLogsPath", value); }
        }

        /// <summary>
        /// This sits in the Logging region but holds its own unrelated string entry. It is read and
        /// written the same way as the paths.
        /// </summary>
        public static string CurrentGatewayFactory
        {
            get { return UserSettings.getString("CurrentGatewayFactory"); }
            set { UserSettings.set("CurrentGatewayFactory", value); }
        }

        public static string DumpErrorPath
        {
            get { return UserSettings.getString("DumpErrorPath"); }
            set { UserSettings.set("DumpErrorPath", value); }
        }

        public static string PagesLogPath
        {
            get { return UserSettings.getString("PagesLogPath"); }
            set { UserSettings.set("PagesLogPath", value); }
        }
        #endregion

        #region Application
        /// <summary>
        /// The boolean properties use getBoolean with no default argument, so an unset key yields
        /// whatever getBoolean returns for a missing entry.
        /// </summary>
        public static bool IsPreventToSleep
        {
            get { return UserSettings.getBoolean("IsPreventToSleep"); }
            set { UserSettings.set("IsPreventToSleep", value); }
        }

        public static bool IsDisableAlarmPopup
        {
            get { return UserSettings.getBoolean("IsDisableAlarmPopup"); }
            set { UserSettings.set("IsDisableAlarmPopup", value); }
        }

        public static bool IsLanExportEnabled
        {
            get { return UserSettings.getBoolean("IsLanExportEnabled"); }
            set { UserSettings.set("IsLanExportEnabled", value); }
        }

        public static bool IsLanExportBroadcast
        {
            get { return UserSettings.getBoolean("IsLanExportBroadcast"); }
            set { UserSettings.set("IsLanExportBroadcast", value); }
        }

        public static bool IsWatchdogDisabled
        {
            get { return UserSettings.getBoolean("IsWatchdogDisabled"); }
            set { UserSettings.set("IsWatchdogDisabled", value); }
        }

        #endregion

        #region General proxy

        /// <summary>
        /// IsUseCustomProxy and IsNoProxy are stored as separate keys, so nothing here stops both
        /// being true at once. Callers decide which one wins.
        /// </summary>
        public static bool IsUseCustomProxy
        {
            get { return UserSettings.getBoolean("IsUseCustomProxy"); }
            set { UserSettings.set("IsUseCustomProxy", value); }
        }

        public static bool IsNoProxy
        {
            get { return UserSettings.getBoolean("IsNoProxy"); }
            set { UserSettings.set("IsNoProxy", value); }
        }


        #endregion

        #region SMTP

        /// <summary>
        /// When this is on, the SMTPLogin and SMTPPassword values come into play. This class keeps
        /// them regardless of the flag.
        /// </summary>
        public static bool SMTPUseAuthentication
        {
            get { return UserSettings.getBoolean("SMTPUseAuthentication"); }
            set { UserSettings.set("SMTPUseAuthentication", value); }
        }

        /// <summary>
        /// SMTPUseSSLTLS and SMTPUseSSL are two independent keys. Both may be stored as true, and
        /// choosing between them is up to the sending code.
        /// </summary>
        public static bool SMTPUseSSLTLS
        {
            get { return UserSettings.getBoolean("SMTPUseSSLTLS"); }
            set { UserSettings.set("SMTPUseSSLTLS", value); }
        }

        public static bool SMTPUseSSL
        {
            get { return UserSettings.getBoolean("SMTPUseSSL"); }
            set { UserSettings.set("SMTPUseSSL", value); }
        }

        /// <summary>
        /// The delivery switches IsUseDirectSMTP and IsUseEMailWebService are separate booleans
        /// with no exclusivity enforced here.
        /// </summary>
        public static bool IsUseDirectSMTP
        {
            get { return UserSettings.getBoolean("IsUseDirectSMTP"); }
            set { UserSettings.set("IsUseDirectSMTP", value); }
        }

        public static bool IsUseEMailWebService
        {
            get { return UserSettings.getBoolean("IsUseEMailWebService"); }
            set { UserSettings.set("IsUseEMailWebService", value); }
        }
        #endregion


        #region SMS

        /// <summary>
        /// The three SMS provider switches are stored independently, so several may be true at
        /// once.
        /// </summary>
        public static bool IsUseSMSGlobal
        {
            get { return UserSettings.getBoolean("IsUseSMSGlobal"); }
            set { UserSettings.set("IsUseSMSGlobal", value); }
        }

        public static bool IsUseSMSExpress
        {
            get { return UserSettings.getBoolean("IsUseSMSExpress"); }
            set { UserSettings.set("IsUseSMSExpress", value); }
        }

        public static bool IsUseSMSWebService
        {
            get { return UserSettings.getBoolean("IsUseSMSWebService"); }
            set { UserSettings.set("IsUseSMSWebService", value); }
        }
        #endregion

        #region Loggers

        /// <summary>
        /// This is a boolean switch stored apart from the log path strings above.
        /// </summary>
        public static bool IsDumpAllMessages
        {
            get { return UserSettings.getBoolean("IsDumpAllMessages"); }
            set { UserSettings.set("IsDumpAllMessages", value); }
        }

        #endregion
        #region help helper

        public static bool IsHelpHelperEnabled
        {
            get { return UserSettings.getBoolean("IsHelpHelperEnabled"); }
            set { UserSettings.set("IsHelpHelperEnabled", value); }
        }

        #endregion

        #region Battery level

        public static bool IsShowBatteryState
        {
            get { return UserSettings.getBoolean("IsShowBatteryState"); }
            set { UserSettings.set("IsShowBatteryState", value); }
        }

        #endregion

        #region File export

        /// <summary>
        /// This path and the IsExportDownloadedFiles switch below are separate keys, so the flag
        /// can be true while the path is still empty.
        /// </summary>
        public static string ExportDownloadedFilesPath
        {
            get { return UserSettings.getString("ExportDownloadedFilesPath"); }
            set { UserSettings.set("ExportDownloadedFilesPath", value); }
        }

        public static bool IsExportDownloadedFiles
        {
            get { return UserSettings.getBoolean("IsExportDownloadedFiles"); }
            set { UserSettings.set("IsExportDownloadedFiles", value); }
        }

        #endregion

        #region Last sms settings

        /// <summary>
        /// This flag is grouped in the "Last sms settings" region but belongs with the proxy
        /// credential entries.
        /// </summary>
        public static bool IsUseCustomProxyCredentials
        {
            get { return UserSettings.getBoolean("IsUseCustomProxyCredentials"); }
            set { UserSettings.set("IsUseCustomProxyCredentials", value); }
        }

        /// <summary>
        /// LastPhone1 to LastPhone3 are three fixed slots with distinct keys. Keeping a longer
        /// history would need new keys, since there is no list form.
        /// </summary>
        public static string LastPhone1
        {
            get { return UserSettings.getString("LastPhone1"); }
            set { UserSettings.set("LastPhone1", value); }
        }

        /// <summary>
        /// This port, like the LAN export target beside it, is kept as a string and paired with the
        /// IsLanExportEnabled and IsLanExportBroadcast flags.
        /// </summary>
        public static string LanExportTargetPort
        {
            get { return UserSettings.getString("LanExportTargetPort"); }
            set { UserSettings.set("LanExportTargetPort", value); }
        }

        public static string LanExportTarget
        {
            get { return UserSettings.getString("LanExportTarget"); }
            set { UserSettings.set("LanExportTarget", value); }
        }

        public static string LastPhone2
        {
            get { return UserSettings.getString("LastPhone2"); }
            set { UserSettings.set("LastPhone2", value); }
        }

        public static string LastPhone3
        {
            get { return UserSettings.getString("LastPhone3"); }
            set { UserSettings.set("LastPhone3", value); }
        }

        /// <summary>
        /// The email slots mirror the phone slots: three fixed keys, each read and written
        /// independently.
        /// </summary>
        public static string LastEmail1
        {
            get { return UserSettings.getString("LastEmail1"); }
            set { UserSettings.set("LastEmail1", value); }
        }

        public static string LastEmail2
        {
            get { return UserSettings.getString("LastEmail2"); }
            set { UserSettings.set("LastEmail2", value); }

        }

        /// <summary>
        /// This is the last of the fixed slots. Writing it does not shift LastEmail1 or LastEmail2,
        /// so any rotation between the slots must be done by the caller.
        /// </summary>
        public static string LastEmail3
        {
            get { return UserSettings.getString("LastEmail3"); }
            set { UserSettings.set("LastEmail3", value); }
        }
        #endregion
    }

}
