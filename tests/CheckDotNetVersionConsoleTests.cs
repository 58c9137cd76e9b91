/*
 * Checks the .NET version console and the SystemInfoProvider behind it, using a per-test home
 * folder and seeded registry values. Program runs are judged by their side effects: the log file
 * in the home folder, and the marker file under Prerequisite that records a suitable framework.
 * The provider tests point DotNetPromptTestingFileFullPath at the home folder, so a prompt-testing
 * XML written there can override the registry answers. They also show which flag enables which
 * override.
 */
using System;
using System.IO;
using Xunit;
using Provider = CheckDotNetVersionConsole.SystemInfoProvider;

namespace Tests
{
	public class CheckDotNetVersionConsoleTests
	{
		const string Program = "CheckDotNetVersionConsole.exe";
		/// <summary>
		/// The tests take this log line as the sign that a run went on to the version check;
		/// asserting it absent shows the run ended before that.
		/// </summary>
		const string VersionCheckStep = "Function: CheckDotNetVersion Step 2";

		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets a fresh folder and no log
		/// or marker carries over.
		/// </summary>
		readonly string m_Home = TestEnv.NewFolder();

		string Log
		{
			get { return File.ReadAllText(Path.Combine(m_Home, "RENSAREN_Plugin_CheckDotNetVersionConsole.log")); }
		}

		string Marker
		{
			get { return Path.Combine(m_Home, "Prerequisite", "DotNet461Installed"); }
		}

		/// <summary>The installer two folders below the root, as the program expects it.</summary>
		string RunWithInstaller()
		{
			// The folder is created first so the marker can be written into it.
			Directory.CreateDirectory(Path.Combine(m_Home, "Prerequisite"));
			// The path is quoted so a home folder containing spaces stays one argument.
			return TestEnv.Run(Program, "RENSAREN \"" + Path.Combine(m_Home, "Sub", "setup.exe") + "\"", m_Home);
		}

		string Latest()
		{
			Exception exception;
			// The log path and the source name only direct the provider's logging; the answer is
			// the returned string, and the exception is not checked here.
			return Provider.GetLatestDotNetFrameworkVersion(out exception, Path.Combine(m_Home, "test.log"), "Tests");
		}

		[Fact]
		public void NewerDotNetWritesTheMarkerAndEndsWithoutDialog()
		{
			// The theory below shows that 394802 reads as higher than 4.6.1, which is enough for
			// the marker to be written.
			TestEnv.SeedRelease(394802);
			RunWithInstaller();
			Assert.True(File.Exists(Marker));
			Assert.DoesNotContain(VersionCheckStep, Log);
		}

		[Fact]
		public void NoInstallerPathLogsAndEndsWithoutDialog()
		{
			TestEnv.SeedRelease(393295);
			// An empty argument list gives no installer path, and the run must log that and stop.
			TestEnv.Run(Program, "", m_Home);
			Assert.Contains("installer was not found", Log);
		}

		[Fact]
		public void PromptTestingFileOverridesTheLatestVersion()
		{
			TestEnv.SeedRelease(393295);
			// The advanced flag lets LatestDotNetVersion replace the registry answer, so release
			// 393295, which on its own gives NO, still counts as 4.6.1 and the marker is written.
			TestEnv.WritePromptTestingFile(m_Home, "<EnableAdvancedDotNetPromptTesting>true</EnableAdvancedDotNetPromptTesting><LatestDotNetVersion>4.6.1</LatestDotNetVersion>");
			RunWithInstaller();
			Assert.True(File.Exists(Marker));
			Assert.DoesNotContain(VersionCheckStep, Log);
		}

		[Theory]
		[InlineData(394254, "4.6.1")]
		[InlineData(394260, "Cannot resolve")]
		[InlineData(394802, "Version higher than 4.6.1")]
		public void ReleaseTableGivesTheVersion(int release, string expected)
		{
			// 394254 maps to exactly 4.6.1, 394260 resolves to nothing, and 394802 lies above the
			// table's last entry.
			TestEnv.SeedRelease(release);
			// The path is a static field, so each test sets it again; a value left over from
			// another test could point at a folder that holds a prompt-testing file.
			Provider.DotNetPromptTestingFileFullPath = m_Home;
			Assert.Equal(expected, Latest());
		}

		[Fact]
		public void V40NameIsReadThroughV4Full()
		{
			TestEnv.SeedRelease(379893);
			TestEnv.SetValue(TestEnv.NdpKey + @"\v4.0", "Version", "4.0.0.0");
			Provider.DotNetPromptTestingFileFullPath = m_Home;
			Assert.Equal("4.5.2", Latest());
		}

		[Fact]
		public void RequiredDotNetInstalledAnswersFromMarkerThenRegistry()
		{
			Exception exception;
			string log = Path.Combine(m_Home, "test.log");
			Provider.DotNetPromptTestingFileFullPath = m_Home;
			// No release value gives AnError rather than NO.
			TestEnv.SeedRelease(null);
			Assert.Equal("AnError", Provider.RequiredDotNetInstalled(out exception, log, "Tests", m_Home));
			TestEnv.SeedRelease(393295);
			Assert.Equal("NO", Provider.RequiredDotNetInstalled(out exception, log, "Tests", m_Home));
			Directory.CreateDirectory(Path.GetDirectoryName(Marker));
			TestEnv.SeedRelease(394260);
			// With the folder present, a passing release would write the marker, as the helper
			// tests show; 394260 does not pass, so no marker appears.
			Assert.Equal("NO", Provider.RequiredDotNetInstalled(out exception, log, "Tests", m_Home));
			Assert.False(File.Exists(Marker));
			// The marker alone now gives YES, although the seeded release 394260 on its own gives
			// NO.
			File.Create(Marker).Dispose();
			Assert.Equal("YES", Provider.RequiredDotNetInstalled(out exception, log, "Tests", m_Home));
		}

		[Theory]
		[InlineData("true", "YES")]
		[InlineData("false", "NO")]
		public void PromptTestingInstalledAnswerIsYesOrNo(string installed, string expected)
		{
			Exception exception;
			Provider.DotNetPromptTestingFileFullPath = m_Home;
			// DotNet461Installed is used as the answer only under the advanced flag, with true
			// giving YES and false giving NO.
			TestEnv.WritePromptTestingFile(m_Home, "<EnableAdvancedDotNetPromptTesting>true</EnableAdvancedDotNetPromptTesting><DotNet461Installed>" + installed + "</DotNet461Installed>");
			Assert.Equal(expected, Provider.RequiredDotNetInstalled(out exception, Path.Combine(m_Home, "test.log"), "Tests", m_Home));
		}

		[Fact]
		public void PromptTestingFlagsGateTheirOwnAnswers()
		{
			Exception exception;
			string log = Path.Combine(m_Home, "test.log");
			TestEnv.SeedRelease(393295);
			Provider.DotNetPromptTestingFileFullPath = m_Home;
			// The plain flag enables UserAdministrator and WindowsServer, which come back as True
			// and False, but under it LatestDotNetVersion 4.6.1 comes back as 4.6.
			TestEnv.WritePromptTestingFile(m_Home, "<EnableDotNetPromptTesting>true</EnableDotNetPromptTesting><UserAdministrator>true</UserAdministrator><WindowsServer>false</WindowsServer><LatestDotNetVersion>4.6.1</LatestDotNetVersion>");
			Assert.Equal("True", Provider.IsUserAdministrator(out exception, log, "Tests"));
			Assert.Equal("False", Provider.IsWindowsServer(out exception, log, "Tests"));
			Assert.Equal("4.6", Latest());

			// The advanced flag reverses this: LatestDotNetVersion is returned whole, while
			// UserAdministrator is no longer read and the answer is Cannot resolve.
			TestEnv.WritePromptTestingFile(m_Home, "<EnableAdvancedDotNetPromptTesting>true</EnableAdvancedDotNetPromptTesting><UserAdministrator>true</UserAdministrator><LatestDotNetVersion>4.6.1</LatestDotNetVersion>");
			Assert.Equal("4.6.1", Latest());
			Assert.Equal("Cannot resolve", Provider.IsUserAdministrator(out exception, log, "Tests"));
		}

		[Theory]
		[InlineData("<EnableDotNetPromptTesting>false</EnableDotNetPromptTesting><UserAdministrator>true</UserAdministrator>")]
		[InlineData("<EnableDotNetPromptTesting>True</EnableDotNetPromptTesting><UserAdministrator>true</UserAdministrator>")]
		[InlineData("<EnableDotNetPromptTesting>true</EnableDotNetPromptTesting><UserAdministrator>yes</UserAdministrator>")]
		[InlineData("<EnableDotNetPromptTesting>true</EnableDotNetPromptTesting>")]
		public void PromptTestingValuesOtherThanLowercaseBooleansAreIgnored(string elements)
		{
			Exception exception;
			Provider.DotNetPromptTestingFileFullPath = m_Home;
			// A false flag, a capitalised True, a value other than true or false, and a missing
			// element each leave the override unused, so the answer is Cannot resolve.
			TestEnv.WritePromptTestingFile(m_Home, elements);
			Assert.Equal("Cannot resolve", Provider.IsUserAdministrator(out exception, Path.Combine(m_Home, "test.log"), "Tests"));
		}
	}
}
