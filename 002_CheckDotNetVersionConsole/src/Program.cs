/*
 * Checks whether a required .NET Framework version is present and, if not, offers to run a
 * supplied installer. Main resolves system folders, clears the log, and reads the product name and
 * installer path from the command line. It then derives the destination, prerequisite and
 * marker-file paths into static fields, and asks SystemInfoProvider whether the requirement is
 * already met. Otherwise CheckDotNetVersion checks rights and prompts the user, then runs the
 * installer and waits for it. ProcessFinished turns the exit code into a marker file or a cancel
 * message. Every step shares state through static fields set in Main, so those fields must be
 * filled before the later methods run.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace CheckDotNetVersionConsole
{
	class Program
	{
		#region Constants

		/// <summary>
		/// Appended directly to the temp path in DeleteLogFile, so the log lives in the user's temp
		/// folder.
		/// </summary>
		private static string LogFileName = @"RENSAREN_Plugin_CheckDotNetVersionConsole.log";

		private static readonly string AlrivoSubfolder = "Alrivo";

		private static readonly string PrerequisiteSubfolder = "Prerequisite";
		/// <summary>
		/// Name of the empty marker file written beside the prerequisites once the installer exits
		/// with code 0.
		/// </summary>
		private static readonly string DotNet461InstalledFileName = "DotNet461Installed";
		/// <summary>
		/// Windows Installer exit codes; ProcessFinished acts on ERROR_SUCCESS and
		/// ERROR_INSTALL_USEREXIT, and RunProcess maps a cancelled elevation prompt to
		/// ERROR_INSTALL_USEREXIT.
		/// </summary>
		internal enum MsiexecErrorCodes
		{
			ERROR_SUCCESS = 0,
			ERROR_INSTALL_USEREXIT = 1602,
			ERROR_UNKNOWN_PRODUCT = 1605,
			ERROR_INSTALL_PACKAGE_OPEN_FAILED = 1619,
		}

		#endregion

		#region Variables

		static string ClassName = "CheckDotNetVersionConsole";

		/// <summary>
		/// Compared by exact string equality with the version SystemInfoProvider reports, so any
		/// other string leads to the install prompt.
		/// </summary>
		private static readonly string RequiredDotNetVersion = "4.6.1";

		/// <summary>
		/// Shape shared by the SystemInfoProvider queries that SystemInfoAction invokes; each
		/// returns its answer as a string.
		/// </summary>
		private delegate string SystemInfoEntity(out Exception exception, string logFileName, string ownerClass);
		#region GetUsedPortsByDB7

		private static readonly string InternetExplorerProcessName = "iexplore";

		private static readonly string OperationCancelledByUserException = "The operation was canceled by the user";

		#endregion	// GetUsedPortsByDB7

		// File Log variables
		private static string m_LogFile = "";
		/// <summary>
		/// Once set, WriteToLog returns immediately, so logging stays off for the rest of the run.
		/// </summary>
		private static bool m_LogFailed = false;

		#region GetSystemFolders
		internal static string AppDataPath;	// C:\Users\\AppData\Roaming
		internal static string LocalAppDataPath;		// C:\Users\\AppData\Local
		private static string ProgramFilesPath;				// C:\Program Files
		private static string ProgramFilesX86Path64in32;	//ProgramFilesPath string from 32 bit application process running in x64
		private static string ProgramFilesX86Path64in64;	//ProgramFilesPath string from 64 bit application process running in x64
		private static string TempPath;				// C:\Users\\AppData\Local\Temp

		#endregion	// GetSystemFolders


		/// <summary>
		/// Selects which message GetDotNetWarningText builds.
		/// </summary>
		private enum DotNetMessageTexts
		{
			AskInstallDotNet461,
			InAskInstallDotNet461ClickedNo,
			NotUserAdministrator,
			WindowsServer,
			DotNet461InstallCancelled
		}
		#endregion  // Constants and Errodrs

		/// <summary>
		/// Starts as LocalAppData\Alrivo from SetSystemFolders and is replaced by the installer's
		/// grandparent folder when a second argument parses.
		/// </summary>
		private static string m_DestinationRootFolder;
		private static string m_PrerequisiteFullPath;
		private static string m_DotNet461InstalledFullPath;
		private static string m_DotNet461InstallerFullPath;
		private static string m_ProductName;
		private static string m_LatestDotNetVersion;

		/// <summary>
		/// Argument 0 is the product name used as the dialog caption, and argument 1 is the full
		/// path of the .NET installer; with fewer than two arguments the installer path stays empty
		/// and CheckDotNetVersion does nothing.
		/// </summary>
		static void Main(string[] args)
		{
			// Without the folder paths the log location and default destination cannot be built,
			// so the program stops here.
			if (!SetSystemFolders())
				return;

			// Passed the still-empty m_LogFile, so DeleteLogFile falls back to the temp-folder
			// path it computes and starts a fresh log.
			DeleteLogFile(m_LogFile);

			WriteToLog(ClassName, string.Format("\t Function: Main Step 1: args length = {0}", args.Length));

			m_DotNet461InstallerFullPath = "";

			if (args.Length > 0)
			{
				WriteToLog(ClassName, string.Format("\t Function: Main Step 2: arg 1 = {0}", args[0]));

				m_ProductName = args[0];

				if (args.Length > 1)
				{
					m_DotNet461InstallerFullPath = args[1];

					WriteToLog(ClassName, string.Format("\t Function: Main Step 3: arg 2 = {0}", args[1]));

					try
					{
						DirectoryInfo dInfo = new DirectoryInfo(m_DotNet461InstallerFullPath);

						// For an installer at C:\Root\Prerequisite\Setup.exe, Parent is
						// C:\Root\Prerequisite and Parent.Parent is C:\Root. A path without two
						// parent levels throws, and the empty catch leaves the earlier path values
						// in place.
						m_DestinationRootFolder = dInfo.Parent.Parent.FullName;

						// Continuing the example, this gives C:\Root\Prerequisite, and the marker
						// path becomes C:\Root\Prerequisite\DotNet461Installed.
						m_PrerequisiteFullPath = Path.Combine(m_DestinationRootFolder, PrerequisiteSubfolder);
						m_DotNet461InstalledFullPath = Path.Combine(m_PrerequisiteFullPath, DotNet461InstalledFileName);
						// For testing
						SystemInfoProvider.DotNetPromptTestingFileFullPath = m_DestinationRootFolder;

						WriteToLog(ClassName, string.Format("\t Function: Main Step 2: installer = {0} destination = {1} prerequisite = {2} installed = {3}",
							m_DotNet461InstallerFullPath,
							m_DestinationRootFolder,
							m_PrerequisiteFullPath,
							m_DotNet461InstalledFullPath));
					}
					catch
					{
					}
				}
			}

			WriteToLog(ClassName, string.Format("\t Function: Main Step 3: installer = {0} destination = {1} prerequisite = {2} installed = {3}",
				m_DotNet461InstallerFullPath,
				m_DestinationRootFolder,
				m_PrerequisiteFullPath,
				m_DotNet461InstalledFullPath));

			TestDotNetPromptTestingApis();

			Exception exception;
			// The destination folder is passed so the provider can look there. A YES answer ends
			// the run with no prompts; any other answer goes on to the version check.
			string result = SystemInfoProvider.RequiredDotNetInstalled(out exception, m_LogFile, ClassName, m_DestinationRootFolder);

			if (result.Equals(SystemInfoProvider.ReturnValue_YES))
			{
				return;
			}

			CheckDotNetVersion();
		}

		private static void CheckDotNetVersion()
		{
			// No installer path was given, so there is nothing to offer to run.
			if (string.IsNullOrEmpty(m_DotNet461InstallerFullPath))
			{
				WriteToLog(ClassName, string.Format("\t Function: CheckDotNetVersion Step 1: .NET 4.6.1 installer was not found. Do nothing, path = {0}", 
					m_DotNet461InstallerFullPath));

				return;
			}

			m_LatestDotNetVersion = SystemInfoAction(new SystemInfoEntity(SystemInfoProvider.GetLatestDotNetFrameworkVersion), m_LogFile, ClassName);

			WriteToLog(ClassName, string.Format("\t Function: CheckDotNetVersion Step 2: m_LatestDotNetVersion = {0}", m_LatestDotNetVersion));

			if (!m_LatestDotNetVersion.Equals(RequiredDotNetVersion))
			{
				WriteToLog(ClassName, "\t Function: CheckDotNetVersion 3 need to install .NET 4.6.1");

				// The query returns a string, and it counts as true only when it equals "True",
				// the text of true.ToString().
				bool isUserAdministrator = SystemInfoAction(new SystemInfoEntity(SystemInfoProvider.IsUserAdministrator), m_LogFile, ClassName).Equals(true.ToString());

				bool isWindowsServer = SystemInfoAction(new SystemInfoEntity(SystemInfoProvider.IsWindowsServer), m_LogFile, ClassName).Equals(true.ToString());

				WriteToLog(ClassName, string.Format("\t Function: CheckDotNetVersion 4 Is Administrator = {0} is Windows Server = {1}", isUserAdministrator, isWindowsServer));

				// Non-administrators and Windows Server systems only get an instruction message.
				// When both apply, the non-administrator text is chosen.
				if (!isUserAdministrator || isWindowsServer)
				{
					string notAdminText = !isUserAdministrator
						? GetDotNetWarningText(DotNetMessageTexts.NotUserAdministrator) 
						: GetDotNetWarningText(DotNetMessageTexts.WindowsServer);

					WriteToLog(ClassName, "\t Function: CheckDotNetVersion Step 4: not enough permissions for .NET 4.6.1 install");

					MessageBox.Show(notAdminText, m_ProductName,
						MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

					return;
				}

				WriteToLog(ClassName, "\t Function: CheckDotNetVersion Step 5: ask install .NET 4.6.1");

				if (MessageBox.Show(GetDotNetWarningText(DotNetMessageTexts.AskInstallDotNet461), 
					m_ProductName,
					MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.Yes)
				{
					WriteToLog(ClassName, "\t Function: CheckDotNetVersion Step 6: Run prerequsite .NET 4.6.1 m_PrerequsiteDotNet461FullPath = " + m_DotNet461InstallerFullPath);

					// Internet Explorer instances are ended before the installer starts.
					TerminateApps.AdvancedKillAllProcessInstances(InternetExplorerProcessName);

					// The call blocks until the installer exits, so ProcessFinished runs before
					// CheckDotNetVersion returns.
					RunProcess(m_DotNet461InstallerFullPath, "", true);
				}
				else
				{
					WriteToLog(ClassName, "\t Function: CheckDotNetVersion Step 7: do not continue working with RENSAREN");

					MessageBox.Show(GetDotNetWarningText(DotNetMessageTexts.InAskInstallDotNet461ClickedNo), m_ProductName,
						MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

					return;
				}
			}
		}

		/// <summary>
		/// Starts file with args and, when waitForExit is true, blocks until it exits and passes
		/// the exit code to ProcessFinished. Without waiting, no result handling happens. Failures
		/// to start are logged, and only a cancellation is turned into an exit code.
		/// </summary>
		private static void RunProcess(string file, string args, bool waitForExit)
		{
			Process process = new Process();
			process.StartInfo.FileName = file;
			process.StartInfo.Arguments = args;

			WriteToLog(ClassName, "\t Function: RunProcess Step: 1 Before call Start process: \n\t\t file = " + file + "\n\t\t args = " + args);

			try
			{
				WriteToLog(ClassName, "\t Function: RunProcess Step: 2 Before process.Start()");

				process.Start();

				WriteToLog(ClassName, "\t Function: RunProcess Step: 3 After process.Start()");

				if (waitForExit)
				{
					process.WaitForExit();

					int retCode = process.ExitCode;

					WriteToLog(ClassName, "\t Function: RunProcess Step: 4 After process.WaitForExit() retCode = " + retCode);

					ProcessFinished(retCode);
				}
			}
			catch(Exception ex)
			{
				WriteToLog(ClassName, "Function: RunProcess Step: 5 EXCEPTION: " + ex.Message);

				// Treat a cancelled UAC dialog as ERROR_INSTALL_USEREXIT; its error code 1223
				// (ERROR_CANCELLED) tells it apart in any language of the message.
				if (ex.Message.Contains(OperationCancelledByUserException) ||
					(ex is System.ComponentModel.Win32Exception && ((System.ComponentModel.Win32Exception)ex).NativeErrorCode == 1223))
				{
					WriteToLog(ClassName, "Function: RunProcess Step: 6 exception occurs due cancelling installation by user in admin credentials dialog");

					ProcessFinished((int)MsiexecErrorCodes.ERROR_INSTALL_USEREXIT);
				}
			}
			// Reached on both the normal and the exception path, releasing the Process object.
			process.Dispose();
		}

		/// <summary>
		/// Exit code 0 writes the marker file, and 1602 shows the cancel notice. Any other code is
		/// only logged.
		/// </summary>
		private static void ProcessFinished(int exitCode)
		{
			WriteToLog(ClassName, "\t Function: ProcessFinished Step: 1 exitCode = " + exitCode);

			if (exitCode == (int)MsiexecErrorCodes.ERROR_SUCCESS)
			{
				try
				{
					WriteToLog(ClassName, "Function: ProcessFinished Step: 2 Prerequisute .NET 4.6.1 installed. Create empty file = " + m_DotNet461InstalledFullPath);

					// Creates a zero-length file and closes its handle at once. If Main could not
					// derive the marker path, it is null, and the exception is caught and logged
					// here.
					File.Create(m_DotNet461InstalledFullPath).Dispose();
				}
				catch (Exception ex)
				{
					WriteToLog(ClassName, "Function: ProcessFinished Step: 3 EXCEPTION ex = " + ex);
				}
			}
			if (exitCode == (int)MsiexecErrorCodes.ERROR_INSTALL_USEREXIT)
			{
				WriteToLog(ClassName, "Function: ProcessFinished Step: 3 Prerequisute .NET 4.6.1 installation cancelled.");

				MessageBox.Show(GetDotNetWarningText(DotNetMessageTexts.DotNet461InstallCancelled), m_ProductName,
					MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
			}
		}

		/// <summary>
		/// Builds the dialog text for the chosen case. An unlisted value returns an empty string.
		/// </summary>
		private static string GetDotNetWarningText(DotNetMessageTexts messageTextCase)
		{
			string warningText = "";

			switch (messageTextCase)
			{
				case DotNetMessageTexts.AskInstallDotNet461:
					warningText +=	"RENSAREN application requires the installation of .NET Framework 4.6.1\n\n";
					// Reads m_LatestDotNetVersion, so this case must be built after
					// CheckDotNetVersion has stored the detected version.
					warningText += "Your .NET Framework version is " + m_LatestDotNetVersion + "\n\n";
					warningText +=	"Do you want to install .NET 4.6.1 now?";

					break;
				case DotNetMessageTexts.InAskInstallDotNet461ClickedNo:
					warningText += "You have chosen not to install .NET Framework 4.6.1.\n";
					warningText += "Please Note: Without .NET 4.6.1, RENSAREN is only partially operational!\n";
					warningText += "You can install .NET 4.6.1 at any time from RENSAREN > Tasks > Local Machine Management.";
					break;
				case DotNetMessageTexts.NotUserAdministrator:
					warningText += "Please Note: Without .NET 4.6.1, RENSAREN is only partially operational!\n\n";
					warningText += "Please contact administrator for .NET 4.6.1 installation";
					// Appends the portal steps, which begin with blank lines to separate them from
					// the text above.
					warningText += HowInstallDotNetFromPortal();

					break;
				case DotNetMessageTexts.WindowsServer:
					warningText += "Windows is Windows Server\n\n";
					warningText += "Please contact administrator for .NET 4.6.1 installation.";
					warningText += HowInstallDotNetFromPortal();

					break;
				case DotNetMessageTexts.DotNet461InstallCancelled:
					warningText += "You have cancelled install of .NET Framework 4.6.1\n";
					warningText += "Please Note: Without .NET 4.6.1, RENSAREN is only partially operational!\n";
					warningText += "You can install .NET 4.6.1 at any time from RENSAREN > Tasks > Local Machine Management.";
					break;
				default:
					break;
			}

			return warningText;
		}

		private static string HowInstallDotNetFromPortal()
		{
			string howText = "";

			howText += "\n\nTo install .NET 4.6.1\n\n";
			howText += "   1.\tOpen RENSAREN portal.\n";
			howText += "   2.\tGo to Tasks > Local Machine Management\n";
			howText += "   3.\tDownload.NET 4.6.1 Framework installer\n";
			howText += "   4.\tRun installer.\n";

			return howText;
		}

		#region Called from CheckDotNetVersion()
		/// <summary>
		/// Runs one SystemInfoProvider query and returns its string result; the exception reported
		/// through the out parameter is discarded.
		/// </summary>
		private static string SystemInfoAction(SystemInfoEntity action, string logFileName, string ownerClass)
		{
			Exception exception;
			return action(out exception, logFileName, ownerClass);
		}
		#endregion // Called from CheckDotNetVersion()


		#region Called from Main()

		#region GetSystemFolders

		/// <summary>
		/// Returns false if any folder lookup throws, which makes Main stop. The default
		/// m_DestinationRootFolder is also set here.
		/// </summary>
		private static bool SetSystemFolders()
		{
			try
			{
				AppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
				LocalAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
				ProgramFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
				ProgramFilesX86Path64in32 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
				ProgramFilesX86Path64in64 = Environment.GetEnvironmentVariable("PROGRAMFILES(X86)");
				m_DestinationRootFolder = Path.Combine(LocalAppDataPath, AlrivoSubfolder);
				TempPath = Path.GetTempPath();
			}
			catch (Exception ex)
			{
				WriteToLog(ClassName, string.Format("Function: SetSystemFolders Step: 1 EXCEPTION = {0}", GetExceptionMessage(ex)));

				return false;
			}

			return true;
		}

		/// <summary>
		/// Prefers the inner exception's message when there is one, since it is usually the more
		/// specific cause.
		/// </summary>
		private static string GetExceptionMessage(Exception exception)
		{
			return exception.InnerException != null ? exception.InnerException.Message : exception.Message;
		}

		private static void DeleteLogFile(string fileName)
		{
			try
			{
				// Path.GetTempPath ends with a directory separator, so plain concatenation yields
				// a valid file path.
				m_LogFile = TempPath + LogFileName;

				if (string.IsNullOrEmpty(fileName))
					fileName = m_LogFile;

				if (File.Exists(fileName))
				{
					File.Delete(fileName);
				}
			}
			catch
			{
				// A failure to delete the old log also turns logging off for the whole run.
				m_LogFailed = true;
			}
		}

		/// <summary>
		/// Appends one timestamped line per call, in day-month-year order with milliseconds and
		/// using the invariant culture. The first write error silently disables all later logging.
		/// </summary>
		private static void WriteToLog(string className, string msg)
		{
			if (m_LogFailed)
				return;

			try
			{
				string date = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture);

				File.AppendAllText(m_LogFile, "\n " + date + "      Class: " + className + " " + msg);
			}
			catch
			{
				m_LogFailed = true;
			}
		}

		#endregion // GetSystemFolders

		#endregion // Called from Main()

		#region	TestDotNetPromptTesting

		#region	TestDotNotPromptTesting
		#region	Called from Main
		private static void TestDotNetPromptTestingApis()
		{
			return;
		}
		#endregion // Called from Main
		#endregion	// TestDotNotPromptTesting
		#endregion	// TestDotNetPromptTesting
	}
}
