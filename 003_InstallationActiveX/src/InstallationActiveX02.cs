using System;
using System.IO;
using System.Runtime.InteropServices;

namespace InstallationActiveX
{
	/// <summary>
	/// The install control that the page creates. Its start writes the backward-compatibility
	/// record through PluginBackwardCompatibilityHandler.
	/// </summary>
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDispatch)]
	[ProgId("InstallationActiveX.InstallationActiveX02")]
	public class InstallationActiveX02
	{
		private static readonly string ClassName = "InstallationActiveX02";
		private static readonly string LogFileName = "RENSAREN_Plugin_InstallationActiveX.log";

		private static string m_LogFile = Path.Combine(Path.GetTempPath(), LogFileName);

		/// <summary>
		/// The older plugin cab that the page asks for; empty when none.
		/// </summary>
		internal static string m_UpgradePluginToOlderVersionCabNumber = "";

		/// <summary>
		/// Called by the page script. rootPattern and olderVersionCabNumber may be empty.
		/// </summary>
		public void HandlePluginBackwardCompatibility(string rensarenVersion, string rootPattern, string olderVersionCabNumber)
		{
			m_UpgradePluginToOlderVersionCabNumber = olderVersionCabNumber ?? "";
			PluginsInfoProvider.SetLogInfo(true, m_LogFile);

			new PluginBackwardCompatibilityHandler(rensarenVersion, rootPattern).PluginBackwardCompatibilityHandling();
		}

		/// <summary>
		/// The special folder of a root pattern, "" for anything else or when resolving throws.
		/// </summary>
		internal static string GetDestinationFolderByPattern(string pattern, out string errorDescription)
		{
			errorDescription = "";

			try
			{
				switch (pattern)
				{
					case "%AppData%":
						return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
					case "%LocalAppData%":
						return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
					case "%ProgramFiles%":
						return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
					case "%ProgramFiles(x86)%":
						return Environment.GetEnvironmentVariable("PROGRAMFILES(X86)") ?? "";
				}
			}
			catch (Exception ex)
			{
				errorDescription = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
				WriteToLog("\t Function: GetDestinationFolderByPattern Step: 1 EXCEPTION = " + errorDescription);
			}

			return "";
		}

		internal static void WriteToLog(string msg)
		{
			// The same log file as PluginsInfoProvider's, set by HandlePluginBackwardCompatibility.
			PluginsInfoProvider.WriteToLog(ClassName, msg);
		}
	}
}
