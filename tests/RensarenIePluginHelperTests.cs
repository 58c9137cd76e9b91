/*
 * Checks the RensarenIePluginHelper dispatcher, whose DoAction takes an action name and an
 * argument string and answers YES, NO or a fixed error word. Actions that take a root pattern
 * resolve it to the Alrivo folder under a per-test home. That folder is where the Prerequisite
 * marker and the prompt-testing file are read.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using Provider = RensarenIePluginHelper.SystemInfoProvider;

namespace Tests
{
	public class RensarenIePluginHelperTests
	{
		const string LocalAppData = "%LocalAppData%";

		readonly string m_Home = TestEnv.NewHome();
		readonly RensarenIePluginHelper.RensarenIePluginHelper m_Helper = new RensarenIePluginHelper.RensarenIePluginHelper();

		string Alrivo
		{
			get { return Path.Combine(m_Home, "Alrivo"); }
		}

		[Fact]
		public void CheckIfRequiredDotNetInstalledAnswersFromMarkerAndRegistry()
		{
			const string action = "CheckIfRequiredDotNetInstalled";
			// No release value gives AnError, while 393295 gives NO because it falls short of the
			// check.
			TestEnv.SeedRelease(null);
			Assert.Equal("AnError", m_Helper.DoAction(action, LocalAppData));
			TestEnv.SeedRelease(393295);
			Assert.Equal("NO", m_Helper.DoAction(action, LocalAppData));

			TestEnv.SeedRelease(394802);
			// With the Prerequisite folder present, the passing release writes the marker, so the
			// answer stays YES after the release value is removed.
			Directory.CreateDirectory(Path.Combine(Alrivo, "Prerequisite"));
			Assert.Equal("YES", m_Helper.DoAction(action, LocalAppData));
			TestEnv.SeedRelease(null);
			Assert.Equal("YES", m_Helper.DoAction(action, LocalAppData));
		}

		[Theory]
		[InlineData("IsUserAdministrator", "UserAdministrator")]
		[InlineData("IsWindowsServer", "WindowsServer")]
		public void AdministratorAndServerAnswerFromThePromptTestingFile(string action, string element)
		{
			// Without a prompt-testing file neither value can be read here, and DoAction reports
			// that as AnError.
			Assert.Equal("AnError", m_Helper.DoAction(action, LocalAppData));

			// Under the plain flag, the element's true or false becomes YES or NO.
			TestEnv.WritePromptTestingFile(Alrivo, "<EnableDotNetPromptTesting>true</EnableDotNetPromptTesting><" + element + ">true</" + element + ">");
			Assert.Equal("YES", m_Helper.DoAction(action, LocalAppData));
			TestEnv.WritePromptTestingFile(Alrivo, "<EnableDotNetPromptTesting>true</EnableDotNetPromptTesting><" + element + ">false</" + element + ">");
			Assert.Equal("NO", m_Helper.DoAction(action, LocalAppData));
		}

		[Fact]
		public void PromptOpenWhileTheConsoleRuns()
		{
			const string action = "IsPluginInstallPostPromptInstallDotNetOpen";
			string console = Path.Combine(m_Home, "CheckDotNetVersionConsole");
			// The helper looks for a running process with this name, so a copy of /bin/sleep is
			// given the name; before it starts, the answer is NO.
			File.Copy("/bin/sleep", console);
			Assert.Equal("NO", m_Helper.DoAction(action, ""));
			Process running = Process.Start(new ProcessStartInfo(console, "60") { UseShellExecute = false });
			try
			{
				Assert.Equal("YES", m_Helper.DoAction(action, ""));
			}
			finally
			{
				// Killing the process in finally keeps a failed assert from leaving it running for
				// the full sixty seconds.
				running.Kill();
			}
		}

		[Theory]
		[InlineData("Nope", "x", "WrongAction")]
		[InlineData("IsUserAdministrator", LocalAppData + ";x", "ArgumentsError")]
		[InlineData("IsPluginInstallPostPromptInstallDotNetOpen", "x", "ArgumentsError")]
		[InlineData("IsWindowsServer", null, "ArgumentsError")]
		public void WrongActionsAndArgumentsAreAnswered(string action, string args, string expected)
		{
			// An unknown action gives WrongAction, while an extra ;-separated part, a non-empty
			// argument to the prompt check, or null arguments give ArgumentsError.
			Assert.Equal(expected, m_Helper.DoAction(action, args));
		}

		[Theory]
		[InlineData("true", "YES")]
		[InlineData("false", "NO")]
		public void PromptTestingInstalledAnswerIsYesOrNo(string installed, string expected)
		{
			Exception exception;
			// The path is static, so it is set here to make this home's prompt-testing file the
			// one that is read.
			Provider.DotNetPromptTestingFileFullPath = m_Home;
			TestEnv.WritePromptTestingFile(m_Home, "<EnableAdvancedDotNetPromptTesting>true</EnableAdvancedDotNetPromptTesting><DotNet461Installed>" + installed + "</DotNet461Installed>");
			Assert.Equal(expected, Provider.RequiredDotNetInstalled(out exception, Path.Combine(m_Home, "test.log"), "Tests", m_Home));
		}
	}
}
