/*
 * Collects facts about the local machine as strings: the .NET Framework version, the IIS version,
 * the computer and user names, whether the user is an administrator, the OS name and whether it is
 * a server. On failure each probe returns "Cannot resolve". Several probes first call
 * UseDotNetPromptTesting. It reads an XML override file whose path comes from
 * DotNetPromptTestingFileFullPath, and when that file enables the override and the named element
 * reads cleanly, its value replaces the real probe. RequiredDotNetInstalled checks a marker file
 * under the Prerequisite subfolder, then the registry version, and creates that marker once the
 * version passes. Until the path property is set, the override path stays empty, File.Exists is
 * false and no override applies. Progress goes to a log file named by each caller, and logging
 * stops for the whole process after the first failed write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Win32;
using System.Xml;
using System.Xml.Linq;
using System.DirectoryServices;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Globalization;

namespace CheckDotNetVersionConsole
{
    #region OLD_CU5
    class SystemInfoProvider
    {
        /// <summary>
        /// Failure text returned by every probe; RequiredDotNetInstalled tests for this exact text
        /// before it compares versions.
        /// </summary>
        static readonly string CannotResolve = "Cannot resolve";

        static readonly string DotNetInstalledVersionRegistryKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";
        /// <summary>
        /// Each row pairs a registry Release value, kept as text, with the version name reported
        /// for it; two values can share one name. The last row's value is the cut-off used by
        /// GetLatestDotNetFrameworkVersion, so rows must stay in ascending order of the first
        /// column.
        /// </summary>
        static readonly string[,] DotNet4Versions = { { "378389", "4.5"}, {"378675", "4.5.1"}, { "378758", "4.5.1" }, { "379893", "4.5.2" }, { "393295", "4.6" }, { "393297", "4.6" }, { "394254", "4.6.1" }, { "394271", "4.6.1" } };
        static readonly RegistryKey DotNetFrameworkVersionRegistryRootKey = Registry.LocalMachine;
        /// <summary>
        /// Value name read as an int under the v4\Full subkey.
        /// </summary>
        static readonly string DotNetFramework4VersionRegistryString = "Release";
        /// <summary>
        /// Value name read as a string under subkeys other than v4.
        /// </summary>
        static readonly string DotNetFrameworkLower4VersionRegistryString = "Version";

        static readonly string RegistryLocalMachineCurrentVersionPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        static readonly string ProducrNameSubKey = "ProductName";
        static readonly string CSDVersionSubKey = "CSDVersion";

        /// <summary>
        /// Argument passed to the imported IsOS by IsWindowsServer.
        /// </summary>
        static int OS_ANYSERVER = 29;

        /// <summary>
        /// Joined under the Prerequisite subfolder by the DotNetPromptTestingFileFullPath setter.
        /// </summary>
        static string DotNetPromptTestingFileName = "RENSAREN_Plugin_DotNet461Prompt_Testing.xml";

        // For RENSAREN prerequisities test.
        static readonly string PrerequisiteSubfolder = "Prerequisite";
        static readonly string RequiredDotNetVersion = "4.6.1";
        /// <summary>
        /// If this file exists under destinationFolder\Prerequisite, RequiredDotNetInstalled
        /// answers YES without reading the registry; its contents are never read.
        /// </summary>
        static readonly string DotNet461InstalledFileName = "DotNet461Installed";
        /// <summary>
        /// Tri-state string results. Inside this class, YES also means "an override value was
        /// found" in UseDotNetPromptTesting, GetBoolFromConfig and GetStringFromConfig.
        /// </summary>
        internal static readonly string ReturnValue_AnError = "AnError";
        internal static readonly string ReturnValue_YES = "YES";
        internal static readonly string ReturnValue_NO = "NO";

        /// <summary>
        /// Set after a log append throws; from then on WriteToLog returns at once, because nothing
        /// shown resets it.
        /// </summary>
        static bool m_LogFailed = false;

        /// <summary>
        /// Name of the container element in the override XML; the other Element_ names are looked
        /// up as direct children of the first such container.
        /// </summary>
        internal static readonly string DotNetPromptTestingFileElement = "DotNetPromptTesting";
        internal static readonly string Element_EnableDotNetPromptTesting = "EnableDotNetPromptTesting";
        internal static readonly string Element_WindowsServer = "WindowsServer";
        internal static readonly string Element_UserAdministrator = "UserAdministrator";
        internal static readonly string Element_EnableAdvancedDotNetPromptTesting = "EnableAdvancedDotNetPromptTesting";
        internal static readonly string Element_DotNet461Installed = "DotNet461Installed";
        internal static readonly string Element_LatestDotNetVersion = "LatestDotNetVersion";


        /// <summary>
        /// Tells UseDotNetPromptTesting whether to read the element through GetBoolFromConfig or
        /// GetStringFromConfig.
        /// </summary>
        internal enum OutputResultType
        {
            Bool = 0,

            String
        };

        static string m_DotNetPromptTestingFileFullPath = "";
        /// <summary>
        /// Write-only. Given a folder such as C:\App, it stores C:\App\Prerequisite followed by the
        /// testing file name, and every later override lookup reads that path.
        /// </summary>
        internal static string DotNetPromptTestingFileFullPath
        {
            set
            {
                m_DotNetPromptTestingFileFullPath = value;

                try
                {
                    // If Path.Combine throws, the empty catch leaves the field holding the raw
                    // argument.
                    m_DotNetPromptTestingFileFullPath = Path.Combine(m_DotNetPromptTestingFileFullPath, PrerequisiteSubfolder);
                    m_DotNetPromptTestingFileFullPath = Path.Combine(m_DotNetPromptTestingFileFullPath, DotNetPromptTestingFileName);
                }
                catch { }                             
            }
        }

        /// <summary>
        /// Binds to an shlwapi.dll export by its ordinal rather than by name; the call returns true
        /// when the OS matches the queried value.
        /// </summary>
        [DllImport("shlwapi.dll", SetLastError = true, EntryPoint = "#437")]
        private static extern bool IsOS(int os);



        /// <summary>
        /// Returns the advanced override's string, or else a version name from the registry,
        /// "Version higher than 4.6.1", or CannotResolve. The out exception is set only when the
        /// registry read throws.
        /// </summary>
        internal static string GetLatestDotNetFrameworkVersion(out Exception exception, string logFileName, string ownerClass)
        {
            WriteToLog(logFileName, ownerClass, string.Format("\t Function: GetLatestDotNetFrameworkVersion Step: 1 logFileName = {0} ownerClass = {1}", logFileName, ownerClass));

            exception = null;

            bool dotNetPromptTestingResultBool = false;
            string dotNetPromptTestingResultString = null;

            // The advanced flag, not the plain one, gates this override, and the string it yields
            // is returned as is, even when it is empty.
            string dotNetPromptTestingUseReturnValue_AdvancedTesting = UseDotNetPromptTesting(out exception, logFileName, ownerClass, Element_EnableAdvancedDotNetPromptTesting, out dotNetPromptTestingResultBool, out dotNetPromptTestingResultString, Element_LatestDotNetVersion, OutputResultType.String);

            if (dotNetPromptTestingUseReturnValue_AdvancedTesting.Equals(ReturnValue_YES))
            {
                WriteToLog(logFileName, ownerClass, string.Format("\t Function: GetLatestDotNetFrameworkVersion Step: 1 result value: dotNetPromptTestingResult = {0}", dotNetPromptTestingResultString));

                return dotNetPromptTestingResultString;
            }

            WriteToLog(logFileName, ownerClass, "\t Function: GetLatestDotNetFrameworkVersion Step: 2 Get Real Value - not dotNetPromptTesting");

            // Clears any exception left by the override lookup, so callers see only registry
            // failures.
            exception = null;

            try
            {
                // If the key is missing, OpenSubKey returns null and the next call throws; the
                // catch records it and CannotResolve is returned.
                var dotNetKey = Registry.LocalMachine.OpenSubKey(DotNetInstalledVersionRegistryKey, false);

                var subKeyNames = dotNetKey.GetSubKeyNames();
                // Only the last name in the returned array is examined; an empty array makes Last
                // throw into the catch.
                var subKeyName = subKeyNames.Last();

                // Maps "v4.0" onto "v4" so both names take the Release-number branch.
                if (subKeyName.Equals("v4.0"))
                {
                    subKeyName = "v4";
                }

                if (subKeyName.Equals("v4"))
                {
                    var versionKey = dotNetKey.OpenSubKey(subKeyName + @"\Full", false);

                    // The cast throws when Release is absent or is not an int, and the outer catch
                    // handles it.
                    var versionValue = (int)versionKey.GetValue(DotNetFramework4VersionRegistryString);

                    var length = DotNet4Versions.GetLength(0);

                    // Any Release value greater than the last table row gives the generic text
                    // without a lookup.
                    if (versionValue > int.Parse(DotNet4Versions[length - 1, 0]))
                    {
                        return "Version higher than 4.6.1";
                    }

                    var dotNetValueAsString = versionValue.ToString();

                    // This is an exact text match. A value at or below the cut-off that is not in
                    // the table falls through to CannotResolve, and the exception stays null.
                    for (var i = 0; i < length; i++)
                    {
                        if (dotNetValueAsString.Equals(DotNet4Versions[i, 0]))
                        {
                            return DotNet4Versions[i, 1];
                        }
                    }

                    return CannotResolve;

                }
                else
                {
                    // For older framework subkeys the stored Version text is returned as is, with
                    // no table lookup.
                    var versionKey = dotNetKey.OpenSubKey(subKeyName, false);

                    var version = (string)versionKey.GetValue(DotNetFrameworkLower4VersionRegistryString);

                    return version;
                }


            }
            catch (Exception ex)
            {
                exception = ex;
            }

            return CannotResolve;
        }


        /// <summary>
        /// Reads MajorVersion and MinorVersion under InetStp and joins them as "major.minor", so 10
        /// and 0 give "10.0". A missing key or either value missing gives CannotResolve without an
        /// exception.
        /// </summary>
        internal static string GetIisVersion(out Exception exception, string logFileName, string ownerClass)
        {
            exception = null;

            try
            {
                using (var iisKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\InetStp", false))
                {
                    if (iisKey != null)
                    {
                        // -1 is the default that marks an absent value; a value that is not an int
                        // makes the cast throw into the catch.
                        var majorVersion = (int)iisKey.GetValue("MajorVersion", -1);
                        var minorVersion = (int)iisKey.GetValue("MinorVersion", -1);

                        if (majorVersion != -1 && minorVersion != -1)
                        {
                            return string.Format("{0}.{1}", majorVersion, minorVersion);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            return CannotResolve;
        }

        internal static string GetComputerName(out Exception exception, string logFileName, string ownerClass)
        {
            exception = null;

            try
            {
                return Environment.MachineName;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            return CannotResolve;
        }

        internal static string GetUserName(out Exception exception)
        {
            exception = null;

            try
            {
                return Environment.UserName;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            return CannotResolve;
        }

        /// <summary>
        /// Returns "True" or "False" (bool.ToString), or CannotResolve after an exception. The
        /// plain enable flag and the UserAdministrator element can override the real check.
        /// </summary>
        internal static string IsUserAdministrator(out Exception exception, string logFileName, string ownerClass)
        {
            exception = null;

            bool dotNetPromptTestingResult = false;

            string dotNetPromptTestingUseResult = "";


            // On the override path the out exception is whatever the config read left; on the real
            // path it is reset below.
            string dotNetPromptTestingUseReturnValue = UseDotNetPromptTesting(out exception, logFileName, ownerClass, Element_EnableDotNetPromptTesting, out dotNetPromptTestingResult, out dotNetPromptTestingUseResult, Element_UserAdministrator, OutputResultType.Bool);

            if (dotNetPromptTestingUseReturnValue.Equals(ReturnValue_YES))
            {
                WriteToLog(logFileName, ownerClass, string.Format("\t Function: IsUserAdministrator Step: 1 dotNetPromptTesting result value: dotNetPromptTestingResult = {0}", dotNetPromptTestingResult));

                return dotNetPromptTestingResult.ToString();
            }

            WriteToLog(logFileName, ownerClass, "\t Function: IsUserAdministrator Step: 2 Get Real Value - not dotNetPromptTesting");

            exception = null;

            try
            {

                // The WinNT provider with "." binds to the local machine's Administrators group.
                using (var userAdministratorsGroup = new DirectoryEntry("WinNT://./Administrators,group"))
                {
                    // Matches the member's SID with the user's and with the user's groups, so a
                    // same-named account from another domain is no match, and a member group that
                    // holds the user is.
                    WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
                    // Members returns native member objects; each one is wrapped in a
                    // DirectoryEntry and disposed. The loop stops at the first match.
                    foreach (object member in (System.Collections.IEnumerable)userAdministratorsGroup.Invoke("Members", new object[0]))
                    {
                        using (var memberEntry = new DirectoryEntry(member))
                        {
                            // Reads the member's SID from its objectSid bytes, starting at offset
                            // 0.
                            SecurityIdentifier memberSid = new SecurityIdentifier((byte[])memberEntry.Properties["objectSid"].Value, 0);
                            if (memberSid.Equals(currentUser.User) || currentUser.Groups.Contains(memberSid))
                            {
                                WriteToLog(logFileName, ownerClass, "\t Function: IsUserAdministrator Step: 3 real result value: true");
                                return true.ToString();
                            }                            
                        }                       
                    }

                    WriteToLog(logFileName, ownerClass, "\t Function: IsUserAdministrator Step: 24 real result value: false");
                    return false.ToString();
                }            
            }
            catch (Exception ex)
            {
                WriteToLog(logFileName, ownerClass, "\t Function: IsUserAdministrator Step: 5 EXCEPTION");

                exception = ex;
            }

            // Reached only after the catch, because both branches of the try return.
            WriteToLog(logFileName, ownerClass, "\t Function: IsUserAdministrator Step: 6 EXCEPTION");
            return CannotResolve;
        }

        /// <summary>
        /// Builds the name from ProductName and CSDVersion and adds "Microsoft " when the name
        /// lacks it, so "Windows 7 Professional" with "Service Pack 1" gives "Microsoft Windows 7
        /// Professional Service Pack 1". An empty ProductName gives CannotResolve.
        /// </summary>
        internal static string GetOperatingSystem(out Exception exception, string logFileName, string ownerClass)
        {
            exception = null;

            try
            {
                var productName = GetRegistryLocalMachineString(RegistryLocalMachineCurrentVersionPath, ProducrNameSubKey);
                var csdVersion = GetRegistryLocalMachineString(RegistryLocalMachineCurrentVersionPath, CSDVersionSubKey);

                if (!string.IsNullOrEmpty(productName))
                {
                    return (productName.StartsWith("Microsoft") ? "" : "Microsoft ") + productName + (!string.IsNullOrEmpty(csdVersion) ? " " + csdVersion : "");
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            return CannotResolve;

        }

        /// <summary>
        /// Returns "True" or "False" from the plain-flag override (WindowsServer element) or from
        /// IsOS; if the native call throws, for example because the export can't be found, it
        /// returns CannotResolve.
        /// </summary>
        internal static string IsWindowsServer(out Exception exception, string logFileName, string ownerClass)
        {
            exception = null;

            bool dotNetPromptTestingResult = false;

            string dotNetPromptTestingUseResult = "";

            string dotNetPromptTestingUseReturnValue = UseDotNetPromptTesting(out exception, logFileName, ownerClass, Element_EnableDotNetPromptTesting, out dotNetPromptTestingResult, out dotNetPromptTestingUseResult, Element_WindowsServer, OutputResultType.Bool);

            if (dotNetPromptTestingUseReturnValue.Equals(ReturnValue_YES))
            {                  
                WriteToLog(logFileName, ownerClass, string.Format("\t Function: IsWindowsServer Step: 1 dotNetPromptTestingResult value: dotNetPromptTestingResult = {0}", dotNetPromptTestingResult));

                return dotNetPromptTestingResult.ToString();
            }

            WriteToLog(logFileName, ownerClass, "\t Function: IsWindowsServer Step: 2 Get Real Value - not dotNetPromptTesting");

            exception = null;

            try
            {                
                return IsOS(OS_ANYSERVER) ? true.ToString() : false.ToString();
            }
            catch (Exception ex)
            {
                exception = ex;
            }       

            return CannotResolve;
        }


        /// <summary>
        /// Returns YES, NO or AnError; the bool testing override answers YES or NO as well.
        /// </summary>
        internal static string RequiredDotNetInstalled(out Exception exception, string logFileName, string ownerClass, string destinationFolder)
        {
            // The steps run in order: advanced override, marker file, registry version, then
            // marker creation. A marker from an earlier passing run therefore skips the registry
            // completely.
            exception = null;

            WriteToLog(logFileName, ownerClass, string.Format("\t Function: RequiredDotNetInstalled Step: 1 destinationFolder = {0}", destinationFolder));

            bool dotNetPromptTestingResult = false;

            string dotNetPromptTestingUseResult = "";

            // Uses the advanced flag; the bool from DotNet461Installed becomes YES or NO directly.
            string dotNetPromptTestingUseReturnValue = UseDotNetPromptTesting(out exception, logFileName, ownerClass, Element_EnableAdvancedDotNetPromptTesting, out dotNetPromptTestingResult, out dotNetPromptTestingUseResult, Element_DotNet461Installed, OutputResultType.Bool);

            if (dotNetPromptTestingUseReturnValue.Equals(ReturnValue_YES))
            {
                WriteToLog(logFileName, ownerClass, string.Format("\t Function: RequiredDotNetInstalled Step: 2 dotNetPromptTestingResult value: dotNetPromptTestingResult = {0}", dotNetPromptTestingResult));

                return dotNetPromptTestingResult ? ReturnValue_YES : ReturnValue_NO;
            }

            // real testing

            WriteToLog(logFileName, ownerClass, "\t Function: RequiredDotNetInstalled Step: 3 Test Real result value (not dotNetPromptTesting)");

            exception = null;

            // Set before the try so the same combined path can be used again at the end to create
            // the marker.
            string dotNetInstalledFile = destinationFolder;

            try
            {
                dotNetInstalledFile = Path.Combine(dotNetInstalledFile, PrerequisiteSubfolder);
                dotNetInstalledFile = Path.Combine(dotNetInstalledFile, DotNet461InstalledFileName);

                WriteToLog(logFileName, ownerClass, string.Format("\t Function: RequiredDotNetInstalled Step: 4 dotNetInstalledFile = {0}", dotNetInstalledFile));
                
                if (File.Exists(dotNetInstalledFile))
                {
                    WriteToLog(logFileName, ownerClass, "\t Function: RequiredDotNetInstalled Step: 5 dotNetInstalledFile exists");

                    return SystemInfoProvider.ReturnValue_YES;
                }
            }
            catch(Exception ex)
            {
                // A failure while checking the marker is only logged and not stored in exception;
                // the method goes on to the registry check.
                WriteToLog(logFileName, ownerClass, string.Format("Function: RequiredDotNetInstalled Step: 6 EXCEPTION = {0}", GetExceptionMessage(ex)));
            }


            WriteToLog(logFileName, ownerClass, "\t Function: RequiredDotNetInstalled Step: 7");

            // An exception from this call is the only way the method returns AnError.
            string dotNetValue = GetLatestDotNetFrameworkVersion(out exception, logFileName, ownerClass);

            if (exception != null)
            {
                WriteToLog(logFileName, ownerClass, "\t Function: RequiredDotNetInstalled Step: 8");

                return ReturnValue_AnError;
            }

            WriteToLog(logFileName, ownerClass, string.Format("\t Function: RequiredDotNetInstalled Step 9 latestDotNetVersion = {0} required dot net version = {1}", dotNetValue, RequiredDotNetVersion));

            // Text comparison: "4.5.2" is below "4.6.1" and "Version higher than 4.6.1" sorts
            // above it. "Cannot resolve" would sort above it too, so it gives NO before comparing.
            if (dotNetValue.Equals(CannotResolve) || dotNetValue.CompareTo(RequiredDotNetVersion) < 0)
            {
                WriteToLog(logFileName, ownerClass, "\t Function: RequiredDotNetInstalled Step 10 latestDotNetVersion is not equals to required dot net version");

                return SystemInfoProvider.ReturnValue_NO;
            }

            // If all checkings are OK - version required or higher - create DotNet461Installed empty file.

            try
            {
                WriteToLog(logFileName, ownerClass, string.Format("\t Function: RequiredDotNetInstalled Step 11 latestDotNetVersion is required version. Create DotNet461Installed empty file {0}", dotNetInstalledFile));
                
                // Creates an empty marker and disposes the returned stream at once, so the file
                // handle is released and later File.Exists checks work.
                File.Create(dotNetInstalledFile).Dispose();                
            }
            catch (Exception ex)
            {
                // A failed marker creation is reported through exception, but the answer is still
                // YES, because the version check has already passed.
                exception = ex;
            }

            return SystemInfoProvider.ReturnValue_YES;
        }


        

        
       
        /// <summary>
        /// Returns CannotResolve when the key is missing, otherwise the value cast to string. The
        /// cast throws for a non-string value, and the callers' try blocks catch that.
        /// </summary>
        private static string GetRegistryLocalMachineString(string path, string key)
        {
            using (var registryKey = Registry.LocalMachine.OpenSubKey(path, false))
            {
                if (registryKey == null)
                {
                    return CannotResolve;
                }

                return (string)registryKey.GetValue(key);
            }
        }

        /// <summary>
        /// Uses the inner exception's message when there is one, because that usually carries the
        /// underlying cause.
        /// </summary>
        private static string GetExceptionMessage(Exception exception)
        {
            return exception.InnerException != null ? exception.InnerException.Message : exception.Message;
        }

        /// <summary>
        /// Has two stages. First the enable element (parentElement) must parse as true. Then
        /// elementName is read as a bool or a string according to outputType. It returns YES only
        /// if both reads succeed; otherwise the out values keep false and "". The out exception
        /// reflects the last read made.
        /// </summary>
        internal static string UseDotNetPromptTesting(out Exception exception, string logFileName, string ownerClass, string parentElement, out bool requiredBoolResult, out string requiredStringResult, string elementName, OutputResultType outputType)
        {
            WriteToLog(logFileName, ownerClass, string.Format("\tFunction: UseDotNetPromptTesting Step: 1 logFileName = {0}\n\t ownerClass = {1}\n\t elementName = {2}", logFileName, ownerClass, elementName));

            requiredStringResult = "";
            requiredBoolResult = false;

            bool dotNetPromptTestingResult;

            // The parameter named parentElement is passed here as the child element name, looked
            // up under the DotNetPromptTesting container.
            var dotNetPromptTestingTestingResult_UseDotNetPromptTestingElement = GetBoolFromConfig(out exception, logFileName, ownerClass, m_DotNetPromptTestingFileFullPath, DotNetPromptTestingFileElement, parentElement, false, out dotNetPromptTestingResult);

            // A flag that parses cleanly but reads "false" disables the override the same way as a
            // missing file.
            if ((!string.IsNullOrEmpty(dotNetPromptTestingTestingResult_UseDotNetPromptTestingElement) && dotNetPromptTestingTestingResult_UseDotNetPromptTestingElement.Equals(ReturnValue_YES)) && dotNetPromptTestingResult == true)
            {
                WriteToLog(logFileName, ownerClass, "\t Function: UseDotNetPromptTesting Step: 2 enable dotNetPromptTesting");

                string dotNetPromptTestingTestingResult_UseDotNetPromptTestingElementAndSpecialItem = "";

                if (outputType == OutputResultType.Bool)
                {
                    dotNetPromptTestingTestingResult_UseDotNetPromptTestingElementAndSpecialItem = GetBoolFromConfig(out exception, logFileName, ownerClass, m_DotNetPromptTestingFileFullPath, DotNetPromptTestingFileElement, elementName, false, out requiredBoolResult);
                    WriteToLog(logFileName, ownerClass, string.Format("\tFunction: UseDotNetPromptTestingReturnValue Step: 3 returnValue = {0}\n\t requiredBoolResult = {1}\n\t", dotNetPromptTestingTestingResult_UseDotNetPromptTestingElementAndSpecialItem, requiredBoolResult));
                }
                else if (outputType == OutputResultType.String)
                {
                    dotNetPromptTestingTestingResult_UseDotNetPromptTestingElementAndSpecialItem = GetStringFromConfig(out exception, logFileName, ownerClass, m_DotNetPromptTestingFileFullPath, DotNetPromptTestingFileElement, elementName, "", out requiredStringResult);
                    WriteToLog(logFileName, ownerClass, string.Format("\tFunction: UseDotNetPromptTestingReturnValue Step: 4 returnValue = {0}\n\t requiredStringResult = {1}\n\t", dotNetPromptTestingTestingResult_UseDotNetPromptTestingElementAndSpecialItem, requiredStringResult));
                }

                // For String output, an empty element still counts as found and returns YES.
                if (!string.IsNullOrEmpty(dotNetPromptTestingTestingResult_UseDotNetPromptTestingElementAndSpecialItem) && dotNetPromptTestingTestingResult_UseDotNetPromptTestingElementAndSpecialItem.Equals(ReturnValue_YES))
                {
                    WriteToLog(logFileName, ownerClass, "\t Function: UseDotNetPromptTestingReturnValue Step: 5 return YES");
                    return ReturnValue_YES;
                }
            }
            
            WriteToLog(logFileName, ownerClass, "\t Function: UseDotNetPromptTestingReturnValue Step: 6 return NO");

            return ReturnValue_NO;
        }


        /// <summary>
        /// Appends a line that starts with a newline and an invariant-culture timestamp in
        /// dd-MM-yyyy HH:mm:ss.fff format. Any failure is swallowed and turns logging off.
        /// </summary>
        static void WriteToLog(string logFileName, string className, string msg)
        {
            if (m_LogFailed)
            {
                return;
            }

            try
            {
                var timestamp = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture);
                System.IO.File.AppendAllText(logFileName, "\n " + timestamp + "      Class: " + className + " " + msg);
            }
            catch { m_LogFailed = true; }
        }

        /// <summary>
        /// Returns YES only when the file exists, the container exists and the first container's
        /// child reads exactly "true" or "false"; otherwise it returns null and resultValue keeps
        /// defaultValue. A container without that child makes Value throw inside the Select; this
        /// is caught, and exception is set.
        /// </summary>
        private static string GetBoolFromConfig(out Exception exception, string logFileName, string ownerClass, string xmlFileFullPath, string parentElementName, string elementName, bool defaultValue, out bool resultValue)
        {
            XElement parsedContent;
            XElement itemElement;

            string resultString;

            exception = null;

            WriteToLog(logFileName, ownerClass, string.Format("\tFunction: GetBoolFromConfig Step: 1 xmlFileFullPath = {0}\n\t parentElementName = {1}\n\t elementName = {2}\n\t defaultValue = {3}", xmlFileFullPath, parentElementName, elementName, defaultValue));

            resultValue = defaultValue;

            try
            {

                if (File.Exists(xmlFileFullPath))
                {
                    WriteToLog(logFileName, ownerClass, "\t Function: GetBoolFromConfig Step: 2 file exists");

                    // The reader rejects DTDs and resolves no external resources; a document with
                    // a DTD raises an XmlException, which the catch handles.
                    using (var reader = XmlReader.Create(xmlFileFullPath, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                    {
                        parsedContent = XElement.Load(reader);
                    }
                    itemElement = parsedContent.Descendants(parentElementName).FirstOrDefault();

                    if (itemElement != null)
                    {
                        WriteToLog(logFileName, ownerClass, "\t Function: GetBoolFromConfig Step: 3 parentElementName exists");
                        // Only the first container counts; a later duplicate container is ignored.
                        resultString = parsedContent.Descendants(parentElementName).Select(c => c.Element(elementName).Value).FirstOrDefault();

                        WriteToLog(logFileName, ownerClass, string.Format("\t Function: GetBoolFromConfig Step: 4 resultString = {0}", resultString));

                        // The match is case-sensitive, so "True" is rejected even though
                        // bool.TryParse would accept it.
                        if (resultString.Equals("false") || resultString.Equals("true"))
                        {
                            bool.TryParse(resultString, out resultValue);

                            WriteToLog(logFileName, ownerClass, string.Format("\t Function: GetBoolFromConfig Step: 5 return ReturnValue_YES resultValue = {0}", resultValue));
                            
                            return ReturnValue_YES;
                        }                        
                    }
                }
                
            }
            catch (Exception ex)
            {
                exception = ex;
                WriteToLog(logFileName, ownerClass, string.Format("\t Function: GetBoolFromConfig Step: 5 EXCEPTION = {0}", GetExceptionMessage(ex)));
            }


            WriteToLog(logFileName, ownerClass, "\t Function: GetBoolFromConfig Step: 6 return null");

            return null;
        }


        /// <summary>
        /// Works like GetBoolFromConfig but accepts any text, including empty text. It returns YES
        /// as soon as the container is found and the child can be read.
        /// </summary>
        private static string GetStringFromConfig(out Exception exception, string logFileName, string ownerClass, string xmlFileFullPath, string parentElementName, string elementName, string defaultValue, out string resultValue)
        {
            XElement parsedContent;
            XElement itemElement;

            exception = null;

            WriteToLog(logFileName, ownerClass, string.Format("\tFunction: GetBoolFromConfig Step: 1 xmlFileFullPath = {0}\n\t parentElementName = {1}\n\t elementName = {2}\n\t defaultValue = {3}", xmlFileFullPath, parentElementName, elementName, defaultValue));

            resultValue = defaultValue;

            try
            {

                if (File.Exists(xmlFileFullPath))
                {
                    WriteToLog(logFileName, ownerClass, "\t Function: GetStringFromConfig Step: 2 file exists");

                    using (var reader = XmlReader.Create(xmlFileFullPath, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                    {
                        parsedContent = XElement.Load(reader);
                    }
                    itemElement = parsedContent.Descendants(parentElementName).FirstOrDefault();

                    if (itemElement != null)
                    {
                        WriteToLog(logFileName, ownerClass, "\t Function: GetStringFromConfig Step: 3 parentElementName exists");
                        
                        resultValue = parsedContent.Descendants(parentElementName).Select(c => c.Element(elementName).Value).FirstOrDefault();

                        WriteToLog(logFileName, ownerClass, string.Format("\t Function: GetStringFromConfig Step: 4 resultString = {0}", resultValue));                                            
    
                        return ReturnValue_YES;                                             
                    }
                }

            }
            catch (Exception ex)
            {
                exception = ex;
                WriteToLog(logFileName, ownerClass, string.Format("\t Function: GetStringFromConfig Step: 5 EXCEPTION = {0}", GetExceptionMessage(ex)));
            }

            WriteToLog(logFileName, ownerClass, "\t Function: GetStringFromConfig Step: 6 return null");

            return null;
        }
    }
    #endregion

}
