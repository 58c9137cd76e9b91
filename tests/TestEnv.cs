using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Shared by the tests: temporary folders, the registry under MONO_REGISTRY_PATH, the
	/// prompt-testing file and the programs started as their users start them.
	/// </summary>
	static class TestEnv
	{
		internal const string NdpKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";

		internal static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "rt_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>
		/// A new folder that this process takes as its local application-data folder, with its
		/// AppData subfolder as the roaming one and its ProgramFilesX86 subfolder as Program Files (x86).
		/// </summary>
		internal static string NewHome()
		{
			string home = NewFolder();
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "AppData"));
			Environment.SetEnvironmentVariable("ProgramFiles(x86)", Path.Combine(home, "ProgramFilesX86"));
			Environment.SetEnvironmentVariable("PROGRAMFILES(X86)", Path.Combine(home, "ProgramFilesX86"));
			return home;
		}

		/// <summary>Leaves NDP with one subkey: v4\Full with this Release, or none when null.</summary>
		internal static void SeedRelease(int? release)
		{
			ClearKey(NdpKey);
			if (release.HasValue)
				SetValue(NdpKey + @"\v4\Full", "Release", release.Value);
		}

		internal static void SetValue(string key, string name, object value)
		{
			using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(key))
				registryKey.SetValue(name, value);
		}

		/// <summary>Creates an empty file, with its folders, and returns its path.</summary>
		internal static string Touch(params string[] path)
		{
			string file = Path.Combine(path);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, "");
			return file;
		}

		internal static void ClearKey(string key)
		{
			if (Registry.LocalMachine.OpenSubKey(key) != null)
				Registry.LocalMachine.DeleteSubKeyTree(key);
		}

		/// <summary>Writes root\Prerequisite\RENSAREN_Plugin_DotNet461Prompt_Testing.xml.</summary>
		internal static void WritePromptTestingFile(string root, string elements)
		{
			string folder = Path.Combine(root, "Prerequisite");
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "RENSAREN_Plugin_DotNet461Prompt_Testing.xml"),
				"<Testing><DotNetPromptTesting>" + elements + "</DotNetPromptTesting></Testing>");
		}

		/// <summary>
		/// Runs a program of the build with its temp and local application-data folders set to
		/// <paramref name="home"/>, and returns what it printed.
		/// </summary>
		internal static string Run(string program, string args, string home)
		{
			var startInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program), args)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			startInfo.EnvironmentVariables["TMPDIR"] = home;
			startInfo.EnvironmentVariables["XDG_DATA_HOME"] = home;
			using (Process process = Process.Start(startInfo))
			{
				if (!process.WaitForExit(60000))
				{
					process.Kill();
					Assert.Fail(program + " did not end: a dialog is open");
				}
				return process.StandardOutput.ReadToEnd();
			}
		}
	}
}
