/*
 * Reads facts about the local Windows machine and returns each as display text: the newest .NET
 * Framework version, the IIS version, the machine and user names, whether the user is a local
 * administrator, the OS name and whether it is a server edition. Most answers come from
 * HKEY_LOCAL_MACHINE registry values, with the rest coming from Environment, the WinNT directory
 * provider and a shlwapi export. Every public method follows one contract: it clears the out
 * exception, returns the text on success, and on a caught exception stores it and returns "Cannot
 * resolve". Yes/no answers come back as bool.ToString(), so they read "True" or "False".
 */
using System;
using Microsoft.Win32;
using System.DirectoryServices;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace CheckDotNetVersion
{
    internal class SystemInfoProvider
    {
        /// <summary>
        /// The shared failure text returned by every public method when a value cannot be read or
        /// mapped.
        /// </summary>
        private static readonly string CannotResolve = "Cannot resolve";

        private static readonly string DotNetInstalledVersionRegistryKey = "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP";
        /// <summary>
        /// Pairs a "Release" DWORD, as text, with the version it stands for, in ascending release
        /// order. The last row doubles as the upper bound in GetLatestDotNetFrameworkVersion, so
        /// new rows must be appended at the end.
        /// </summary>
        private static readonly string[,]
            DotNet4Versions =
                {
                    { "378389", "4.5" },
                    { "378675", "4.5.1" },
                    { "378758", "4.5.1" },
                    { "379893", "4.5.2" },
                    { "393295", "4.6" },
                    { "393297", "4.6" },
                    { "394254", "4.6.1" },
                    { "394271", "4.6.1" },
                    { "394802", "4.6.2" },
                    { "394806", "4.6.2" },
                };

        private static readonly RegistryKey DotNetFrameworkVersionRegistryRootKey = Registry.LocalMachine;

        private static readonly string DotNetFramework4VersionRegistryString = "Release";
        private static readonly string DotNetFrameworkLower4VersionRegistryString = "Version";

        private static readonly string RegistryLocalMachineCurrentVersionPath = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";
        private static readonly string ProducrNameSubKey = "ProductName";
        private static readonly string CSDVersionSubKey = "CSDVersion";
        private static int OS_ANYSERVER = 29;

        /// <summary>
        /// Imported by ordinal, so the export is found by number rather than by name.
        /// </summary>
        [DllImport("shlwapi.dll", SetLastError = true, EntryPoint = "#437")]
        private static extern bool IsOS(int os);

        /// <summary>
        /// Returns the version under the NDP subkey whose name comes last in the list
        /// GetSubKeyNames returns. A missing key, an empty list or a value of the wrong type
        /// throws, which is caught and turns into "Cannot resolve" with the exception set.
        /// </summary>
        public static string GetLatestDotNetFrameworkVersion(out Exception exception)
        {
            exception = null;
            string dotNetInstalledVersion;
            string latestDotNetInstalledVersion;
            try
            {
                RegistryKey netFrameworkKey = Registry.LocalMachine.OpenSubKey(DotNetInstalledVersionRegistryKey, false);
                string[] dotNetVersionSubKeys = netFrameworkKey.GetSubKeyNames();
                latestDotNetInstalledVersion = dotNetVersionSubKeys[dotNetVersionSubKeys.Length - 1];
                
                // Both "v4.0" and "v4" end up on the same branch, which reads the version 4
                // release number from the "v4\Full" subkey.
                latestDotNetInstalledVersion = latestDotNetInstalledVersion.Equals("v4.0")
                                                   ? "v4"
                                                   : latestDotNetInstalledVersion;

                if (latestDotNetInstalledVersion.Equals("v4"))
                {
                    RegistryKey netFramework4Key = netFrameworkKey.OpenSubKey(latestDotNetInstalledVersion + "\\Full");
                    int release = (int)netFramework4Key.GetValue(DotNetFramework4VersionRegistryString);
                    int k = DotNet4Versions.GetLength(0);
                    // Any release above the last table row is reported as newer than the table
                    // knows. For example, a release of 394807 or more returns "Higher than 4.6.2".
                    if (release > Int32.Parse(DotNet4Versions[k - 1, 0]))
                    {
                        return "Higher than 4.6.2";
                    }

                    var releaseString = release.ToString();

                    // Only exact matches count. For example, 394254 gives "4.6.1", while 394255 or
                    // any value below 378389 finds no row and gives "Cannot resolve".
                    for (int i = 0; i < k; i++)
                    {
                        if (releaseString.Equals(DotNet4Versions[i, 0]))
                        {
                            return DotNet4Versions[i, 1];
                        }
                    }

                    return CannotResolve;
                }

                // Older frameworks keep their full version as a string "Version" value directly
                // under the version subkey.
                RegistryKey netFramework2Key = netFrameworkKey.OpenSubKey(latestDotNetInstalledVersion);
                dotNetInstalledVersion = (string)netFramework2Key.GetValue(DotNetFrameworkLower4VersionRegistryString);
            }
            catch (Exception e)
            {
                exception = e;
                return CannotResolve;
            }

            return dotNetInstalledVersion;
        }

        /// <summary>
        /// Returns "major.minor" from the InetStp key, for example 10 and 0 give "10.0". A missing
        /// key is not an error: exception stays null and the result is "Cannot resolve".
        /// </summary>
        public static string GetIisVersion(out Exception exception)
        {
            exception = null;

            try
            {
                var key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\InetStp", false);

                if (key != null)
                {
                    using (key)
                    {
                        // -1 is the default when a value is absent, so the string is built only
                        // when both values exist.
                        var majorVersion = (int)key.GetValue("MajorVersion", -1);
                        var minorVersion = (int)key.GetValue("MinorVersion", -1);

                        if (majorVersion != -1 && minorVersion != -1)
                        {
                            return string.Format("{0}.{1}", majorVersion, minorVersion);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                exception = e;
            }

            return CannotResolve;
        }
        
        public static string GetComputerName(out Exception exception)
        {
            exception = null;

            try
            {
                return Environment.MachineName;
            }
            catch (Exception e)
            {
                exception = e;
            }

            return CannotResolve;
        }

        public static string GetUserName(out Exception exception)
        {
            exception = null;

            try
            {
                return Environment.UserName;
            }
            catch (Exception e)
            {
                exception = e;
            }

            return CannotResolve;
        }

        /// <summary>
        /// Enumerates the members of the local Administrators group through the WinNT provider. It
        /// returns "True" at the first member that matches the current user, and "False" only after
        /// every member has been checked.
        /// </summary>
        public static string IsUserAdministrator(out Exception exception)
        {
            exception = null;

            try
            {
                using (DirectoryEntry directoryEntry = new DirectoryEntry("WinNT://./Administrators,group"))
                {
                    WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
                    foreach (object member in (System.Collections.IEnumerable)directoryEntry.Invoke("Members", new object[0]))
                    {
                        using (DirectoryEntry memberEntry = new DirectoryEntry(member))
                        {
                            // Compares the member's SID with the user's and with the user's groups,
                            // so a same-named account from another domain is no match, and a member
                            // group that holds the user is.
                            SecurityIdentifier memberSid = new SecurityIdentifier((byte[])memberEntry.Properties["objectSid"].Value, 0);
                            if (memberSid.Equals(currentUser.User) || currentUser.Groups.Contains(memberSid))
                            {
                                return true.ToString();
                            }
                        }
                    }
                            

                    return false.ToString();
                }
            }
            catch (Exception e)
            {
                exception = e;
            }

            return CannotResolve;
        }

        public static string GetOperatingSystem(out Exception exception)
        {
            exception = null;

            try
            {
                // GetRegistryLocalMachineString returns null when the key or the value is
                // missing, so a machine without a product name shows "Cannot resolve".
                string productName = GetRegistryLocalMachineString(RegistryLocalMachineCurrentVersionPath, ProducrNameSubKey);
                string csdVersion = GetRegistryLocalMachineString(RegistryLocalMachineCurrentVersionPath, CSDVersionSubKey);

                if (!string.IsNullOrEmpty(productName))
                {
                    // Adds the "Microsoft " prefix only when the product name lacks it, and
                    // appends the service pack only when one is present. For example, "Windows 7
                    // Professional" with "Service Pack 1" gives "Microsoft Windows 7 Professional
                    // Service Pack 1".
                    return (productName.StartsWith("Microsoft") ? "" : "Microsoft ") + productName +
                           (!string.IsNullOrEmpty(csdVersion) ? " " + csdVersion : "");
                }
            }
            catch (Exception e)
            {
                exception = e;
            }

            return CannotResolve;
        }

        /// <summary>
        /// Any failure of the native call, such as the export not being found, is caught and
        /// reported as "Cannot resolve".
        /// </summary>
        public static string IsWindowsServer(out Exception exception)
        {
            exception = null;

            try
            {
                return IsOS(OS_ANYSERVER) ? true.ToString() : false.ToString();
            }
            catch (Exception e)
            {
                exception = e;
            }

            return CannotResolve;
        }

        /// <summary>
        /// Returns null when the key or the value is missing, and disposes the opened key on every
        /// path. A value that is not a string makes the cast throw, so callers must catch that.
        /// </summary>
        private static string GetRegistryLocalMachineString(string path, string key)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(path))
            {
                if (registryKey == null)
                {
                    return null;
                }

                return (string)registryKey.GetValue(key);
            }
        }

    }
}
