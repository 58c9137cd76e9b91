// STAND-IN for the desktop client Rensaren.Clients.bRENSAREN.Shell.exe, a separate program that is
// not rebuilt here. It does only what the connector needs of it: it reads the connector's
// arguments, registers through WinWebClient, answers each Load request with FinishOperation,
// accepts a reconnect for its own context only, and exits when the channel closes or faults or
// registration fails. It prints each step.
using System;
using System.Collections.Generic;
using System.Threading;
using Rensaren.Clients.Sdk.AppConnector;

namespace Rensaren.Clients.bRENSAREN.Shell
{
	static class Program
	{
		const int CloseTimeout = 5000;

		static int Main(string[] args)
		{
			Console.WriteLine("Shell: started with " + string.Join(" ", args));

			// "/port:10000" gives port = 10000; "/silent" gives silent = "".
			var arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (string arg in args)
			{
				string[] pair = arg.TrimStart('/').Split(new[] { ':' }, 2);
				arguments[pair[0]] = pair.Length > 1 ? pair[1] : "";
			}
			string contextId = arguments["contextid"];

			var client = new WinWebClient(arguments["port"], CloseTimeout);
			var ended = new ManualResetEvent(false);

			client.OnLoadCrm += (sender, e) => Finish(client, "LoadLCrm", contextId);
			client.OnLoadSales += (sender, e) => Finish(client, "LoadSales", contextId);
			client.OnLoadAdmin += (sender, e) => Finish(client, "LoadLAdmin", contextId);
			client.OnLoadApplication += (sender, e) => Finish(client, "LoadApplication " + e.Value + " (" + client.GetParametersText(e.Value2) + ")", contextId);
			client.OnReconnect += (sender, e) =>
			{
				e.Cancel = e.ContextId != contextId;
				Console.WriteLine("Shell: reconnect for context " + e.ContextId + (e.Cancel ? " refused" : " accepted"));
			};
			client.OnChanelClosed += (sender, e) => { Console.WriteLine("Shell: channel closed"); ended.Set(); };
			client.OnChanelFaulted += (sender, e) => { Console.WriteLine("Shell: channel faulted"); ended.Set(); };

			if (!client.RegisterProxy())
			{
				Console.WriteLine("Shell: registration failed, exiting");
				return 1;
			}

			Console.WriteLine("Shell: registered on port " + arguments["port"]);
			ended.WaitOne();
			return 0;
		}

		static void Finish(WinWebClient client, string request, string contextId)
		{
			Console.WriteLine("Shell: " + request);
			client.FinishOperation(new GenericResult { Success = true, Error = "", Value = request + " done for context " + contextId });
		}
	}
}
