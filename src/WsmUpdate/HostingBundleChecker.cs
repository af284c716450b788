/*
 * Decides whether a .NET 9 hosting bundle is installed by scanning the machine-wide uninstall
 * entries in the registry, first in the 64-bit view and then in the 32-bit view. An entry matches
 * when its DisplayName contains both "Hosting Bundle" and "9.0".
 */
using Microsoft.Win32;
using System;

namespace WsmUpdate
{
    public class HostingBundleChecker
    {
        public static bool IsDotNet9HostingBundleInstalled()
        {
            // Check both 64-bit and 32-bit registry views
            return IsBundleInRegistryView(RegistryView.Registry64)
                || IsBundleInRegistryView(RegistryView.Registry32);
        }

        private static bool IsBundleInRegistryView(RegistryView view)
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var uninstallKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");

            if (uninstallKey is null)
            {
                return false;
            }

            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
            {
                using var subKey = uninstallKey.OpenSubKey(subKeyName);
                // A subkey that cannot be opened, or that has no string DisplayName, yields null
                // here and is skipped.
                var displayName = subKey?.GetValue("DisplayName") as string;

                if (!string.IsNullOrEmpty(displayName) &&
                    displayName.Contains("Hosting Bundle") &&
                    displayName.Contains("9.0"))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
