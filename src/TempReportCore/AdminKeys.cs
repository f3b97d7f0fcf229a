/*
 * Recognises fixed software-level password hashes that unlock engineering and service features.
 * GetKeyDescription turns such a hash into a readable label. Each Is...Enabled property checks
 * whether a stored password of type Software with serial 0 carries the matching hash. The
 * properties rebuild and decrypt the whole password list from the registry on every read, so a
 * password added or deleted through AccessControl counts at the next check.
 */
using System;
using TempReport.API;

namespace TempReportCore
{
    public class AdminKeys
    {

        /// <summary>
        /// Compares against the same constants that the Is...Enabled properties test. Any other
        /// hash, including ordinary user passwords, returns "Unknown".
        /// </summary>
        public static string GetKeyDescription(uint passwordHash)
        {
            if (passwordHash == 0x12345678)
            {
                return "Engineering Menu Access";
            }
            else if (passwordHash == 0x35283716)
            {
                return "Logger Calibration Access";
            }
            else if (passwordHash == 0x839F3CA2)
            {
                return "Assign Serial Access";
            }
            else if (passwordHash == 0x21436587)
            {
                return "Direct SMTP functionality";
            }
            else if (passwordHash == 0x1AB564DB)
            {
                return "Unimplemented features";
            }
            else if (passwordHash == 0xABCDEFED)
            {
                return "Reflash Firmware Access";
            }
            else if (passwordHash == 0xB7FAAF87)
            {
                return "Prepare Firmware Access";
            }
            else if (passwordHash == 0xC8A3E8E1)
            {
                return "View Action Logs Access";
            }
            return "Unknown";
        }


        /// <summary>
        /// True as soon as any Software entry for serial 0 has the matching hash; the entry's
        /// description and IsMaster flag play no part. The properties below follow the same
        /// pattern, each with its own constant.
        /// </summary>
        public static bool IsUnimplementedFeaturesEnabled
        {
            get
            {
                foreach (var p in AccessControl.getPasswords(AccessControl.ItemType.Software, 0))
                {
                    if (p.passwordHash == 0x1AB564DB)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Uses the hash that GetKeyDescription labels as Engineering Menu Access.
        /// </summary>
        public static bool IsEngineerMenuEnabled
        {
            get
            {
                foreach (var p in AccessControl.getPasswords(AccessControl.ItemType.Software, 0))
                {
                    if (p.passwordHash == 0x12345678)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Uses the hash labelled Direct SMTP functionality.
        /// </summary>
        public static bool IsDirectSMTPEnabled
        {
            get
            {
                foreach (var p in AccessControl.getPasswords(AccessControl.ItemType.Software, 0))
                {
                    if (p.passwordHash == 0x21436587)
                        return true;
                }
                return false;
            }
        }

        public static bool IsCalibrationMenuEnabled
        {
            get
            {
                foreach (var p in AccessControl.getPasswords(AccessControl.ItemType.Software, 0))
                {
                    if (p.passwordHash == 0x35283716)
                        return true;
                }
                return false;
            }
        }

        public static bool IsAssignSerialMenuEnabled
        {
            get
            {
                foreach (var p in AccessControl.getPasswords(AccessControl.ItemType.Software, 0))
                {
                    if (p.passwordHash == 0x839F3CA2)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Uses the hash labelled Reflash Firmware Access.
        /// </summary>
        public static bool IsReflashFirmwareMenuEnabled
        {
            get
            {
                foreach (var p in AccessControl.getPasswords(AccessControl.ItemType.Software, 0))
                {
                    if (p.passwordHash == 0xABCDEFED)
                        return true;
                }
                return false;
            }
        }

        public static bool IsPrepareFirmwareMenuEnabled
        {
            get
            {
                foreach (var p in AccessControl.getPasswords(AccessControl.ItemType.Software, 0))
                {
                    if (p.passwordHash == 0xB7FAAF87)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Uses the hash labelled View Action Logs Access, the last constant GetKeyDescription
        /// checks.
        /// </summary>
        public static bool IsViewActionLogsMenuEnabled
        {
            get
            {
                foreach (var p in AccessControl.getPasswords(AccessControl.ItemType.Software, 0))
                {
                    if (p.passwordHash == 0xC8A3E8E1)
                        return true;
                }
                return false;
            }
        }



    }
}
