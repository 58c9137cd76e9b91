using System;
using System.IO;
using Xunit;
using Provider = RensarenIePluginHelper.SystemInfoProvider;

namespace Tests
{
	public class RensarenIePluginHelperTests
	{
		readonly string m_Home = TestEnv.NewFolder();

		[Theory]
		[InlineData("true", "YES")]
		[InlineData("false", "NO")]
		public void PromptTestingInstalledAnswerIsYesOrNo(string installed, string expected)
		{
			Exception exception;
			Provider.DotNetPromptTestingFileFullPath = m_Home;
			TestEnv.WritePromptTestingFile(m_Home, "<EnableAdvancedDotNetPromptTesting>true</EnableAdvancedDotNetPromptTesting><DotNet461Installed>" + installed + "</DotNet461Installed>");
			Assert.Equal(expected, Provider.RequiredDotNetInstalled(out exception, Path.Combine(m_Home, "test.log"), "Tests", m_Home));
		}
	}
}
