using System;
using System.IO;
using InstallationActiveX;

namespace Example
{
	/// <summary>
	/// Does the page script's part for the parts that a page hosts (003, 004, 005), one verb each.
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			string verb = args.Length > 0 ? args[0] : "";

			if (verb == "installer" && (args.Length == 3 || args.Length == 4))
			{
				Installer(args[1], args[2], args.Length == 4 ? args[3] : "");
				return 0;
			}

			Console.WriteLine("usage: Example.exe installer <rensarenVersion> <rootPattern> [<cabNumber>]");
			return 1;
		}

		static void Installer(string rensarenVersion, string rootPattern, string cabNumber)
		{
			new InstallationActiveX02().HandlePluginBackwardCompatibility(rensarenVersion, rootPattern, cabNumber);

			string pattern = rootPattern.Length > 0 ? rootPattern : PluginsInfoProvider.GetRootPatternByRensarenVersion(rensarenVersion);
			string errorDescription;
			string statusFile = Path.Combine(InstallationActiveX02.GetDestinationFolderByPattern(pattern, out errorDescription), "Alrivo", "AlrivoInstallationStatus.xml");
			Console.WriteLine(statusFile);
			Console.WriteLine(File.Exists(statusFile) ? File.ReadAllText(statusFile) : "(no status file)");
		}
	}
}
