using Microsoft.Win32;

namespace TempReportCore
{
    public static class Const
    {
        public const int DEFAULT_WAKEUP_INTERVAL_SECS = 4;

        /// <summary>
        /// Both keys end with a backslash because callers append the item letter and serial
        /// directly.
        /// </summary>
        public const string DomainsRegistryKey = "Software\\Temperature Technology\\RFComm\\Domains\\";
        public const string PasswordsRegistryKey = "Software\\Temperature Technology\\RFComm\\Passwords\\";

        /// <summary>
        /// Eight-byte key for Utilities.Encrypt and Decrypt. Changing it leaves existing entries
        /// undecryptable, and getPasswords then skips them.
        /// </summary>
        public static byte[] AccesControlDesKey = { 0, 0, 0, 0, 0, 0, 0, 0 };


        /// <summary>
        /// The default folder of the T-TEC installation
        /// </summary>
        public const string DEFAULT_ZENLAVO_FOLDER = @"C:\T-TECW\";

        /// <summary>
        /// The Hive within the Registry used to look for the initial install path
        /// </summary>
        public const Microsoft.Win32.RegistryHive ZENLAVO_INSTALLATION_KEY1 = Microsoft.Win32.RegistryHive.LocalMachine;

        /// <summary>
        /// The subkey used to look for the initial install path
        /// </summary>
        public const string ZENLAVO_INSTALLATION_KEY2 = @"SOFTWARE\Temperature Technology\T-TECW";

        /// <summary>
        /// The value to retreive initially
        /// </summary>
        public const string ZENLAVO_INSTALLATION_KEY3 = "InstallPath";
    }
}
