/*
 * Keeps the Database file and, for each given registry key under the current user, whether it
 * existed, and sets the host DES key before any test code runs. Dispose puts the file back as it
 * was, or deletes it if there was none, and deletes only keys that were absent at the start;
 * values inside keys that already existed are not restored.
 */
using System;
using System.IO;
using Microsoft.Win32;
using TempReport.API.PlugIns;
using TempReportCore;

namespace TempReportCore.Tests
{
    /// <summary>
    /// Keeps the Database file and the given registry keys under HKEY_CURRENT_USER as they were
    /// found, and sets the host's DES key.
    /// </summary>
    public sealed class Sandbox : IDisposable
    {
        public static readonly byte[] HostKey = { 0x3A, 0x5C, 0x7E, 0x91, 0xB2, 0xD4, 0xE6, 0x08 };

        readonly byte[] database;
        readonly string[] registryKeys;
        readonly bool[] existed;

        public Sandbox(params string[] registryKeys)
        {
            Const.AccesControlDesKey = HostKey;
            database = File.Exists(Database.FilePath) ? File.ReadAllBytes(Database.FilePath) : null;
            this.registryKeys = registryKeys;
            // Each key is opened only to check that it exists, then closed at once by the using
            // block.
            existed = Array.ConvertAll(registryKeys, k => { using (var key = Registry.CurrentUser.OpenSubKey(k)) return key != null; });
        }

        public void Dispose()
        {
            if (database == null) File.Delete(Database.FilePath);
            else File.WriteAllBytes(Database.FilePath, database);
            for (int i = 0; i < registryKeys.Length; i++)
                if (!existed[i]) Registry.CurrentUser.DeleteSubKeyTree(registryKeys[i], false);
        }
    }
}
