/*
 * Derives the licence domain from a key file and manages per-device access passwords stored under
 * the current user's registry. Domain reads the third line of t-tecw.key, hashes it and caches the
 * result; any failure switches the class into no-licence mode, which CheckLicenceKey reports.
 * addPassword writes encrypted password records under the Passwords key, with one subkey per
 * device and one per ID, and getPasswords reads them back. Permissions and security timestamps sit
 * beside each record and are read or written on every property access. GetAccessFor checks stored
 * logger passwords first, then falls back to a built domain password.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZenlaVo.Lib;
using TempReport.API;
using Classes;

namespace TempReportCore
{
    public static class AccessControl
    {
        /// <summary>
        /// Set by Domain when loading fails. Once it is true, Domain returns NoLicenceDomain
        /// without reading the key file again.
        /// </summary>
        public static bool IsNoLicenceKey = false;

        /// <summary>
        /// Reading Domain forces the key-file load, which sets IsNoLicenceKey. The result is
        /// therefore true when no usable key was found and false when a domain was derived.
        /// </summary>
        public static bool CheckLicenceKey()
        {
            uint domain = Domain;
            return IsNoLicenceKey;
        }

        /// <summary>
        /// Cached domain. Both 0 and uint.MaxValue mean the domain has not been computed yet, so a
        /// derived domain is never allowed to take either value.
        /// </summary>
        public static uint _Domain = uint.MaxValue;

        public static uint NoLicenceDomain = uint.MaxValue;

        public static uint Domain
        {
            get
            {
                if (IsNoLicenceKey)
                    return NoLicenceDomain;

                // A cached valid value skips the file read on every later call.
                if (_Domain != 0 && _Domain != uint.MaxValue)
                    return _Domain;

                try
                {

                    // Any exception, such as a missing file or a key with fewer than three lines,
                    // lands in the catch below and switches the class to no-licence mode.
                    string[] lines = File.ReadAllLines(Path.Combine(Utilities.getViewerPath(), "t-tecw.key"));
                    if (lines.Length < 3) throw new Exception("Wrong key");
                    string pepper = "2108fh24uwe324iuh20";
                    // Only the third line, trimmed, is hashed. If the hash hits 0 or
                    // uint.MaxValue, the pepper gets one more "1" and the hash is recomputed until
                    // a usable value comes out.
                    while (_Domain == 0 || _Domain == uint.MaxValue)
                    {
                        _Domain = Utilities.CalculateMD5HashUInt(lines[2].Trim() + pepper);
                        pepper += "1";
                    }

                    IsNoLicenceKey = false;

                }
                catch (Exception ex)
                {
                    IsNoLicenceKey = true;
                    return NoLicenceDomain;
                }
                return _Domain;

            }
        }

        /// <summary>
        /// Default access is permission to change alarm settings, which GetAccessFor always grants
        /// through the domain password.
        /// </summary>
        public static Password GetDefaultAccess(uint serialNumber)
        {
            return GetAccessFor(TempReport.API.Permissions.ChangeAlarmSettings, serialNumber);
        }

        /// <summary>
        /// Returns the first stored logger password for this serial whose registry permissions
        /// share any bit with the requested ones. Otherwise it returns the domain password: always
        /// for ChangeAlarmSettings, and for other permissions only when the domain's own entry
        /// under the Domains key has a matching bit. If neither applies it returns null. With
        /// permission None no bit can match, so the result is null.
        /// </summary>
        public static Password GetAccessFor(TempReport.API.Permissions permission, uint serialNumber)
        {
            foreach (var p in getPasswords(ItemType.Logger, serialNumber))
            {
                if ((p.permissions & permission) != TempReport.API.Permissions.None)
                {
                    return p;
                }
            }
            // Built from Domain, so in no-licence mode this is the NoLicenceDomain password.
            var d = getDomainAccess(ItemType.Logger, serialNumber, Domain);
            if (permission == TempReport.API.Permissions.ChangeAlarmSettings) return d;//allow operation if default password
            if ((d.permissions & permission) == TempReport.API.Permissions.None)
            {
                return null;
            }
            return d;
        }


        /// <summary>
        /// The Password constructor replaces ID 0 with the domain value, so this access lives under
        /// the Domains key as type letter, serial and then the domain.
        /// </summary>
        public static Password getDomainAccess(ItemType itemType, uint serialNumber, uint domain)
        {
            return new Password(Classes.DomPass.Domain, 0, serialNumber, itemType, "", domain, false);
        }

        #region local RF Password implementation (HKEY_CURRENT_USER registry)

        /// <summary>
        /// In-memory view of one access entry. Only the identity fields are held here; permissions
        /// and SecurityTimeStamp go straight to the registry on each get or set.
        /// </summary>
        public class Password
        {
            public long ID { get; set; }
            public uint serialNumber { get; set; }
            public ItemType itemType { get; set; }
            public string description { get; set; }
            public uint passwordHash { get; set; }
            public bool IsMaster { get; set; }
            public DomPass DomPass { get; set; }
            /// <summary>
            /// The path is the Passwords or Domains key, then B for base stations or L for every
            /// other type, then the serial, a backslash and the ID, for example L1234\5.
            /// CreateSubKey creates the key when it is missing, so even a read leaves an empty key
            /// behind. A missing value reads as ChangeAlarmSettings; a stored value is the enum's
            /// integer as decimal text.
            /// </summary>
            public TempReport.API.Permissions permissions
            {
                get
                {
                    TempReport.API.Permissions retVal = TempReport.API.Permissions.ChangeAlarmSettings;
                    string path = Const.PasswordsRegistryKey;
                    if (DomPass == DomPass.Domain)
                        path = Const.DomainsRegistryKey;

                    path = path + string.Format("{0}{1}\\{2}", itemType == AccessControl.ItemType.BaseStation ? "B" : "L", this.serialNumber, ID);

                    using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {

                        var mypermString = key.GetValue("Permissions");
                        if (mypermString != null)
                        {
                            retVal = (TempReport.API.Permissions)Int32.Parse((string)mypermString);
                        }
                    }

                    return retVal;
                }
                set
                {
                    string path = Const.PasswordsRegistryKey;

                    if (DomPass == DomPass.Domain)
                        path = Const.DomainsRegistryKey;

                    path = path + string.Format("{0}{1}\\{2}", itemType == AccessControl.ItemType.BaseStation ? "B" : "L", this.serialNumber, ID);
                    using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        key.SetValue("Permissions", ((int)value).ToString());
                    }
                }
            }

            /// <summary>
            /// For domain entries the ID becomes the hash, which is the domain, so each domain gets
            /// its own subkey. A master entry writes Permissions.All to the registry during
            /// construction, so every load of a master password, as in getPasswords, rewrites that
            /// value.
            /// </summary>
            public Password(DomPass DomPass, long ID, uint serialNumber, ItemType type, string description, uint passwordHash, bool IsMaster)
            {
                this.ID = ID;

                if (DomPass == DomPass.Domain)
                    this.ID = passwordHash;

                this.serialNumber = serialNumber;
                this.itemType = type;
                this.description = description;
                this.passwordHash = passwordHash;
                this.DomPass = DomPass;
                this.IsMaster = IsMaster;

                if (IsMaster == true)
                    this.permissions = TempReport.API.Permissions.All;
            }

            /// <summary>
            /// Wraps the text in a fixed prefix and suffix before the MD5-to-uint hash, so a given
            /// password always yields the same hash that addPassword stores.
            /// </summary>
            public static uint GenerateHash(string password)
            {
                password = "98s9dg87" + password + "m23jug98";
                return Utilities.CalculateMD5HashUInt(password);
            }

            /// <summary>
            /// Stored as DateTime.ToBinary text. A missing value or "0" reads back as null, and
            /// setting null writes "0".
            /// </summary>
            public DateTime? SecurityTimeStamp
            {

                get
                {
                    DateTime? myVal = new DateTime?();

                    string path = Const.PasswordsRegistryKey;
                    if (DomPass == DomPass.Domain)
                        path = Const.DomainsRegistryKey;

                    path = path + string.Format("{0}{1}\\{2}", itemType == AccessControl.ItemType.BaseStation ? "B" : "L", this.serialNumber, ID);


                    using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        var timestampString = key.GetValue("SecurityTimeStamp");

                        if (timestampString != null)
                        {
                            long l = long.Parse((string)timestampString);
                            if (l != 0)
                            {
                                myVal = new DateTime?(DateTime.FromBinary(l));
                            }
                        }
                    }

                    return myVal;


                }
                set
                {
                    string path = Const.PasswordsRegistryKey;

                    if (DomPass == DomPass.Domain)
                        path = Const.DomainsRegistryKey;

                    path = path + string.Format("{0}{1}\\{2}", itemType == AccessControl.ItemType.BaseStation ? "B" : "L", this.serialNumber, ID);

                    using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        if (!value.HasValue)
                            key.SetValue("SecurityTimeStamp", "0");
                        else
                            key.SetValue("SecurityTimeStamp", value.Value.ToBinary().ToString());
                    }
                }
            }
        }


        /// <summary>
        /// Shared generator for the random lead-in characters that addPassword puts in front of
        /// each encrypted record.
        /// </summary>
        private static Random rnd = new Random();
        #endregion


        /// <summary>
        /// Filters the full list, so each call rereads and decrypts every stored password.
        /// </summary>
        public static List<Password> getPasswords(ItemType itemType, uint serialNumber)
        {
            List<Password> ret = new List<Password>();
            foreach (Password p in getPasswords())
            {
                if (p.itemType == itemType && p.serialNumber == serialNumber)
                    ret.Add(p);
            }
            return ret;
        }


        /// <summary>
        /// Walks Passwords\&lt;device&gt;\&lt;ID&gt;; each ID subkey holds Password, Description
        /// and IsMaster as string values. A missing Passwords key gives an empty list. Only the
        /// Passwords key is read, so domain entries never appear here.
        /// </summary>
        public static List<Password> getPasswords()
        {
            var ret = new List<Password>();

            #region local RF Password implementation (HKEY_CURRENT_USER registry)

            using (var pk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Const.PasswordsRegistryKey))
            {
                if (pk != null)
                {
                    foreach (var hp in pk.GetSubKeyNames())
                    {
                        using (var hk = pk.OpenSubKey(hp))
                        {
                            foreach (var p in hk.GetSubKeyNames())
                            {
                                using (var sk = hk.OpenSubKey(p))
                                {
                                    Int64 ID = Int64.Parse(p);
                                    string passwordString = (string)sk.GetValue("Password");
                                    string description = (string)sk.GetValue("Description");
                                    string isMasterString = (string)sk.GetValue("IsMaster");
                                    if (isMasterString == null)
                                        isMasterString = "false";


                                    // Records that decrypt to null are skipped.
                                    string decryptedString = Utilities.Decrypt(Const.AccesControlDesKey, passwordString);

                                    if (decryptedString != null)
                                    {
                                        // The decrypted layout is eight random characters, a type
                                        // letter, an eight-digit serial and the decimal hash. For
                                        // "aB3dE5fGL00001234987654", dropping eight characters
                                        // leaves "L00001234987654". From that, 'L' gives Logger,
                                        // "00001234" gives serial 1234 and "987654" gives the
                                        // hash.
                                        decryptedString = decryptedString.Substring(8);

                                        ItemType itemType;

                                        switch (decryptedString[0])
                                        {
                                            default:
                                                itemType = ItemType.Unknown;
                                                break;
                                            case 'B':
                                                itemType = ItemType.BaseStation;
                                                break;
                                            case 'L':
                                                itemType = ItemType.Logger;
                                                break;
                                            case 'S':
                                                itemType = ItemType.Software;
                                                break;
                                        }
                                        uint serialNumber = UInt32.Parse(decryptedString.Substring(1, 8));
                                        uint password = UInt32.Parse(decryptedString.Substring(9));
                                        // IsMaster is compared case-insensitively; a missing value
                                        // was already treated as false above.
                                        ret.Add(new Password(DomPass.Password, ID, serialNumber, itemType, description, password, isMasterString.ToUpper() == "TRUE"));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            #endregion

            return ret;

        }


        /// <summary>
        /// For a logger, first sets the node's SecurityTimestampBatch to null. It then opens every
        /// device subkey of Passwords as writable and deletes any subkey named after this ID.
        /// Entries under Domains are not touched.
        /// </summary>
        public static void deletePassword(Password passwordToDelete)
        {
            if (passwordToDelete.itemType == ItemType.Logger)
            {
                new RFNode(passwordToDelete.serialNumber).SecurityTimestampBatch = null;
            }
            #region local RF Password implementation (HKEY_CURRENT_USER registry)



            using (var pk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Const.PasswordsRegistryKey))
            {
                foreach (var hp in pk.GetSubKeyNames())
                {
                    using (var hk = pk.OpenSubKey(hp, true))
                    {

                        foreach (var p in hk.GetSubKeyNames())
                        {
                            if (p == passwordToDelete.ID.ToString())
                                hk.DeleteSubKey(p);
                        }
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Hashes the plain password with GenerateHash and stores it through the uint overload.
        /// </summary>
        public static void addPassword(uint serialNumber, ItemType type, string description, string password, bool isMaster)
        {
            addPassword(serialNumber, type, description, Password.GenerateHash(password), isMaster);
        }

        public static void addPassword(uint serialNumber, ItemType type, string description, uint password, bool isMaster)
        {
            // The ID is the current UTC time in DateTime.ToBinary form, and it becomes the
            // registry subkey name.
            long ID = DateTime.UtcNow.ToBinary();
            // For a master entry, this constructor already writes Permissions.All under the new
            // key.
            Password p = new Password(Classes.DomPass.Password, ID, serialNumber, type, description, password, isMaster);


            // These are the letters getPasswords maps back to ItemType; U comes back as Unknown
            // through its default case.
            string t = "";
            switch (type)
            {
                case ItemType.BaseStation:
                    t = "B";
                    break;
                case ItemType.Logger:
                    t = "L";
                    break;
                case ItemType.Software:
                    t = "S";
                    break;
                default:
                    t = "U";
                    break;
            }

            const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
            {
                #region local RF Password implementation (HKEY_CURRENT_USER registry)


                // The key name holds the serial without padding, while the encrypted record pads
                // it to eight digits with D8.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Const.PasswordsRegistryKey +
                    string.Format("{0}{1}\\{2}",
                    t,
                    serialNumber,
                    ID)))
                {
                    // Gives each record a random eight-character lead-in, which getPasswords
                    // throws away by skipping eight characters.
                    string randomString = "";
                    while (randomString.Length < 8)
                    {
                        randomString += chars[rnd.Next(chars.Length - 1)];
                    }
                    string stringToEncode = String.Format("{0}{1}{2}{3}", randomString, t, serialNumber.ToString("D8"), p.passwordHash);
                    string e = Utilities.Encrypt(Const.AccesControlDesKey, stringToEncode);
                    key.SetValue("Password", e, Microsoft.Win32.RegistryValueKind.String);
                    key.SetValue("Description", description, Microsoft.Win32.RegistryValueKind.String);
                    key.SetValue("IsMaster", isMaster ? "true" : "false", Microsoft.Win32.RegistryValueKind.String);
                }


                #endregion
            }
            // As in deletePassword, the node's SecurityTimestampBatch is set to null, but here it
            // happens for every item type.
            new RFNode(serialNumber).SecurityTimestampBatch = null;


        }

        /// <summary>
        /// Matches the letters used in registry key names and encrypted records: L for Logger, B
        /// for BaseStation, S for Software and U for Unknown.
        /// </summary>
        public enum ItemType
        {
            Logger = 0,
            BaseStation = 1,
            Software = 2,
            Unknown = 3
        }
    }
}
