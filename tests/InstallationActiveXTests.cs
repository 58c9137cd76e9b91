/*
 * Checks the backward-compatibility step of InstallationActiveX02 and the PluginsInfoProvider
 * tables it uses. The step finds a plugin row by Rensaren version and root pattern, or by cab
 * number. It records the row's code and plugin version as an Installation entry in the status XML
 * under Alrivo in the home folder. The tests read that file back, and some seed it beforehand to
 * show when an existing entry is rewritten.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using InstallationActiveX;
using Xunit;

namespace Tests
{
	public class InstallationActiveXTests
	{
		const string LocalAppData = "%LocalAppData%";
		/// <summary>
		/// This is the product code of the row reached both by 4224 under %LocalAppData% and by cab
		/// 6.
		/// </summary>
		const string NewestLocalCode = "893BA6B7-1478-402C-8435-DCF0922FA964";

		readonly string m_StatusFile = Path.Combine(TestEnv.NewHome(), "Alrivo", "AlrivoInstallationStatus.xml");

		void Start(string rensarenVersion, string rootPattern, string cabNumber = "")
		{
			new InstallationActiveX02().HandlePluginBackwardCompatibility(rensarenVersion, rootPattern, cabNumber);
		}

		XElement Entry(string guid)
		{
			// Single throws when no entry, or more than one, has the guid, so each lookup also
			// proves that no duplicate entry was added.
			return XElement.Load(m_StatusFile).Elements("Installation").Single(e => (string)e.Attribute("guid") == guid);
		}

		void WriteEntry(string version, string status)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(m_StatusFile));
			// The guid is written in lowercase and later found in lowercase with new values, which
			// shows the step updates this entry in place instead of adding an uppercase one.
			File.WriteAllText(m_StatusFile, "<InstallationsLog><Installation guid='" + NewestLocalCode.ToLower() + "'><ProductVersion>" + version +
				"</ProductVersion><InstallationTime>before</InstallationTime><Status>" + status + "</Status></Installation></InstallationsLog>");
		}

		[Fact]
		public void StartCreatesTheStatusFile()
		{
			Start("4224", LocalAppData);
			XElement entry = Entry(NewestLocalCode);
			Assert.Equal("4.2.6", (string)entry.Element("ProductVersion"));
			Assert.Equal("Installed", (string)entry.Element("Status"));
		}

		[Fact]
		public void EmptyPatternFollowsTheVersionAndTheOlderFormatCode()
		{
			Start("4205", "");
			// With no pattern, 4205 picks its row from the version alone, and the entry carries
			// 1D7BBE10-E814-4EB1-959F-78A487066F94 and plugin version 4.2.2.
			Assert.Equal("4.2.2", (string)Entry("1D7BBE10-E814-4EB1-959F-78A487066F94").Element("ProductVersion"));
		}

		[Theory]
		[InlineData("4.2.5", "Installed")]
		[InlineData("4.2.6", "NotInstalled")]
		public void StartUpdatesAnEntryThatDiffers(string version, string status)
		{
			// A differing version or status makes the step rewrite the entry and add
			// BackwardCompatibility set to True.
			WriteEntry(version, status);
			Start("4224", LocalAppData);
			XElement entry = Entry(NewestLocalCode.ToLower());
			Assert.Equal("4.2.6", (string)entry.Element("ProductVersion"));
			Assert.Equal("Installed", (string)entry.Element("Status"));
			Assert.Equal("True", (string)entry.Element("BackwardCompatibility"));
		}

		[Fact]
		public void StartLeavesAnEqualEntryUnwritten()
		{
			WriteEntry("4.2.6", "Installed");
			Start("4224", LocalAppData);
			// An entry that already matches is left untouched, so its InstallationTime keeps the
			// seeded value.
			Assert.Equal("before", (string)Entry(NewestLocalCode.ToLower()).Element("InstallationTime"));
		}

		[Fact]
		public void StartWritesNothingWhenNoRowMatches()
		{
			// 4150 matches no row under %LocalAppData%, and %AppData% has no row for 4224, so
			// neither run creates the file.
			Start("4150", LocalAppData);
			Start("4224", "%AppData%");
			Assert.False(File.Exists(m_StatusFile));
		}

		[Fact]
		public void OlderCabNumberTakesItsRow()
		{
			// Cab 5 selects the row for plugin 4.2.5 instead of the 4224 row, and no entry is
			// written for the newest code, so Single throws.
			Start("4224", LocalAppData, "5");
			Assert.Equal("4.2.5", (string)Entry("91F46886-6886-40C1-A967-B0F924921234").Element("ProductVersion"));
			Assert.Throws<System.InvalidOperationException>(() => Entry(NewestLocalCode));
		}

		[Theory]
		[InlineData("4140", "%AppData%", "1D7BBE10-E814-4EB1-959F-78A487066F94", "4.1.2.12")]
		[InlineData("4223", "%ProgramFiles(x86)%", "F039B114-3C9B-4C14-8937-3C387797A054", "4.2.5")]
		[InlineData("4000", "%ProgramFiles(x86)%", "77DE4566-EA23-4D62-8FD5-AD9CB859A012", "4.2.6")]
		[InlineData("4141", "%AppData%", null, null)]
		[InlineData("4212", LocalAppData, null, null)]
		[InlineData("4223", "%AppData%", null, null)]
		public void VersionLookupTakesRangesAndRootPattern(string version, string pattern, string productCode, string pluginVersion)
		{
			string code, found, olderCode, cab;
			// A found row returns true with its code and plugin version, and a miss leaves both
			// out values empty; 4223 has a row under %ProgramFiles(x86)% but none under %AppData%.
			Assert.Equal(productCode != null, PluginsInfoProvider.GetPluginInfoByRensarenVersion(version, pattern, out code, out found, out olderCode, out cab));
			Assert.Equal(productCode ?? "", code);
			Assert.Equal(pluginVersion ?? "", found);
		}

		[Fact]
		public void CabLookupGivesTheRowsVersions()
		{
			string code, rensarenVersion, olderCode, pluginVersion;
			// Cab 6 maps back to the newest local row and its Rensaren version 4224, while cab 3
			// has no row under this pattern.
			Assert.True(PluginsInfoProvider.GetPluginInfoByCabNumber("6", LocalAppData, out code, out rensarenVersion, out olderCode, out pluginVersion));
			Assert.Equal(NewestLocalCode, code);
			Assert.Equal("4224", rensarenVersion);
			Assert.Equal("4.2.6", pluginVersion);
			Assert.False(PluginsInfoProvider.GetPluginInfoByCabNumber("3", LocalAppData, out code, out rensarenVersion, out olderCode, out pluginVersion));
		}

		[Theory]
		[InlineData("4100", "%AppData%")]
		[InlineData("4000", LocalAppData)]
		[InlineData("4150", "")]
		public void RootPatternFollowsTheVersion(string version, string pattern)
		{
			// 4100 maps to %AppData%, 4000 maps to %LocalAppData%, and 4150 maps to an empty
			// pattern.
			Assert.Equal(pattern, PluginsInfoProvider.GetRootPatternByRensarenVersion(version));
		}
	}
}
