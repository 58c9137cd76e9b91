/*
 * Runs one of three verbs, chosen by the first argument, and prints what the called component
 * returns. The installer verb runs the backward-compatibility step and then prints the status file
 * that step leaves behind. The connector verb drives a WebConnector through a fixed sequence of
 * page calls. The helper verb passes two arguments to DoAction and prints its answer. Main returns
 * 0 after any verb that ran, and returns 1 with the usage text when the verb or the argument count
 * does not match.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using InstallationActiveX;
using Rensaren.Clients.Sdk.AppConnector;

namespace Example
{
	/// <summary>
	/// Does the page script's part for the parts that a page hosts (003, 004, 005), one verb each.
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			// With no arguments the verb is empty, so no branch matches and the run falls through
			// to the usage text.
			string verb = args.Length > 0 ? args[0] : "";

			// The fourth argument, when present, is the cab number; without it an empty string is
			// passed, so "installer 4224 %LocalAppData%" gives cabNumber "".
			if (verb == "installer" && (args.Length == 3 || args.Length == 4))
			{
				Installer(args[1], args[2], args.Length == 4 ? args[3] : "");
				return 0;
			}

			if (verb == "connector" && args.Length == 3)
			{
				Connector(args[1], args[2]);
				return 0;
			}

			if (verb == "helper" && args.Length == 3)
			{
				Console.WriteLine(new RensarenIePluginHelper.RensarenIePluginHelper().DoAction(args[1], args[2]));
				return 0;
			}

			Console.WriteLine("usage: Example.exe installer <rensarenVersion> <rootPattern> [<cabNumber>]");
			Console.WriteLine("       Example.exe connector <clientPath> <portalAddress>");
			Console.WriteLine("       Example.exe helper <action> <args>");
			return 1;
		}

		static void Installer(string rensarenVersion, string rootPattern, string cabNumber)
		{
			new InstallationActiveX02().HandlePluginBackwardCompatibility(rensarenVersion, rootPattern, cabNumber);

			// An empty root pattern is looked up from the version so that the status file is read
			// from the folder the step wrote to; the tests show this lookup can itself give an
			// empty pattern, for example for 4150.
			string pattern = rootPattern.Length > 0 ? rootPattern : PluginsInfoProvider.GetRootPatternByRensarenVersion(rensarenVersion);
			string errorDescription;
			string statusFile = Path.Combine(InstallationActiveX02.GetDestinationFolderByPattern(pattern, out errorDescription), "Alrivo", "AlrivoInstallationStatus.xml");
			Console.WriteLine(statusFile);
			// A missing file is printed as a note rather than read, because the step writes
			// nothing when no table row matches.
			Console.WriteLine(File.Exists(statusFile) ? File.ReadAllText(statusFile) : "(no status file)");
		}

		/// <summary>
		/// The page's calls on the connector, with a form titled as the page for the browser window.
		/// </summary>
		static void Connector(string clientPath, string portalAddress)
		{
			const string key = "bRENSAREN";
			const string pageTitle = "RENSAREN portal";

			// The event makes the main thread wait until the form has been shown, so a window
			// titled as the page already exists when the connector calls start.
			var shown = new ManualResetEvent(false);
			// The form gets its own thread because Application.Run blocks in its message loop
			// until the form closes.
			var page = new Thread(() =>
			{
				var form = new Form { Text = pageTitle };
				form.Shown += (sender, e) => shown.Set();
				Application.Run(form);
			});
			// As a background thread it does not keep the process alive, so Main can return while
			// the form is still open.
			page.IsBackground = true;
			page.Start();
			shown.WaitOne();

			var connector = new WebConnector();
			connector.ScriptCallbackObject = new ScriptFunction("ScriptCallbackObject");
			connector.ScriptServerEventCallback = new ScriptFunction("ScriptServerEventCallback");

			// SetParameters must come first: the tests show it resolves and checks the client
			// path, and that Init refuses an empty context, so the same non-empty context value
			// goes to both calls.
			Print("SetParameters", connector.SetParameters(key, clientPath, "ContextCookie", "context-1", portalAddress, "60000"));
			Print("Init", connector.Init(key, "context-1", "user", "password"));
			Print("LoadLCrm", connector.LoadLCrm());
			Print("LoadApplication", connector.LoadApplication("Reports;blockUI", "title=" + pageTitle + ";report=sales"));
			Print("LoadSale", connector.LoadSale());
			Print("LoadLAdmin", connector.LoadLAdmin());
			// MyDispose takes the same key and ends what Init opened; while that is held, the
			// tests show a second Init in the same terminal session is refused.
			connector.MyDispose(key);
			Console.WriteLine("MyDispose: done");
		}

		static void Print(string call, GenericResult result)
		{
			Console.WriteLine(call + ": " + result.ToString2());
		}

		/// <summary>
		/// A script function as the connector sees it: an object whose default member it invokes.
		/// </summary>
		[DefaultMember("Invoke")]
		class ScriptFunction
		{
			/// <summary>
			/// The name lets the printed line show which of the two callback properties fired.
			/// </summary>
			readonly string m_Name;

			public ScriptFunction(string name)
			{
				m_Name = name;
			}

			/// <summary>
			/// The connector reaches this method through the default member, once for each result
			/// it delivers.
			/// </summary>
			public void Invoke(GenericResult result)
			{
				Console.WriteLine(m_Name + " received: " + result.ToString2());
			}
		}
	}
}
