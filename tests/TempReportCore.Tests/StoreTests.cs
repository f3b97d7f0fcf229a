/*
 * Tests the stores that write to the current user's registry and to the Database JSON file. They
 * cover settings, access control by password and domain, admin keys, the node list, registered log
 * pages, the MQTT export mark and the client profile. Each test wraps its work in a Sandbox, so
 * the file and any new keys are put back afterwards. Several tests create the same node serial, so
 * each relies on its Sandbox to remove it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TempReport.API;
using TempReport.API.PlugIns;
using Xunit;

namespace TempReportCore.Tests
{
    public class StoreTests
    {
        public const string SettingsKey = "Software\\Temperature Technology\\RFComm\\Settings";
        /// <summary>
        /// Per-node registry keys are named by appending "L" and this serial.
        /// </summary>
        const uint Node = 4100001;

        [Fact]
        public void SettingsRoundTripAndKeepPasswordsProtected()
        {
            using (new Sandbox(SettingsKey))
            {
                string[] names = { "SMTPHost", "SMTPPassword", "MQTTPassword", "IsShowBatteryState", "LastCloudPagesSync" };
                // The raw strings are read first because Sandbox does not restore values in a key
                // that already exists. The finally block writes them back.
                string[] stored = Array.ConvertAll(names, n => UserSettings.getString(n));
                bool battery = Settings.IsShowBatteryState;
                try
                {
                    Settings.SMTPHost = "mail.example";
                    Settings.IsShowBatteryState = !battery;
                    Settings.SMTPPassword = "s3cret";
                    Settings.MQTTPassword = "br0ker";
                    // A null raw value must read back as 1 Jan 2001.
                    UserSettings.set("LastCloudPagesSync", (string)null);
                    Assert.Equal("mail.example", Settings.SMTPHost);
                    Assert.Equal(!battery, Settings.IsShowBatteryState);
                    Assert.Equal(new DateTime(2001, 1, 1), Settings.LastCloudPagesSync);
                    Assert.Equal("s3cret", Settings.SMTPPassword);
                    Assert.Equal("br0ker", Settings.MQTTPassword);
                    // The raw registry strings must not contain the plain passwords, even though
                    // the properties return them unchanged.
                    using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey))
                    {
                        Assert.DoesNotContain("s3cret", (string)key.GetValue("SMTPPassword"));
                        Assert.DoesNotContain("br0ker", (string)key.GetValue("MQTTPassword"));
                    }
                    var when = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
                    Settings.LastCloudPagesSync = when;
                    Assert.Equal(when, Settings.LastCloudPagesSync);
                }
                finally
                {
                    for (int i = 0; i < names.Length; i++) UserSettings.set(names[i], stored[i]);
                }
            }
        }

        [Fact]
        public void PasswordsGiveAccessBeforeTheDomain()
        {
            using (new Sandbox(Const.PasswordsRegistryKey + "L" + Node, Const.DomainsRegistryKey + "L" + Node))
            {
                var other = (Permissions)2;
                // With no password stored, ChangeAlarmSettings is granted through the domain,
                // while permission 2 yields no access at all.
                var domain = AccessControl.GetAccessFor(Permissions.ChangeAlarmSettings, Node);
                Assert.Equal(Classes.DomPass.Domain, domain.DomPass);
                Assert.Null(AccessControl.GetAccessFor(other, Node));

                // Once a password is stored, the access for ChangeAlarmSettings carries that
                // password's ID, so passwords are checked before the domain. Permission 2 is still
                // refused.
                AccessControl.addPassword(Node, AccessControl.ItemType.Logger, "night shift", "secret", false);
                var password = AccessControl.getPasswords(AccessControl.ItemType.Logger, Node).Single();
                Assert.Equal("night shift", password.description);
                Assert.Equal(AccessControl.Password.GenerateHash("secret"), password.passwordHash);
                Assert.Null(AccessControl.GetAccessFor(other, Node));
                Assert.Equal(password.ID, AccessControl.GetAccessFor(Permissions.ChangeAlarmSettings, Node).ID);

                // The test expects GetAccessFor to see these changes to the object that
                // getPasswords returned, with no save call in between.
                password.permissions = Permissions.ChangeAlarmSettings | other;
                var stamp = new DateTime(2026, 2, 3, 4, 5, 6);
                password.SecurityTimeStamp = stamp;
                var again = AccessControl.GetAccessFor(other, Node);
                Assert.Equal(password.ID, again.ID);
                Assert.Equal(stamp, again.SecurityTimeStamp);

                AccessControl.deletePassword(password);
                Assert.Empty(AccessControl.getPasswords(AccessControl.ItemType.Logger, Node));
                // After the password is deleted, the default access falls back to the domain.
                Assert.Equal(Classes.DomPass.Domain, AccessControl.GetDefaultAccess(Node).DomPass);
            }
        }

        [Fact]
        public void WithoutALicenceFileTheDomainIsTheNoLicenceOne()
        {
            // Holds only when no licence file is present for the user running the tests.
            Assert.Equal(AccessControl.NoLicenceDomain, AccessControl.Domain);
            Assert.True(AccessControl.CheckLicenceKey());
        }

        [Fact]
        public void ASoftwarePasswordWithAnAdminHashTurnsItsFlagOn()
        {
            using (new Sandbox(Const.PasswordsRegistryKey + "S0"))
            {
                Assert.False(AdminKeys.IsCalibrationMenuEnabled);
                // Adding a software password with this hash turns the calibration flag on, leaves
                // the engineer flag off, and deleting it turns calibration off again. So the flags
                // follow the stored software passwords.
                AccessControl.addPassword(0, AccessControl.ItemType.Software, "calibration", 0x35283716u, false);
                Assert.True(AdminKeys.IsCalibrationMenuEnabled);
                Assert.False(AdminKeys.IsEngineerMenuEnabled);
                Assert.Equal("Logger Calibration Access", AdminKeys.GetKeyDescription(0x35283716));
                Assert.Equal("Unknown", AdminKeys.GetKeyDescription(1));
                AccessControl.deletePassword(AccessControl.getPasswords(AccessControl.ItemType.Software, 0).Single());
                Assert.False(AdminKeys.IsCalibrationMenuEnabled);
            }
        }

        [Fact]
        public void NodesAreAddedListedAndKeepTheirValues()
        {
            // With no registry keys given, only the Database file is kept and restored.
            using (new Sandbox())
            {
                var list = new NodeList();
                bool wasEmpty = list.IsEmpty();
                // AddNode changes the store, but an existing list sees the node only after
                // Refresh.
                TempReportCore.AddNode(Node);
                Assert.False(list.isInTheList(Node));
                list.Refresh();
                Assert.True(list.isInTheList(Node));
                Assert.False(list.IsEmpty());
                // Get returns the same instance on each call for the same node.
                Assert.Same(list.Get(Node), list.Get(Node));

                var mission = new DateTime(2026, 5, 6, 7, 8, 9);
                // The values are set on a separate RFNode and then read through a fresh NodeList,
                // so each setter must write through to storage.
                var values = new RFNode(Node);
                values.Location = "Cold room";
                values.MissionTimeStamp = mission;
                values.LowBatteryState = -20;
                var node = new NodeList().Get(Node);
                Assert.Equal("Cold room", node.Location);
                Assert.Equal(mission, node.MissionTimeStamp);
                Assert.Equal(-20, node.LowBatteryState);

                TempReportCore.RemoveNode(Node);
                list.Refresh();
                Assert.False(list.isInTheList(Node));
                // The store may already hold other nodes, so emptiness is compared with its state
                // at the start rather than assumed.
                Assert.Equal(wasEmpty, list.IsEmpty());
            }
        }

        static string Stored(DateTime utc)
        {
            // The last measurement is stored as local time with day first; a UTC time is converted
            // before formatting, so the expected string depends on the machine's time zone.
            return utc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }

        [Fact]
        public void RegisteredPagesAreStoredAndMoveLastMeasurementOnlyForward()
        {
            using (new Sandbox())
            {
                var later = new DateTime(2026, 1, 1, 0, 10, 0, DateTimeKind.Utc);
                DataLogHistory.RegisterPage(Node, "log1", 7, Pages.LastMeasurementPage(later));
                JObject stored = JObject.Parse(File.ReadAllText(Database.FilePath));
                // The page is kept under Pages with the key node/log/page, for example
                // "4100001/log1/7", and the JSON value is cast back to the same bytes.
                Assert.Equal(Pages.LastMeasurementPage(later), (byte[])stored["Pages"][Node + "/log1/7"]);
                Assert.Equal(Stored(later), Database.getLogsParameter(Node, "log1", "LastMeasurement"));

                // A page with an earlier last measurement leaves the stored time unchanged, while
                // a later one moves it forward.
                DataLogHistory.RegisterPage(Node, "log1", 6, Pages.LastMeasurementPage(later.AddHours(-1)));
                Assert.Equal(Stored(later), Database.getLogsParameter(Node, "log1", "LastMeasurement"));
                DataLogHistory.RegisterPage(Node, "log1", 8, Pages.LastMeasurementPage(later.AddHours(1)));
                Assert.Equal(Stored(later.AddHours(1)), Database.getLogsParameter(Node, "log1", "LastMeasurement"));
            }
        }

        [Fact]
        public void TheMqttExportMarkMovesOnlyForward()
        {
            using (new Sandbox())
            {
                MQTTExport.RegisterPage(Node, "log1", 3, Pages.Page(1, Pages.Plain(Sensor.Sensor1, 1215), Pages.Run(Sensor.Sensor1, 1215, 4)));
                // One plain value followed by a run with count 4 must give the mark 5.
                Assert.Equal(5, Database.getLogPageExportedValue("MQTT", Node, "log1", 3));
                MQTTExport.RegisterPage(Node, "log1", 3, Pages.Page(1, Pages.Plain(Sensor.Sensor1, 1215)));
                // Registering the same page again with fewer values does not lower the mark. A
                // page never registered reads as 0.
                Assert.Equal(5, Database.getLogPageExportedValue("MQTT", Node, "log1", 3));
                Assert.Equal(0, Database.getLogPageExportedValue("MQTT", Node, "log1", 4));
            }
        }

        [Fact]
        public void ClientProfileLoadsTheDirectUpdatesItStored()
        {
            using (new Sandbox())
            {
                TempReportCore.AddNode(Node);
                var profile = new ClientProfile();
                profile.LoadValues();
                profile.SetLastDirectUpdate(Node, new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                var loaded = new ClientProfile();
                loaded.LoadValues();
                // LastUpdates holds the time as a count of seconds from 1 Jan 2001. A second
                // profile that loads its values sees the stored count, so the value is written out
                // and not only kept in memory.
                Assert.Equal(788918400, loaded.LastUpdates[Node]);
                Assert.Equal(profile.LastUpdates, loaded.LastUpdates);
            }
        }
    }
}
