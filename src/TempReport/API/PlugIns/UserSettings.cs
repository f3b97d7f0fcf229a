/*
 * Reads and writes named string values under one HKEY_CURRENT_USER subkey, opening a new key
 * handle for every call. The boolean and DateTime overloads only turn their value into text and
 * back on top of the string pair. With passwordProtection the text is UTF-8 encoded, encrypted
 * with DPAPI for the current user and stored as Base64, so getString must be given the same flag
 * to read it back.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TempReport.API.PlugIns
{
    /// <summary>
    /// User preferences in the registry under HKEY_CURRENT_USER, beside the RFComm keys; a
    /// protected value is kept encrypted for the current user.
    /// </summary>
    public static class UserSettings
    {
        private const string RegistryKey = "Software\\Temperature Technology\\RFComm\\Settings";

        static RegistryKey Open()
        {
            // CreateSubKey also creates the key when it does not exist yet, so reads on a new
            // machine find an empty key rather than failing.
            return Registry.CurrentUser.CreateSubKey(RegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
        }

        public static string getString(string name, bool passwordProtection = false)
        {
            string value;
            using (var key = Open()) value = key.GetValue(name) as string;
            if (value == null || !passwordProtection) return value;
            try
            {
                // The reverse of set: Base64 to bytes, DPAPI decryption for the current user, then
                // UTF-8.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
                // Any failure, such as text that is not Base64 or was encrypted by another user,
                // gives null, the same as a missing value.
                return null;
            }
        }

        public static void set(string name, string value, bool passwordProtection = false)
        {
            using (var key = Open())
            {
                if (value == null)
                {
                    // A null value deletes the entry; false means no exception when it is already
                    // absent.
                    key.DeleteValue(name, false);
                    return;
                }
                if (passwordProtection)
                    value = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
                key.SetValue(name, value);
            }
        }

        public static bool getBoolean(string name)
        {
            bool value;
            // A missing or unparsable value gives false.
            return bool.TryParse(getString(name), out value) && value;
        }

        public static void set(string name, bool value)
        {
            set(name, value.ToString());
        }

        public static DateTime getDateTime(string name, DateTime defaultValue)
        {
            long value;
            // The value is the long from DateTime.ToBinary in invariant digits; anything else
            // gives defaultValue.
            if (long.TryParse(getString(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return DateTime.FromBinary(value);
            return defaultValue;
        }

        public static void set(string name, DateTime value)
        {
            set(name, value.ToBinary().ToString(CultureInfo.InvariantCulture));
        }
    }
}
