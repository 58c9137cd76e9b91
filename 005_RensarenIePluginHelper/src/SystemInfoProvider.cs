/*
 * Reports facts about the local machine as strings: the newest .NET Framework recorded in the
 * registry, the IIS version, computer and user names, membership in the local Administrators
 * group, the Windows product name, whether Windows is a server edition, and whether .NET 4.6.1 or
 * later is present. Each public query catches its own exceptions, returns them through an out
 * parameter and returns "Cannot resolve" (or "AnError" in one case) instead of throwing. Several
 * queries first ask UseDotNetPromptTesting, which reads an XML override file whose path the
 * DotNetPromptTestingFileFullPath setter fixes. When that file switches overrides on and holds a
 * valid value, that value replaces the real one, so the setter must run before the queries for
 * overrides to apply. RequiredDotNetInstalled builds on GetLatestDotNetFrameworkVersion and leaves
 * a marker file so that later calls can skip the registry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.DirectoryServices;
using System.Security.Principal;
using Microsoft.Win32;
using System.Linq.Expressions;
using System.Xml.Linq;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RensarenIePluginHelper
{
    /// <summary>
    /// Holds only static fields and static methods, so every caller shares the same override path
    /// and logging flags.
    /// </summary>
    internal class SystemInfoProvider
    {
        #region Fileds

        #region constant definition
        /// <summary>
        /// Sentinel returned whenever a value cannot be read; RequiredDotNetInstalled tests for it
        /// with Equals before comparing versions, so it must never be mistaken for a real version
        /// string.
        /// </summary>
        private static readonly string CannotResolve = "Cannot resolve";

        private static readonly string DotNetInstalledVersionRegistryKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";

        /// <summary>
        /// Maps the Release value under the v4\Full key (column 0, decimal text) to a version name
        /// (column 1). GetLatestDotNetFrameworkVersion treats the last row as the highest known
        /// release and matches the other rows exactly, so the rows must stay in ascending release
        /// order and any new highest release belongs at the end. Several releases share one name,
        /// e.g. 393295 and 393297 both give "4.6".
        /// </summary>
        private static readonly string[,] DotNet4Versions = new string[,] { 
            { "378389", "4.5" },
            { "378675", "4.5.1" }, 
            { "378758", "4.5.1" }, 
            { "379893", "4.5.2" }, 
            { "393295", "4.6" },  
            { "393297", "4.6" }, 
            { "394254", "4.6.1" }, 
            { "394271", "4.6.1" } };

        private static readonly RegistryKey DotNetFrameworkVersionRegistryRootKey = Registry.LocalMachine;
        private static readonly string DotNetFramework4VersionRegistryString = "Release";
        private static readonly string DotNetFrameworkLower4VersionRegistryString = "Version";

        private static readonly string RegistryLocalMachineCurrentVersionPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private static readonly string ProducrNameSubKey = "ProductName";
        private static readonly string CSDVersionSubKey = "CSDVersion";
        private static int OS_ANYSERVER = 29;
        /// <summary>
        /// File name of the override XML; the property setter places it inside the Prerequisite
        /// subfolder of the folder it is given.
        /// </summary>
        private static string DotNetPromptTestingFileName = "RENSAREN_Plugin_DotNet461Prompt_Testing.xml";
        private static readonly string PrerequisiteSubfolder = "Prerequisite";
        private static readonly string RequiredDotNetVersion = "4.6.1";
        /// <summary>
        /// Name of the empty marker file that RequiredDotNetInstalled creates in the Prerequisite
        /// subfolder once the required version is found; its presence alone means YES on later
        /// calls.
        /// </summary>
        private static readonly string DotNet461InstalledFileName = "DotNet461Installed";
        /// <summary>
        /// Result strings used across the class: the config readers return YES or null,
        /// UseDotNetPromptTesting returns YES or NO, and RequiredDotNetInstalled returns YES, NO or
        /// AnError.
        /// </summary>
        internal static readonly string ReturnValue_AnError = "AnError";
        internal static readonly string ReturnValue_YES = "YES";
        internal static readonly string ReturnValue_NO = "NO";
        #endregion constant definition

        #region variables definition

        #region debugData
        private static bool m_LogFailed = false;  //if logging failed in the past trying to log to a file - this will equal true to avoid logging tries
        private static bool m_LogEnabled = false;
        #endregion debugData

        /// <summary>
        /// Element names in the override file. The first element named DotNetPromptTesting found
        /// anywhere in the file is used, and every other name here is read as one of its direct
        /// children: the two Enable names act as on/off switches, and the rest hold override
        /// values.
        /// </summary>
        internal static readonly string DotNetPromptTestingFileElement = "DotNetPromptTesting";
        internal static readonly string Element_EnableDotNetPromptTesting = "EnableDotNetPromptTesting";
        internal static readonly string Element_WindowsServer = "WindowsServer";
        internal static readonly string Element_UserAdministrator = "UserAdministrator";
        internal static readonly string Element_EnableAdvancedDotNetPromptTesting = "EnableAdvancedDotNetPromptTesting";
        internal static readonly string Element_DotNet461Installed = "DotNet461Installed";
        internal static readonly string Element_LatestDotNetVersion = "LatestDotNetVersion";

        /// <summary>
        /// Stays empty until the setter runs; File.Exists returns false for an empty path, so each
        /// override lookup then reports NO and the real values are used.
        /// </summary>
        private static string m_DotNetPromptTestingFileFullPath = @"";

        /// <summary>
        /// Write-only. It takes a folder and stores
        /// folder\Prerequisite\RENSAREN_Plugin_DotNet461Prompt_Testing.xml; for example, a folder
        /// of C:\Plugin gives C:\Plugin\Prerequisite\RENSAREN_Plugin_DotNet461Prompt_Testing.xml.
        /// </summary>
        internal static string DotNetPromptTestingFileFullPath
        {
            set
            {
                m_DotNetPromptTestingFileFullPath = value;
                // If Path.Combine throws, e.g. on a null folder, the field keeps what it held at
                // that point (null or folder\Prerequisite) and the error is dropped; File.Exists
                // returns false for null and for a directory, so overrides stay off.
                try
                {
                    m_DotNetPromptTestingFileFullPath = Path.Combine(m_DotNetPromptTestingFileFullPath, PrerequisiteSubfolder);
                    m_DotNetPromptTestingFileFullPath = Path.Combine(m_DotNetPromptTestingFileFullPath, DotNetPromptTestingFileName);
                }
                catch { }
            }
        }


        #endregion variables definition

        #region class private

        /// <summary>
        /// Imported by ordinal rather than by name. If the DLL or entry point cannot be found, the
        /// call throws, and the catch in IsWindowsServer turns that into Cannot resolve.
        /// </summary>
        [DllImport("shlwapi.dll", EntryPoint = "#437", SetLastError = true)]
        private static extern bool IsOS(int os);
    

        #endregion class private

        #endregion Fileds

        #region Class Methods

        #region publickClassMethods

        /// <summary>
        /// Returns the override value when advanced testing is on. Otherwise it reads the last
        /// subkey under the NDP key: for v4 it maps the Release number through DotNet4Versions, and
        /// for older versions it returns the subkey's Version string. Errors go to the out
        /// parameter with Cannot resolve as the result.
        /// </summary>
        internal static string GetLatestDotNetFrameworkVersion(out Exception exception,
            string logFileName, string ownerClass)
        {
           WriteToLog(logFileName, ownerClass, 
               String.Format("\t Function: GetLatestDotNetFrameworkVersion Step: 1 logFileName = {0} ownerClass = {1}",
                                            logFileName, ownerClass));
           exception = null;
           bool dotNetPromptTestingResultBool;
           string dotNetPromptTestingResultString;

           // Uses the advanced switch and a string override, so the configured LatestDotNetVersion
           // text is returned exactly as written, even if it is empty.
           if (UseDotNetPromptTesting(out exception,
                                        logFileName,
                                        ownerClass,
                                        SystemInfoProvider.Element_EnableAdvancedDotNetPromptTesting,
                                        out dotNetPromptTestingResultBool,
                                        out dotNetPromptTestingResultString,
                                        SystemInfoProvider.Element_LatestDotNetVersion,
                                        OutputResultType.String).Equals(SystemInfoProvider.ReturnValue_YES))
           {
               WriteToLog(logFileName, ownerClass,
                   String.Format("\t Function: GetLatestDotNetFrameworkVersion Step: 1 result value: dotNetPromptTestingResult = {0}",
                                                dotNetPromptTestingResultString));
               return dotNetPromptTestingResultString;
           }

           WriteToLog(logFileName, ownerClass,
               "\t Function: GetLatestDotNetFrameworkVersion Step: 2 Get Real Value - not dotNetPromptTesting");

           // Clears any exception left by the override lookup, so that only registry failures
           // reach the caller; RequiredDotNetInstalled relies on this to choose between AnError
           // and a normal answer.
           exception = null;
            try
            {
            // A missing NDP key gives null here, and the next line then throws; the catch returns
            // Cannot resolve.
            RegistryKey dotNetVersions = Registry.LocalMachine.OpenSubKey(DotNetInstalledVersionRegistryKey, false);
            string[] subkeyNames = dotNetVersions.GetSubKeyNames();
            // The last name in the returned subkey list is taken as the newest version; an empty
            // list gives index -1 and throws into the catch.
            string dotNetVersion = subkeyNames[subkeyNames.Length - 1];
            // A last subkey named v4.0 is handled the same as v4, so the Release value is always
            // read from v4\Full.
            if (dotNetVersion.Equals("v4.0"))
            {
                dotNetVersion = "v4";
            }
            if (dotNetVersion.Equals("v4"))
            {
                RegistryKey dotNet4FullKey = dotNetVersions.OpenSubKey(dotNetVersion + "\\Full", false);
                // The cast expects a DWORD; a missing or differently typed Release value throws,
                // and the catch turns that into Cannot resolve.
                Int32 dotNetRelease = (int)dotNet4FullKey.GetValue(DotNetFramework4VersionRegistryString);
                int length = DotNet4Versions.GetLength(0);
                // Any release above the last table row is reported as newer without naming it;
                // e.g. 400000 > 394271 gives "Version higher than 4.6.1".
                if (dotNetRelease > int.Parse(DotNet4Versions[length - 1, 0]))
                {
                    return "Version higher than 4.6.1";
                }
                string strRelease = dotNetRelease.ToString();
                // Only an exact match counts: 394254 gives "4.6.1", while 390000, which lies
                // between two rows, falls through to Cannot resolve.
                for (int i = 0; i < length; i++)
                {
                    if (strRelease.Equals(DotNet4Versions[i, 0]))
                    {
                        return DotNet4Versions[i, 1];
                    }
                }
                return CannotResolve;
            }
            else
            {
                // For pre-4 subkeys such as v3.5, the Version string value of that subkey is
                // returned as is.
                RegistryKey dotNetVersionKey = dotNetVersions.OpenSubKey(dotNetVersion, false);
                return (string)dotNetVersionKey.GetValue(DotNetFrameworkLower4VersionRegistryString);
            }
            
             
            }
            catch (Exception ex)
            { exception = ex; }
            return CannotResolve;
        }


        /// <summary>
        /// Reads MajorVersion and MinorVersion from the InetStp key and joins them with a dot. A
        /// missing key or a missing value gives Cannot resolve with no exception, while a value of
        /// the wrong type throws and is reported.
        /// </summary>
        internal static string GetIisVersion(out Exception exception, string logFileName, string ownerClass)
        {
            exception = null;
            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\InetStp", false))
                {
                    if (key != null)
                    {
                        // The -1 default marks a missing value; the int cast throws if the value
                        // is stored as a type other than DWORD.
                        int majorVersion = (int)key.GetValue("MajorVersion", -1);
                        int minorVersion = (int)key.GetValue("MinorVersion", -1);

                        if (majorVersion != -1 && minorVersion != -1)
                        {
                            // For example, major 10 and minor 0 give "10.0".
                            return String.Format("{0}.{1}", majorVersion, minorVersion);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            return SystemInfoProvider.CannotResolve;
        }

        /// <summary>
        /// Wraps Environment.MachineName, so a failure comes back as Cannot resolve with the
        /// exception in the out parameter.
        /// </summary>
        internal static string GetComputerName(out Exception exception, string logFileName, string ownerClass)
        {
            exception = null;
            try
            {
                return System.Environment.MachineName;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            return SystemInfoProvider.CannotResolve;
        }

        /// <summary>
        /// Wraps Environment.UserName in the same way, returning Cannot resolve on failure.
        /// </summary>
        internal static string GetUserName(out Exception exception)
        {
            exception = null;
            try
            {
                return System.Environment.UserName;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            return SystemInfoProvider.CannotResolve;
        }



        /// <summary>
        /// Returns "True" or "False" (Boolean text, not YES/NO), or Cannot resolve when the group
        /// cannot be enumerated. The override file is checked first under the basic switch, so a
        /// configured false returns "False" without touching the directory.
        /// </summary>
        internal static string IsUserAdministrator(out Exception exception, 
                                                      string logFileName,
                                                      string ownerClass)
        {
            exception = null;
            bool dotNetPromptTestingResult;
            string requiredStringResult;
            

            if (UseDotNetPromptTesting(out exception, 
                                        logFileName,
                                        ownerClass, 
                                        SystemInfoProvider.Element_EnableDotNetPromptTesting,
                                        out dotNetPromptTestingResult,
                                        out requiredStringResult, 
                                        SystemInfoProvider.Element_UserAdministrator, 
                                        OutputResultType.Bool).Equals(ReturnValue_YES))
            {
                WriteToLog(logFileName, ownerClass, 
                    String.Format("\t Function: IsUserAdministrator Step: 1 dotNetPromptTesting result value: dotNetPromptTestingResult = {0}",
                                                  dotNetPromptTestingResult));
                return dotNetPromptTestingResult.ToString();
            }

            WriteToLog(logFileName, ownerClass, 
                "\t Function: IsUserAdministrator Step: 2 Get Real Value - not dotNetPromptTesting");

            exception = null;
            try
            {
                // The WinNT provider with "." binds to the Administrators group on the local
                // machine.
                using (DirectoryEntry localAdmins = new DirectoryEntry("WinNT://./Administrators,group"))
                {
                    WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
                    // Invoke("Members") returns each member as a raw COM object, which is wrapped
                    // in a DirectoryEntry so its objectSid property can be read; every wrapper is
                    // disposed after its check.
                    foreach (object member in (IEnumerable)localAdmins.Invoke("Members", new object[0]))
                    {
                        using (DirectoryEntry memberEntry = new DirectoryEntry(member))
                        {
                            // The member's SID is compared with the user's and with the user's
                            // groups, so a same-named account from another domain does not match,
                            // and a member group that holds the user does.
                            SecurityIdentifier memberSid = new SecurityIdentifier((byte[])memberEntry.Properties["objectSid"].Value, 0);
                            if (memberSid.Equals(currentUser.User) || currentUser.Groups.Contains(memberSid))
                            {
                                WriteToLog(logFileName, ownerClass,
                                    "\t Function: IsUserAdministrator Step: 3 real result value: true");                               
                                // Stops at the first member that matches; the remaining members
                                // are not read.
                                return Boolean.TrueString;
                            }
                        }
                    }
                    WriteToLog(logFileName, ownerClass,
                        "\t Function: IsUserAdministrator Step: 24 real result value: false");
                    // Reached only after every member has been checked without a match.
                    return bool.FalseString;
                }
            }
            catch (Exception ex)
            {
                WriteToLog(logFileName, ownerClass,
                "\t Function: IsUserAdministrator Step: 5 EXCEPTION");
                // Any failure, including a member without an objectSid, ends the whole check and
                // is reported as Cannot resolve rather than as "False".
                exception =  ex;
            }

            WriteToLog(logFileName, ownerClass,
            "\t Function: IsUserAdministrator Step: 6 EXCEPTION");

            return SystemInfoProvider.CannotResolve;
        }

        /// <summary>
        /// Builds a display name from ProductName and CSDVersion under the Windows NT
        /// CurrentVersion key, adding "Microsoft " when the product name lacks it.
        /// </summary>
        internal static string GetOperatingSystem(out Exception exception, string logFileName, string ownerClass)
        {
            exception = null;
            try
            { 
                string productName = GetRegistryLocalMachineString(RegistryLocalMachineCurrentVersionPath, ProducrNameSubKey);
                string csdVersion = GetRegistryLocalMachineString(RegistryLocalMachineCurrentVersionPath, CSDVersionSubKey);

                if (!string.IsNullOrEmpty(productName))
                {
                    // For example, "Windows 7 Professional" with "Service Pack 1" gives "Microsoft
                    // Windows 7 Professional Service Pack 1"; an empty CSDVersion adds nothing.
                    return (productName.StartsWith("Microsoft") ? "" : "Microsoft ")
                         + productName + (!string.IsNullOrEmpty(csdVersion) ? " " + csdVersion : "");
                } 
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            return CannotResolve;   
        }

        /// <summary>
        /// Returns "True" or "False", or Cannot resolve if IsOS cannot be called; the basic switch
        /// in the override file can replace the answer.
        /// </summary>
        internal static string IsWindowsServer(out Exception exception, string logFileName, string ownerClass)
        {
            exception = null;
            bool dotNetPromptTestingResultBool;
            string dotNetPromptTestingResultString;

            if (UseDotNetPromptTesting(out exception,
                                       logFileName,
                                       ownerClass,
                                       SystemInfoProvider.Element_EnableDotNetPromptTesting, 
                                       out dotNetPromptTestingResultBool,
                                       out dotNetPromptTestingResultString,
                                       Element_WindowsServer,
                                       OutputResultType.Bool).Equals(ReturnValue_YES))
            {
                WriteToLog(logFileName, ownerClass,
                    String.Format("\t Function: IsWindowsServer Step: 1 dotNetPromptTestingResult value: dotNetPromptTestingResult = {0}",
                                                 dotNetPromptTestingResultBool));
                return dotNetPromptTestingResultBool.ToString();
            }

            WriteToLog(logFileName, ownerClass,
                "\t Function: IsWindowsServer Step: 2 Get Real Value - not dotNetPromptTesting");

            exception = null;
            try
            {
                // OS_ANYSERVER is passed to the shlwapi IsOS export, and its bool result is turned
                // into Boolean text.
                return IsOS(OS_ANYSERVER) ? Boolean.TrueString : Boolean.FalseString;
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            return CannotResolve;
        }
        
        /// <summary>
        /// Answers YES, NO or AnError in this order: the advanced override; the marker file under
        /// destinationFolder\Prerequisite; then the version from GetLatestDotNetFrameworkVersion
        /// compared with "4.6.1". A passing check creates the marker, so later calls stop at the
        /// file test.
        /// </summary>
        internal static string RequiredDotNetInstalled(out Exception exception, string logFileName, string ownerClass, string destinationFolder)
        {
            exception = null;
            WriteToLog(logFileName, ownerClass,
                String.Format("\t Function: RequiredDotNetInstalled Step: 1 destinationFolder = {0}", destinationFolder));

            bool dotNetPromptTestingResultBool;
            string dotNetPromptTestingResultString;

            // Uses the advanced switch, so the same switch also lets
            // GetLatestDotNetFrameworkVersion return its override text if the DotNet461Installed
            // value is missing or invalid.
            if (UseDotNetPromptTesting(out exception,
                                        logFileName,
                                        ownerClass, 
                                        SystemInfoProvider.Element_EnableAdvancedDotNetPromptTesting,
                                        out dotNetPromptTestingResultBool,
                                        out dotNetPromptTestingResultString,
                                        SystemInfoProvider.Element_DotNet461Installed,
                                        OutputResultType.Bool).Equals(ReturnValue_YES))
            {
                WriteToLog(logFileName, ownerClass,
                    String.Format("\t Function: RequiredDotNetInstalled Step: 2 dotNetPromptTestingResult value: dotNetPromptTestingResult = {0}",
                                                 dotNetPromptTestingResultBool));
                // A bool override maps to YES or NO here, not to "True" or "False".
                return dotNetPromptTestingResultBool ? ReturnValue_YES : ReturnValue_NO;
            }

            WriteToLog(logFileName, ownerClass,
                "\t Function: RequiredDotNetInstalled Step: 3 Test Real result value (not dotNetPromptTesting)");
            exception = null;

            string dotNetInstalledFile = destinationFolder;
            try
            {
                // For example, a destinationFolder of C:\Plugin gives
                // C:\Plugin\Prerequisite\DotNet461Installed.
                dotNetInstalledFile = Path.Combine(dotNetInstalledFile, PrerequisiteSubfolder);
                dotNetInstalledFile = Path.Combine(dotNetInstalledFile, DotNet461InstalledFileName);
                WriteToLog(logFileName, ownerClass,
                    String.Format("\t Function: RequiredDotNetInstalled Step: 4 dotNetInstalledFile = {0}", dotNetInstalledFile));
                // The marker only needs to exist; its contents are never read.
                if (File.Exists(dotNetInstalledFile))
                {
                    WriteToLog(logFileName, ownerClass,
                        "\t Function: RequiredDotNetInstalled Step: 5 dotNetInstalledFile exists");
                    return ReturnValue_YES;
                }
            }
            catch (Exception ex)
            {
                // A failure while building the path or testing the file is only logged. The
                // exception out parameter stays null, and the check goes on to the registry.
                WriteToLog(logFileName, ownerClass,
 String.Format("Function: RequiredDotNetInstalled Step: 6 EXCEPTION = {0}",
     GetExceptionMessage(ex)));
            }

            WriteToLog(logFileName, ownerClass,
                "\t Function: RequiredDotNetInstalled Step: 7");
            // This call resets exception itself, so only a registry failure inside it makes
            // exception non-null here.
            string latestDotNetVersion = GetLatestDotNetFrameworkVersion(out exception, logFileName, ownerClass);
            if (exception != null)
            {
                WriteToLog(logFileName, ownerClass,
                        "\t Function: RequiredDotNetInstalled Step: 8");
                // AnError means the registry read threw; the exception is left in the out
                // parameter for the caller.
                return ReturnValue_AnError;
            }
             

            WriteToLog(logFileName, ownerClass,
                String.Format("\t Function: RequiredDotNetInstalled Step 9 latestDotNetVersion = {0} required dot net version = {1}",
                                            latestDotNetVersion, RequiredDotNetVersion));
            // This is a string comparison, not a version comparison: "4.6.1" passes, "4.5.2" fails,
            // and "Version higher than 4.6.1" passes only because 'V' sorts after '4'. "Cannot
            // resolve" would sort after "4.6.1" too, so an unresolved version counts as not
            // installed before the comparison.
            if (latestDotNetVersion.Equals(CannotResolve) || latestDotNetVersion.CompareTo(RequiredDotNetVersion) < 0)
            {
                WriteToLog(logFileName, ownerClass,
                    "\t Function: RequiredDotNetInstalled Step 10 latestDotNetVersion is not equals to required dot net version");
                return ReturnValue_NO;
            }
            try
            {
                WriteToLog(logFileName, ownerClass,
                    String.Format("\t Function: RequiredDotNetInstalled Step 11 latestDotNetVersion is required version. Create DotNet461Installed empty file {0}", dotNetInstalledFile));
                // Dispose closes the handle at once, leaving an empty file. If creation fails, the
                // error is stored in exception, but the result stays YES because the version check
                // has already passed.
                File.Create(dotNetInstalledFile).Dispose();
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            return ReturnValue_YES;
        }
        #endregion public class mathods
                  
        #region privateClassMethods

        /// <summary>
        /// Returns Cannot resolve when the key is missing and null when the value is missing; a
        /// value that is not a string makes the cast throw, and the exception goes to the caller.
        /// </summary>
        private static string GetRegistryLocalMachineString(string path, string key)
        {
            using (RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path, false))
            {
                if (registryKey == null)
                {
                    return CannotResolve;
                }
                return (string)registryKey.GetValue(key);
            }
        }

        /// <summary>
        /// Prefers the inner exception's message, looking only one level deep; the outer message is
        /// used only when no inner exception exists.
        /// </summary>
        private static string GetExceptionMessage(Exception exception)
        {
            return exception.InnerException != null ? exception.InnerException.Message : exception.Message;
        }

        /// <summary>
        /// Chooses whether UseDotNetPromptTesting reads its value with GetBoolFromConfig into the
        /// bool output or with GetStringFromConfig into the string output.
        /// </summary>
        internal enum OutputResultType
        {
            Bool = 0,
            String = 1
        }
        
        /// <summary>
        /// Returns YES only when the switch named by parentElement reads exactly "true" and the
        /// override named by elementName reads successfully; otherwise it returns NO. Both switch
        /// and value are children of DotNetPromptTesting, despite the parameter name. The outputs
        /// start as false and "" and are filled only by the matching reader.
        /// </summary>
        internal static string UseDotNetPromptTesting(out Exception exception, string logFileName, string ownerClass,
            string parentElement, out bool requiredBoolResult, out string requiredStringResult,
             string elementName, OutputResultType outputType)
        {
            WriteToLog(logFileName, ownerClass,
                String.Format("\tFunction: UseDotNetPromptTesting Step: 1 logFileName = {0}\n\t ownerClass = {1}\n\t elementName = {2}",
                                                logFileName, ownerClass, elementName));
            string returnValue = "";
            requiredStringResult = "";
            requiredBoolResult = false;
            bool dotNetPromptTestingRequired;
         
            // Reads the on/off switch; a missing file, a missing element or text other than
            // true/false returns null and leaves dotNetPromptTestingRequired false.
            string result= GetBoolFromConfig(out exception, logFileName, ownerClass, m_DotNetPromptTestingFileFullPath,
                             DotNetPromptTestingFileElement, parentElement,
                             false, out dotNetPromptTestingRequired);

            // Both conditions are needed: YES alone only means the switch was readable, and a
            // switch set to false would also return YES.
            if (!String.IsNullOrEmpty(result) && result.Equals(ReturnValue_YES) && dotNetPromptTestingRequired)
            {
                WriteToLog(logFileName, ownerClass,
                    "\t Function: UseDotNetPromptTesting Step: 2 enable dotNetPromptTesting");

                if (outputType == OutputResultType.Bool)
                {
                    // This call overwrites the exception from the switch read, so the caller sees
                    // only the failure of this second read.
                    returnValue = SystemInfoProvider.GetBoolFromConfig(out exception,
                                                                        logFileName,
                                                                        ownerClass,
                                                                        m_DotNetPromptTestingFileFullPath,
                                                                        DotNetPromptTestingFileElement,
                                                                        elementName,
                                                                        false,
                                                                        out requiredBoolResult);
                    WriteToLog(logFileName, ownerClass,
                     String.Format("\tFunction: UseDotNetPromptTestingReturnValue Step: 3 returnValue = {0}\n\t requiredBoolResult = {1}\n\t",
                                                        returnValue, requiredBoolResult));
                }
                else if (outputType == OutputResultType.String)
                {
                    // Any text counts as a valid string override, including an empty element,
                    // which then returns YES with "" as the result.
                    returnValue = SystemInfoProvider.GetStringFromConfig(out exception,
                                                                            logFileName,
                                                                            ownerClass,
                                                                            m_DotNetPromptTestingFileFullPath,
                                                                            DotNetPromptTestingFileElement,
                                                                            elementName,
                                                                            "",
                                                                            out requiredStringResult);
                    WriteToLog(logFileName, ownerClass,
                      String.Format("\tFunction: UseDotNetPromptTestingReturnValue Step: 4 returnValue = {0}\n\t requiredStringResult = {1}\n\t",
                                                               returnValue, requiredStringResult));
                }          

                // A bool override that reads "false" still returns YES here, with
                // requiredBoolResult false; callers then report false instead of the real value.
                if (!String.IsNullOrEmpty(returnValue) && returnValue.Equals(ReturnValue_YES))
                {
                    WriteToLog(logFileName, ownerClass,
                        "\t Function: UseDotNetPromptTestingReturnValue Step: 5 return YES");                    
                    return ReturnValue_YES;
                }
            }

            WriteToLog(logFileName, ownerClass,
                    "\t Function: UseDotNetPromptTestingReturnValue Step: 6 return NO");
            return ReturnValue_NO;
        }

        private static void WriteToLog(string logFileName, string className, string msg)
        {
            // Logging is off unless m_LogEnabled is set, and nothing sets it.
            if (m_LogFailed || !m_LogEnabled)
            {
                return;
            }
            String time;
            // If the timestamp cannot be formatted, m_LogFailed is set, so every later call
            // returns at once.
            try
            {
                time = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            catch
            {
                m_LogFailed = true;
                return;
            }
          }

        /// <summary>
        /// Returns YES and sets resultValue only when the element text is exactly "true" or
        /// "false"; the test is case-sensitive, so "True" or " true" returns null and leaves
        /// defaultValue in place. A missing file or parent also gives null with no exception.
        /// </summary>
        private static string GetBoolFromConfig(out Exception exception, string logFileName, string ownerClass,
                                     string xmlFileFullPath, string parentElementName, string elementName,
                                     bool defaultValue, out bool resultValue)
        {
            exception = null;
            WriteToLog(logFileName, ownerClass,
              String.Format("\tFunction: GetBoolFromConfig Step: 1 xmlFileFullPath = {0}\n\t parentElementName = {1}\n\t elementName = {2}\n\t defaultValue = {3}",
                             xmlFileFullPath, parentElementName, elementName, defaultValue));

            resultValue = defaultValue;

            try
            {
                if (File.Exists(xmlFileFullPath))
                {
                    WriteToLog(logFileName, ownerClass,
                       "\t Function: GetBoolFromConfig Step: 2 file exists");
                    XElement xmlDocument = XElement.Load(xmlFileFullPath);

                    // Only checks that some DotNetPromptTesting element exists anywhere in the
                    // file; the value is then read from the first such element.
                    XElement itemElement = xmlDocument.Descendants(parentElementName)
                                                 .FirstOrDefault();

                    if (itemElement != null)
                    {
                        WriteToLog(logFileName, ownerClass,
                            "\t Function: GetBoolFromConfig Step: 3 parentElementName exists");
                        // If the first parent lacks elementName, c.Element returns null and .Value
                        // throws; the catch sets exception and the method returns null.
                        string resultString = xmlDocument.Descendants(parentElementName).
                                                                     Select(c => c.Element(elementName).Value).
                                                                     FirstOrDefault();
                        WriteToLog(logFileName, ownerClass,
                            String.Format("\t Function: GetBoolFromConfig Step: 4 resultString = {0}", resultString));

                        if (resultString.Equals("false") || resultString.Equals("true"))
                        {
                            Boolean.TryParse(resultString, out resultValue);
                            WriteToLog(logFileName, ownerClass,
                                 String.Format("\t Function: GetBoolFromConfig Step: 5 return ReturnValue_YES resultValue = {0}",
                                                               resultValue));
                            return ReturnValue_YES;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                exception = ex;
                WriteToLog(logFileName, ownerClass,
                     String.Format("\t Function: GetBoolFromConfig Step: 5 EXCEPTION = {0}",
                                                     GetExceptionMessage(ex)));
            }

            WriteToLog(logFileName, ownerClass,
                 "\t Function: GetBoolFromConfig Step: 6 return null");
            // Returns null rather than NO; callers test the result against YES, so null and NO are
            // treated the same.
            return null;
        }

        /// <summary>
        /// Works like GetBoolFromConfig but accepts any element text, so YES means only that the
        /// parent and the element were found. Missing parts give null with resultValue left at
        /// defaultValue, or a stored exception when the element itself is missing.
        /// </summary>
        private static string GetStringFromConfig(out Exception exception, string logFileName, string ownerClass,
                                             string xmlFileFullPath, string parentElementName, string elementName,
                                             string defaultValue, out string resultValue)
        {
            exception = null;
            WriteToLog(logFileName, ownerClass,
              String.Format("\tFunction: GetBoolFromConfig Step: 1 xmlFileFullPath = {0}\n\t parentElementName = {1}\n\t elementName = {2}\n\t defaultValue = {3}",
                             xmlFileFullPath, parentElementName, elementName, defaultValue));

            resultValue = defaultValue;

            try
            {
                if (File.Exists(xmlFileFullPath))
                {
                    WriteToLog(logFileName, ownerClass,
                       "\t Function: GetStringFromConfig Step: 2 file exists");
                    XElement xmlDocument = XElement.Load(xmlFileFullPath);

                    XElement itemElement = xmlDocument.Descendants(parentElementName)
                                                 .FirstOrDefault();

                    if (itemElement != null)
                    {
                        WriteToLog(logFileName, ownerClass,
                            "\t Function: GetStringFromConfig Step: 3 parentElementName exists");
                        // The first DotNetPromptTesting element supplies the value; a missing
                        // child throws into the catch, as it does in GetBoolFromConfig.
                        resultValue = xmlDocument.Descendants(parentElementName).
                                                    Select(c => c.Element(elementName).Value).
                                                    FirstOrDefault();
                        WriteToLog(logFileName, ownerClass,
                            String.Format("\t Function: GetStringFromConfig Step: 4 resultString = {0}", resultValue));
                        return ReturnValue_YES;
                    }
                }
            }
            catch (Exception ex)
            {
                exception = ex;
                WriteToLog(logFileName, ownerClass,
                     String.Format("\t Function: GetStringFromConfig Step: 5 EXCEPTION = {0}",
                                                     GetExceptionMessage(ex)));
            }

            WriteToLog(logFileName, ownerClass,
                 "\t Function: GetStringFromConfig Step: 6 return null");
            return null;
        }

#endregion privateClassMethods

        #endregion class methods

        #region  class const

        /// <summary>
        /// Creating an instance gives no state, because every field and method of the class is
        /// static.
        /// </summary>
        public SystemInfoProvider()
        {
        }

        #endregion
    }
    
    #region Interface scripting objects
     /// <summary>
     /// Declares the COM IObjectSafety interface under its fixed IID; PreserveSig keeps each
     /// method's HRESULT as the int return value instead of turning failures into exceptions.
     /// </summary>
     [ComImport]
     [Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
     [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
     interface IObjectSafety
     {
         [MethodImpl(MethodImplOptions.PreserveSig)]
         int GetInterfaceSafetyOptions(ref Guid riid, out int pdwSupportedOptions, out int pdwEnabledOptions);

         [MethodImpl(MethodImplOptions.PreserveSig)]
         int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions);
     }

     /// <summary>
     /// As a dual interface, DoAction can be called both through IDispatch by late-bound script
     /// callers and directly through the vtable; the fixed Guid keeps the interface identity the
     /// same for registered COM clients.
     /// </summary>
     [ComVisible(true)]
     [InterfaceType(ComInterfaceType.InterfaceIsDual)]
     [Guid("0977B171-C5A3-43E4-BEE4-9F564A41F9CF")]
     public interface IRensarenIePluginHelper
     {
         string DoAction(string action, string args);
     }                  
 
    #endregion Interface scripting objects 
}
