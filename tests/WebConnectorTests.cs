/*
 * Checks WebConnector's page-facing calls in a per-test home. The tests cover client path
 * resolution in SetParameters, the keep-alive request to the portal, and the single pipe host per
 * session that Init opens. They also cover the Load calls against a client that exits, COM
 * registration, and the object-safety interface. Dispose runs MyDispose after each test, so the
 * session and its semaphore never outlast the test that opened them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Rensaren.Clients.Sdk.AppConnector;
using Xunit;

namespace Tests
{
	public class WebConnectorTests : IDisposable
	{
		const string Key = "bRENSAREN";
		const string ProductPath = @"c0_1111\bRENSAREN\4224\Rensaren.Clients.bRENSAREN.Shell.exe";
		// An address that WebRequest refuses at once, so no keep-alive request goes out.
		const string NoPortal = "";

		readonly string m_Home = TestEnv.NewHome();
		/// <summary>
		/// xUnit builds a new connector for each test and calls Dispose when the test ends.
		/// </summary>
		readonly WebConnector m_Connector = new WebConnector();

		public void Dispose()
		{
			m_Connector.MyDispose(Key);
		}

		GenericResult SetParameters(string clientPath)
		{
			return m_Connector.SetParameters(Key, clientPath, "ctx", "v", NoPortal, "600000");
		}

		[Theory]
		[InlineData(@"%LocalAppData%\", @"/Alrivo\")]
		[InlineData(@"%AppData%\", @"/ProgramFilesX86/Alrivo\Applications\")]
		[InlineData(@"%ProgramFiles(x86)%\", @"/ProgramFilesX86/Alrivo\Applications\")]
		// Mono has no Program Files folder: the empty root is taken as local mode.
		[InlineData(@"%ProgramFiles%\", @"/Alrivo\")]
		[InlineData("", @"\Alrivo\")]
		public void SetParametersResolvesTheClientPath(string pattern, string folder)
		{
			// The file is created first because SetParameters refuses a client path that does not
			// exist; %AppData% and %ProgramFiles(x86)% both resolve to Alrivo\Applications under
			// the x86 folder.
			string expected = m_Home + folder + ProductPath;
			TestEnv.Touch(expected);
			GenericResult result = SetParameters(pattern + ProductPath);
			Assert.True(result.Success);
			Assert.Equal(expected + " accepted.", result.Value);
		}

		[Fact]
		public void SetParametersTakesDebugPathsAsTheyAreAndRefusesMissingFiles()
		{
			string client = TestEnv.Touch(m_Home, "debug", "Shell.exe");
			// A %debug% prefix makes the rest of the string the client path, taken without
			// resolving it.
			Assert.Equal(client + " accepted.", SetParameters("%debug%" + client).Value);

			// Version folder 4225 was never created, so the missing file gives error 23015.
			GenericResult result = SetParameters(@"%LocalAppData%\c0_1111\bRENSAREN\4225\Shell.exe");
			Assert.False(result.Success);
			Assert.Equal(23015, result.ErrorCode);
		}

		[Fact]
		public void KeepAliveSendsTheContextCookieToThePortal()
		{
			int port;
			// Binding to port 0 and stopping at once yields a free port, which the HttpListener
			// needs for its fixed prefix.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			using (var portal = new HttpListener())
			{
				portal.Prefixes.Add("http://127.0.0.1:" + port + "/");
				portal.Start();
				// Listening starts first because SetParameters alone, with no Init, leads to the
				// keep-alive GET, whose cookie is named by the third argument and carries the
				// fourth.
				IAsyncResult pending = portal.BeginGetContext(null, null);
				m_Connector.SetParameters(Key, "%debug%/none", "ctx", "v42", "http://127.0.0.1:" + port + "/keepalive", "60000");
				Assert.True(pending.AsyncWaitHandle.WaitOne(10000), "no keep-alive request");
				HttpListenerContext context = portal.EndGetContext(pending);
				Assert.Equal("GET", context.Request.HttpMethod);
				Assert.Equal("/keepalive", context.Request.Url.AbsolutePath);
				Assert.Equal("v42", context.Request.Cookies["ctx"].Value);
				context.Response.Close();
			}
		}

		[Fact]
		public void InitOpensOnePipeHostPerSessionUntilDisposed()
		{
			SetParameters("%debug%" + TestEnv.Touch(m_Home, "Shell.exe"));

			// An empty context is refused with 23017 before any host is opened.
			Assert.Equal(23017, m_Connector.Init(Key, "", "user", "password").ErrorCode);

			GenericResult result = m_Connector.Init(Key, "context", "user", "password");
			Assert.True(result.Success);
			// The first successful Init reports the endpoint port, here 10000.
			Assert.Equal("Endpoint port: 10000", result.Value);

			// While the first connector holds the session, a second connector in the same terminal
			// session is refused with ServerAlreadyInitialized and 23018.
			result = new WebConnector().Init(Key, "context", "user", "password");
			Assert.False(result.Success);
			Assert.Equal(ClientResponse.ServerAlreadyInitialized.ToString(), result.Value);
			Assert.Equal(23018, result.ErrorCode);

			m_Connector.MyDispose(Key);
			// The second Init left the first handle of the session's semaphore to the finalizer,
			// which MyDispose's GC.Collect starts.
			GC.WaitForPendingFinalizers();
			// Once no handle is left, the named semaphore for this session can no longer be
			// opened.
			Assert.Throws<WaitHandleCannotBeOpenedException>(() => Semaphore.OpenExisting("TerminalSession" + Process.GetCurrentProcess().SessionId));
		}

		/// <summary>A script function as the connector invokes it: through its default member.</summary>
		[DefaultMember("Invoke")]
		public class ScriptFunction
		{
			/// <summary>
			/// Values are kept in call order, so the test can check both how many events arrived
			/// and which ones.
			/// </summary>
			public readonly List<string> Received = new List<string>();

			public void Invoke(GenericResult result)
			{
				Received.Add(result.Value);
			}
		}

		[Fact]
		public void LoadCallsStartTheClientAndEndWhenItExits()
		{
			var serverEvents = new ScriptFunction();
			m_Connector.ScriptServerEventCallback = serverEvents;
			// Each Load call starts this client from the test output folder; the client exits, and
			// the connector reports that exit.
			SetParameters("%debug%" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Rensaren.Clients.bRENSAREN.Shell.exe"));
			m_Connector.Init(Key, "context", "user", "password");

			// LoadLCrm gets no callback before the client exits, giving 23021, and LoadApplication
			// then gives 23019; each exit reaches the server-event callback once, hence two
			// ClientProcessExited values.
			GenericResult result = m_Connector.LoadLCrm();
			Assert.Equal(23021, result.ErrorCode);
			Assert.Equal("Could not get Callback for bRENSAREN", result.Error);
			result = m_Connector.LoadApplication("Reports;blockUI", "title=portal;report=sales");
			Assert.Equal(23019, result.ErrorCode);
			Assert.Equal(new[] { "ClientProcessExited", "ClientProcessExited" }, serverEvents.Received);

			// The stand-in's WinWebClient logs the port that the connector gave it.
			string log = File.ReadAllText(Path.Combine(Path.GetTempPath(), "RENSAREN_Plugin_AppConnector.log"));
			// The logged port is the 10000 that Init reported.
			Assert.Contains("arg = 10000", log);
		}

		[Fact]
		public void RegisterClassMarksTheControlSafe()
		{
			// Both implemented-category keys must exist under this CLSID after registration and be
			// gone after unregistration.
			const string clsid = @"CLSID\{D1A78C67-6A9D-4549-984E-9EEBCA521AD5}";
			string[] categories = { ActiveXRegistryConstants.SAFE_FOR_SCRIPTING, ActiveXRegistryConstants.SAFE_FOR_INITIALIZATION };

			// RegisterClass takes the full key name with its hive prefix, while
			// Registry.ClassesRoot is then opened without that prefix.
			WebConnector.RegisterClass(@"HKEY_CLASSES_ROOT\" + clsid);
			foreach (string category in categories)
				Assert.NotNull(Registry.ClassesRoot.OpenSubKey(clsid + ActiveXRegistryConstants.IMPLEMENT_CATEGORIES + category));

			WebConnector.UnregisterClass(@"HKEY_CLASSES_ROOT\" + clsid);
			foreach (string category in categories)
				Assert.Null(Registry.ClassesRoot.OpenSubKey(clsid + ActiveXRegistryConstants.IMPLEMENT_CATEGORIES + category));
		}

		[Fact]
		public void ObjectSafetyAnswersSafe()
		{
			Guid iid = typeof(IWinWebCom).GUID;
			IObjectSafetyOpts supported, enabled;
			// For IWinWebCom the connector reports both the untrusted-caller and untrusted-data
			// options as supported and already enabled, and it accepts setting them with S_OK.
			IObjectSafetyOpts safe = IObjectSafetyOpts.INTERFACESAFE_FOR_UNTRUSTED_CALLER | IObjectSafetyOpts.INTERFACESAFE_FOR_UNTRUSTED_DATA;

			Assert.Equal(IObjectSafetyRetVals.S_OK, m_Connector.GetInterfaceSafetyOptions(ref iid, out supported, out enabled));
			Assert.Equal(safe, supported);
			Assert.Equal(safe, enabled);
			Assert.Equal(IObjectSafetyRetVals.S_OK, m_Connector.SetInterfaceSafetyOptions(ref iid, safe, safe));
		}
	}
}
