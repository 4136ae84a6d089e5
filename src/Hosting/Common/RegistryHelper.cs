using System;
using System.IO;
using Microsoft.Win32;

namespace Ixdalin.Ace.Hosting.Common
{
    /// <summary>
    /// Reads and writes string values under HKEY_LOCAL_MACHINE. Where there is no Windows registry,
    /// a stand-in keeps each key as a folder and each value as a file, under the folder
    /// Ixdalin/Ace/Registry of the user's local application data.
    /// </summary>
    public static class RegistryHelper
    {
        private static readonly string StandInRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixdalin", "Ace", "Registry");

        public static void SetKeyValue(string keyPath, string name, string value)
        {
            if (OperatingSystem.IsWindows())
            {
                using (var key = Registry.LocalMachine.CreateSubKey(keyPath))
                {
                    key.SetValue(name, value);
                }
                return;
            }

            var folder = GetStandInFolder(keyPath);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), value);
        }

        /// <summary>
        /// Gives null when the key or the value is absent.
        /// </summary>
        public static string GetKeyValue(string keyPath, string name)
        {
            if (OperatingSystem.IsWindows())
            {
                using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
                {
                    return key?.GetValue(name) as string;
                }
            }

            var file = Path.Combine(GetStandInFolder(keyPath), name);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        private static string GetStandInFolder(string keyPath)
        {
            return Path.Combine(StandInRoot, "HKLM", keyPath.Replace('\\', Path.DirectorySeparatorChar));
        }
    }
}
