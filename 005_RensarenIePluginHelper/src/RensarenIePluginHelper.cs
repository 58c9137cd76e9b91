/*
 * Exposes one DoAction entry point to COM clients. It takes an action name and a
 * semicolon-separated argument string, and it answers with short status strings such as YES, NO or
 * an error code. Each call first reads the user's special folders and resets a log file in the
 * temp directory, then dispatches to a handler. The handler checks the argument count, maps a
 * folder pattern to a folder and hands that folder to SystemInfoProvider through a static property
 * before calling the matching query. DeleteLogFile sets the log path that WriteToLog reads, so it
 * must run before any logging in a call.
 */
namespace RensarenIePluginHelper {
    using System;
    using System.IO;
    using System.Diagnostics;
    using System.Runtime.InteropServices;

    using win = System.Windows.Forms;

    /// <summary>
    /// AutoDispatch gives late-bound IDispatch access, so callers can reach DoAction by name. The
    /// ProgId is the name COM clients use to create the object.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [Guid("1A17649B-F6D7-4CFF-9037-44DA515498E3")]
    [ProgId("RensarenIePluginHelper.RensarenIePluginHelper")]
    [ComDefaultInterface(typeof(IRensarenIePluginHelper))]
    // has to be public for ComVisible
    public class RensarenIePluginHelper : IRensarenIePluginHelper, IObjectSafety {
        /// <summary>
        /// Bit flags combined with OR. The two UNTRUSTED values together give 0x1 | 0x2 = 3.
        /// </summary>
        public enum ObjectSafetyOptions {
            INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001,
            INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002,
            INTERFACE_USES_DISPEX = 0x00000004,
            INTERFACE_USES_SECURITY_MANAGER = 0x00000008,
        };

        /// <summary>
        /// These names are const rather than readonly because the switch in DoAction needs
        /// compile-time constants as case labels.
        /// </summary>
        private const string ActionName_CheckIfRequiredDotNetInstalled = "CheckIfRequiredDotNetInstalled";
        private const string ActionName_IsUserAdministrator = "IsUserAdministrator";
        private const string ActionName_IsWindowsServer = "IsWindowsServer";
        private const string ActionName_IsPluginInstallPostPromptInstallDotNetOpen = "IsPluginInstallPostPromptInstallDotNetOpen";

        /// <summary>
        /// This is the exact number of semicolon-separated parts each action expects. ParseArgs
        /// rejects any other count.
        /// </summary>
        private readonly int ActionArgsNum_CheckDotNetVersion = 1;
        private readonly int ActionArgsNum_IsUserAdministrator = 1;
        private readonly int ActionArgsNum_IsWindowsServer = 1;
        private readonly int ActionArgsNum_IsPluginInstallPostPromptInstallDotNetOpen = 0;

        /// <summary>
        /// These are the only strings DoAction returns itself. The .NET check alone may return
        /// whatever SystemInfoProvider produces.
        /// </summary>
        private readonly string ReturnValue_AnError = "AnError";
        private readonly string ReturnValue_WrongAction = "WrongAction";
        private readonly string ReturnValue_ArgumentsError = "ArgumentsError";
        private readonly string ReturnValue_YES = "YES";
        private readonly string ReturnValue_NO = "NO";

        private readonly char ArgsDelimiter = ';';

        /// <summary>
        /// The file lives in the temp folder and is deleted at the start of every DoAction call, so
        /// it only holds the latest call.
        /// </summary>
        private readonly string LogFileName = "RENSAREN_Plugin_RensarenIePluginHelper.log";

        /// <summary>
        /// Callers pass these literal tokens as the first argument. They are matched exactly,
        /// including case, and are not expanded as environment variables.
        /// </summary>
        private readonly string DestinationRootFolderPattern_AppData = "%AppData%";
        private readonly string DestinationRootFolderPattern_LocalAppData = "%LocalAppData%";
        private readonly string DestinationRootFolderPattern_ProgramFiles = "%ProgramFiles%";
        private readonly string DestinationRootFolderPattern_ProgramFilesX86 = "%ProgramFiles(x86)%";

        private readonly string AlrivoSubfolder = "Alrivo";
        private readonly string ApplicationsSubfolder = "Applications";

        private readonly string CheckDotNetVersionConsoleProcessName = "CheckDotNetVersionConsole";

        private readonly string ClassName = "RensarenIePluginHelper";

        /// <summary>
        /// These are filled by SetSystemFolders on every DoAction call and read by
        /// GetDestinationFolderByPattern.
        /// </summary>
        private string AppDataPath = null;
        private string LocalAppDataPath = null;
        private string ProgramFilesPath = null;
        private string ProgramFilesX86Path64in32 = null;
        private string ProgramFilesX86Path64in64 = null;

        /// <summary>
        /// Once this is true it is never reset in this class, so one failed log write silences
        /// logging for the rest of the object's life.
        /// </summary>
        private bool m_LogFailed = false;
        private string m_LogFileFullPath;

        /// <summary>
        /// Unknown action names return WrongAction without running any handler. Folder lookup and
        /// the log reset still happen first.
        /// </summary>
        public string DoAction(string action, string args) {
            // If this fails, the log path has not been set yet for this call, so the failure is
            // shown to the user in a message box.
            if (!SetSystemFolders()) {
                win.MessageBox.Show("Cannot get system folders. Please contact to administrator");
                return ReturnValue_AnError;
            }

            DeleteLogFile();
            WriteToLog(string.Format("\t Function: DoAction Step 1  action = {0} args = {1}", action, args));

            switch (action) {
                case ActionName_CheckIfRequiredDotNetInstalled:
                    return DoActionCheckIfRequiredDotNetInstalled(args, ActionArgsNum_CheckDotNetVersion);
                case ActionName_IsUserAdministrator:
                    return DoActionIsUserAdministrator(args, ActionArgsNum_IsUserAdministrator);
                case ActionName_IsWindowsServer:
                    return DoActionIsWindowsServer(args, ActionArgsNum_IsWindowsServer);
                case ActionName_IsPluginInstallPostPromptInstallDotNetOpen:
                    return DoActionIsPluginInstallPostPromptInstallDotNetOpen(args, ActionArgsNum_IsPluginInstallPostPromptInstallDotNetOpen);
                default:
                    return ReturnValue_WrongAction;
            }
        }

        /// <summary>
        /// Example: args "%LocalAppData%" splits into one part. That part resolves to
        /// LocalApplicationData\Alrivo, which is then passed to the .NET check. Any exception
        /// reported through the out parameter becomes AnError.
        /// </summary>
        private string DoActionCheckIfRequiredDotNetInstalled(string args, int argsNum) {
            string[] argsArray = ParseArgs(args, argsNum);
            if (argsArray == null) {
                return ReturnValue_ArgumentsError;
            }

            // This must come before the SystemInfoProvider call, because that provider reads the
            // static path that this method sets.
            SetDotNetPromptTestingFile(argsArray[0]);

            string destinationFolder = GetDestinationFolderByPattern(argsArray[0]);
            WriteToLog(string.Format("Function: DoActionCheckIfRequiredDotNetInstalled Step: 1 destinationFolder = {0}", destinationFolder));

            Exception exception;
            string result = SystemInfoProvider.RequiredDotNetInstalled(out exception, m_LogFileFullPath, ClassName,destinationFolder);
            if (exception != null) {
                return ReturnValue_AnError;
            }

            return result;
        }

        /// <summary>
        /// The argument is used only to set the provider's folder path. SystemInfoProvider reports
        /// "True" as a string, which is turned into YES and anything else into NO.
        /// </summary>
        private string DoActionIsUserAdministrator(string args, int argsNum) {
            string[] argsArray = ParseArgs(args, argsNum);
            if (argsArray == null) {
                return ReturnValue_ArgumentsError;
            }

            SetDotNetPromptTestingFile(argsArray[0]);

            Exception exception;
            string result = SystemInfoProvider.IsUserAdministrator(out exception, m_LogFileFullPath, ClassName);

            if (exception != null) {
                return ReturnValue_AnError;
            }

            // true.ToString() is "True", so the comparison is case-sensitive against the
            // provider's output.
            return result.Equals(true.ToString()) ? ReturnValue_YES : ReturnValue_NO;
        }

        private string DoActionIsWindowsServer(string args, int argsNum) {
            string[] argsArray = ParseArgs(args, argsNum);
            if (argsArray == null) {
                return ReturnValue_ArgumentsError;
            }

            SetDotNetPromptTestingFile(argsArray[0]);

            Exception exception;
            string result = SystemInfoProvider.IsWindowsServer(out exception, m_LogFileFullPath, ClassName);
            if (exception != null) {
                return ReturnValue_AnError;
            }

            return result.Equals(true.ToString()) ? ReturnValue_YES : ReturnValue_NO;
        }
        
        /// <summary>
        /// This takes no arguments, so only a null or empty args string passes ParseArgs here.
        /// </summary>
        private string DoActionIsPluginInstallPostPromptInstallDotNetOpen(string args, int argsNum) {
            string[] argsArray = ParseArgs(args, argsNum);
            if (argsArray == null) {
                return ReturnValue_ArgumentsError;
            }

            return RunningExecutableProcess(CheckDotNetVersionConsoleProcessName) ? ReturnValue_YES : ReturnValue_NO;
        }

        /// <summary>
        /// This returns null when the part count differs from argsNum. A null args string with a
        /// nonzero argsNum throws inside Split, the exception is logged, and argsArray stays null,
        /// so null is returned too. An empty string with argsNum 1 gives one empty part and passes.
        /// </summary>
        private string[] ParseArgs(string args, int argsNum) {
            // Without this case, Split would yield one empty element, and a count of 1 would never
            // equal 0.
            if (string.IsNullOrEmpty(args) && argsNum == 0) {
                return new string[1] { "" };    // by convenction when args are empty and argsNum is 0 method should return array of one element contains empty string
            }

            string[] argsArray = null;
            try {
                argsArray = args.Split(ArgsDelimiter);
                if (argsArray.Length != argsNum) {
                    WriteToLog(string.Format("Function: ParseArgs Step: 1 argsArray.Length = {0} is not equals to argsNum = {1}", argsArray.Length, argsNum));
                    return null;
                }
            } catch (Exception exception) {
                WriteToLog(string.Format("Function: ParseArgs Step: 2 EXCEPTION = {0}", GetExceptionMessage(exception)));
            }

            return argsArray;
        }

        /// <summary>
        /// GetProcessesByName matches the process name without its ".exe" extension and returns an
        /// empty array when nothing matches. Any exception is reported as not running.
        /// </summary>
        private bool RunningExecutableProcess(string processName) {
            try {
                Process[] processes = Process.GetProcessesByName(processName);

                return processes != null && processes.Length > 0;
            } catch {
                return false;
            }
        }

        private void DeleteLogFile() {
            try {
                // The path is recomputed on every call and is the only place m_LogFileFullPath is
                // set.
                m_LogFileFullPath = Path.Combine(Path.GetTempPath(), LogFileName);

                if (File.Exists(m_LogFileFullPath)) {
                    File.Delete(m_LogFileFullPath);
                }
            } catch {
                m_LogFailed = true;
            }
        }

        /// <summary>
        /// Each entry starts with a newline and an invariant-culture timestamp followed by the
        /// class name. Any write error turns logging off instead of throwing to the COM caller.
        /// </summary>
        private void WriteToLog(string msg) {

            if (m_LogFailed) {
                return;
            }

            try {
                string msgDateTime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
                File.AppendAllText(m_LogFileFullPath, "\n " + msgDateTime + "      Class: " + ClassName + " " + msg);
            } catch {
                m_LogFailed = true;
            }
        }

        /// <summary>
        /// Only one level of nesting is unwrapped. If there is an inner exception, its message
        /// replaces the outer one.
        /// </summary>
        private string GetExceptionMessage(Exception exception) {
            return exception.InnerException != null ? exception.InnerException.Message : exception.Message;
        }

        private bool SetSystemFolders() {
            try {
                AppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                LocalAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                ProgramFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                // Both the ProgramFiles(x86) and PROGRAMFILES(X86) spellings are read. Only the
                // second is used when resolving %ProgramFiles(x86)%.
                ProgramFilesX86Path64in32 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                ProgramFilesX86Path64in64 = Environment.GetEnvironmentVariable("PROGRAMFILES(X86)");
            } catch (Exception exception) {
                WriteToLog(string.Format("Function: SetSystemFolders Step: 1 EXCEPTION = {0}", GetExceptionMessage(exception)));
                return false;
            }

            return true;
        }

        /// <summary>
        /// An unknown pattern leaves the root empty, giving the relative path "Alrivo". If the
        /// chosen root is null, such as a missing x86 variable, Path.Combine throws and "" is
        /// returned. Example: "%ProgramFiles%" gives ProgramFiles\Alrivo\Applications.
        /// </summary>
        private string GetDestinationFolderByPattern(string pattern) {
            string destinationFolder = "";

            if (pattern.Equals(DestinationRootFolderPattern_AppData)) {
                destinationFolder = AppDataPath;
            } else if (pattern.Equals(DestinationRootFolderPattern_LocalAppData)) {
                destinationFolder = LocalAppDataPath;
            } else if (pattern.Equals(DestinationRootFolderPattern_ProgramFiles)) {
                destinationFolder = ProgramFilesPath;
            } else if (pattern.Equals(DestinationRootFolderPattern_ProgramFilesX86)) {
                destinationFolder = ProgramFilesX86Path64in64;
            }

            try {
                destinationFolder = Path.Combine(destinationFolder, AlrivoSubfolder);

                // Only the two Program Files roots get the extra Applications level; the AppData
                // roots stop at the Alrivo folder.
                if (pattern.Equals(DestinationRootFolderPattern_ProgramFiles) || pattern.Equals(DestinationRootFolderPattern_ProgramFilesX86)) {
                    destinationFolder = Path.Combine(destinationFolder, ApplicationsSubfolder);
                }
            } catch (Exception exception) {
                WriteToLog(string.Format("Function: GetDestinationFolderByPattern Step: 1 EXCEPTION = {0}", GetExceptionMessage(exception)));
                return "";
            }

            WriteToLog(string.Format("Function: GetDestinationFolderByPattern Step: 2 destinationFolder = {0}", destinationFolder));

            return destinationFolder;
        }

        /// <summary>
        /// This stores the resolved folder, not a file name, in the static property, so it stays
        /// shared by every later SystemInfoProvider call.
        /// </summary>
        private void SetDotNetPromptTestingFile(string pattern) {
            string destinationFolder = GetDestinationFolderByPattern(pattern);

            SystemInfoProvider.DotNetPromptTestingFileFullPath = destinationFolder;
            WriteToLog(string.Format("Function: SetDebugFile Step: 1 destinationFolder = {0}", destinationFolder));
        }

        /// <summary>
        /// This ignores riid and reports the same value 3 as both supported and enabled for every
        /// interface. A return of 0 is S_OK.
        /// </summary>
        public int GetInterfaceSafetyOptions(ref Guid riid, out int pdwSupportedOptions, out int pdwEnabledOptions) {
            ObjectSafetyOptions Options = ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_CALLER | ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_DATA;
            pdwSupportedOptions = (int)Options;
            pdwEnabledOptions = (int)Options;
            return 0;
        }

        /// <summary>
        /// This accepts any requested mask without storing it, so later GetInterfaceSafetyOptions
        /// calls are unchanged.
        /// </summary>
        public int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions) {
            return 0;
        }
    }
}
