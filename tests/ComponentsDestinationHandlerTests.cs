/*
 * Checks how ComponentsDestinationHandler turns a root pattern and a product path into destination
 * folders under a per-test home. Local mode puts components in Alrivo under the home folder.
 * Program Files mode puts them in Alrivo\Applications under the x86 Program Files folder. Each
 * case is judged by the paths the handler reports right after construction.
 */
using System.IO;
using Rensaren.Clients.Sdk.AppConnector;
using Xunit;

namespace Tests
{
	public class ComponentsDestinationHandlerTests
	{
		/// <summary>
		/// The handler takes the company, product and version folders from the first three parts of
		/// this path.
		/// </summary>
		const string ProductPath = @"c0_1111\bRENSAREN\4224\Rensaren.Clients.bRENSAREN.Shell.exe";

		readonly string m_Home = TestEnv.NewHome();

		string ProgramFilesApplications
		{
			get { return Path.Combine(m_Home, "ProgramFilesX86", @"Alrivo\Applications"); }
		}

		ComponentsDestinationHandler Handler(string pattern, bool isPrivate = false)
		{
			// The product path is built under the same pattern so that the two agree on where the
			// client lives.
			return new ComponentsDestinationHandler(Path.Combine(m_Home, "handler.log"), true, isPrivate, pattern, pattern + @"\" + ProductPath);
		}

		[Theory]
		[InlineData(@"%LocalAppData%\" + ProductPath, "c0_1111/bRENSAREN/4224")]
		[InlineData(@"%LocalAppData%\c0_1111\RensarenPortalControls\4224", "c0_1111/bRENSAREN/4224")]
		[InlineData(@"%LocalAppData%\c0-1111\bRENSAREN\4224\Shell.exe", "_/bRENSAREN/4224")]
		[InlineData(@"c0_1111\bRENSAREN\4224", "c0_1111/bRENSAREN/4224")]
		public void ProductPathGivesCompanyAndVersion(string productPath, string expected)
		{
			// The cases show, in order, that company and version are kept; that the product folder
			// in the result is bRENSAREN even when the path names another; that a hyphenated
			// company folder is replaced by _; and that a path with no pattern is read the same
			// way.
			var handler = new ComponentsDestinationHandler("", false, false, "%LocalAppData%", productPath);
			Assert.Equal(Path.Combine(m_Home, "Alrivo", expected), handler.BRensarenPath);
		}

		[Fact]
		public void LocalModeStaysLocalUntilProgramFilesHoldsTheComponents()
		{
			ComponentsDestinationHandler handler = Handler("%LocalAppData%");
			Assert.True(handler.UrlUserLocalMode);
			Assert.False(handler.IsRensarenComponentsDestinationProgramFiles);
			// In local mode the root folder is the home that the pattern resolves to in these
			// tests.
			Assert.Equal(m_Home, handler.RensarenComponentsDestinationRootFolder);

			// A RensarenPortalControls deployment file under Program Files switches a handler with
			// a local pattern to Program Files, and BRensarenPath follows it there.
			TestEnv.Touch(ProgramFilesApplications, "c0_1111", "RensarenPortalControls", "4224", "_deployment", "DeploymentInfo.xml");
			handler = Handler("%LocalAppData%");
			Assert.True(handler.IsRensarenComponentsDestinationProgramFiles);
			Assert.Equal(Path.Combine(ProgramFilesApplications, "c0_1111", "bRENSAREN", "4224"), handler.BRensarenPath);
		}

		[Fact]
		public void ProgramFilesModeExceptForThePrivateProduct()
		{
			ComponentsDestinationHandler handler = Handler("%ProgramFiles(x86)%");
			Assert.False(handler.UrlUserLocalMode);
			Assert.True(handler.IsRensarenComponentsDestinationProgramFiles);

			// The private product stays out of Program Files even under this pattern, so its
			// PrinterServer folder goes under Alrivo in the home.
			handler = Handler("%ProgramFiles(x86)%", true);
			Assert.False(handler.IsRensarenComponentsDestinationProgramFiles);
			Assert.Equal(Path.Combine(m_Home, "Alrivo", "c0_1111", "PrinterServer", "4224"), handler.PrinterServerDestinationFolder);
		}

		[Fact]
		public void PrinterServerKeepsItsInstalledVersionFolder()
		{
			string printerServer = Path.Combine(ProgramFilesApplications, "c0_1111", "PrinterServer");
			Assert.Equal(Path.Combine(printerServer, "4224"), Handler("%ProgramFiles(x86)%").PrinterServerDestinationFolder);

			// Without its own version folder, the handler keeps the highest existing version
			// folder, choosing 4215 over 4210 and skipping old.
			foreach (string folder in new[] { "4210", "4215", "old" })
				Directory.CreateDirectory(Path.Combine(printerServer, folder));
			Assert.Equal(Path.Combine(printerServer, "4215"), Handler("%ProgramFiles(x86)%").PrinterServerDestinationFolder);

			// Once the product's own version folder exists, it is taken over the older ones.
			Directory.CreateDirectory(Path.Combine(printerServer, "4224"));
			Assert.Equal(Path.Combine(printerServer, "4224"), Handler("%ProgramFiles(x86)%").PrinterServerDestinationFolder);
		}
	}
}
