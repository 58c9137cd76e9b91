/*
 * Checks the CheckDotNetVersion provider and the output of its program against registry values
 * that the tests seed or clear. Each lookup returns a string, and gives Cannot resolve when the
 * values it needs are absent. The program prints one labelled line for each lookup.
 */
using System;
using Xunit;
using Provider = CheckDotNetVersion.SystemInfoProvider;

namespace Tests
{
	public class CheckDotNetVersionTests
	{
		const string InetStpKey = @"Software\Microsoft\InetStp";
		const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

		[Fact]
		public void MainPrintsTheSetupLines()
		{
			TestEnv.SeedRelease(394802);
			// The key is cleared first so that values left by another test cannot add to this one.
			TestEnv.ClearKey(InetStpKey);
			TestEnv.SetValue(InetStpKey, "MajorVersion", 10);
			TestEnv.SetValue(InetStpKey, "MinorVersion", 0);
			string output = TestEnv.Run("CheckDotNetVersion.exe", "", TestEnv.NewFolder());
			// Release 394802 prints as 4.6.2 here, and 394807 reads as higher than 4.6.2, so this
			// table reaches one version further than the console's.
			Assert.Contains(".NET Framework: 4.6.2\n", output);
			Assert.Contains("IIS: 10.0\n", output);
			Assert.Contains("Computer: " + Environment.MachineName + "\n", output);
			Assert.Contains("User: " + Environment.UserName + "\n", output);
			// Administrator and server status cannot be read here, so only the text up to the
			// opening parenthesis is checked.
			Assert.Contains("Administrator: Cannot resolve (", output);
			Assert.Contains("Operating system: ", output);
			Assert.Contains("Windows Server: Cannot resolve (", output);
		}

		static string Latest()
		{
			Exception exception;
			return Provider.GetLatestDotNetFrameworkVersion(out exception);
		}

		[Theory]
		[InlineData(394254, "4.6.1")]
		[InlineData(394260, "Cannot resolve")]
		[InlineData(394807, "Higher than 4.6.2")]
		public void ReleaseTableGivesTheVersion(int release, string expected)
		{
			TestEnv.SeedRelease(release);
			Assert.Equal(expected, Latest());
		}

		[Fact]
		public void V40NameAndPre4VersionValue()
		{
			TestEnv.SeedRelease(378389);
			TestEnv.SetValue(TestEnv.NdpKey + @"\v4.0", "Version", "4.0.0.0");
			// With a release value present, v4.0's own Version is not used: 378389 gives 4.5.
			Assert.Equal("4.5", Latest());

			// After the key is cleared only v3.5 remains, and its Version value is returned
			// unchanged.
			TestEnv.ClearKey(TestEnv.NdpKey);
			TestEnv.SetValue(TestEnv.NdpKey + @"\v3.5", "Version", "3.5.30729.01");
			Assert.Equal("3.5.30729.01", Latest());
		}

		[Fact]
		public void IisVersionNeedsBothValues()
		{
			Exception exception;
			TestEnv.ClearKey(InetStpKey);
			TestEnv.SetValue(InetStpKey, "MajorVersion", 8);
			// With only MajorVersion set, the answer is Cannot resolve, and this is a plain result
			// rather than an error, so the exception stays null.
			Assert.Equal("Cannot resolve", Provider.GetIisVersion(out exception));
			Assert.Null(exception);
		}

		[Theory]
		[InlineData("Windows 7 Professional", "Service Pack 1", "Microsoft Windows 7 Professional Service Pack 1")]
		[InlineData("Microsoft Windows Server 2008", null, "Microsoft Windows Server 2008")]
		[InlineData(null, null, "Cannot resolve")]
		public void OperatingSystemName(string productName, string servicePack, string expected)
		{
			Exception exception;
			TestEnv.ClearKey(CurrentVersionKey);
			// Values passed as null are not written. ProductName gains a Microsoft prefix unless
			// it already starts with it, and CSDVersion is appended after a space.
			if (productName != null)
				TestEnv.SetValue(CurrentVersionKey, "ProductName", productName);
			if (servicePack != null)
				TestEnv.SetValue(CurrentVersionKey, "CSDVersion", servicePack);
			Assert.Equal(expected, Provider.GetOperatingSystem(out exception));
		}
	}
}
