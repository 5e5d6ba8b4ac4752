using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TorriZa.Licensing
{
    /// <summary>
    /// A stable id of this machine: a hash of the Windows machine GUID, or of /etc/machine-id
    /// elsewhere.
    /// </summary>
    public static class MachineFingerprint
    {
        public static string GetMachineId()
        {
            string raw;
            if (OperatingSystem.IsWindows())
            {
                raw = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid",
                    null) as string;
            }
            else
            {
                raw = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null;
            }

            if (string.IsNullOrEmpty(raw))
                raw = Environment.MachineName;

            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
        }
    }
}
