using System;
using System.Collections.Generic;
using System.Threading;
using Rensaren.Clients.Sdk.AppConnector;
using Xunit;

namespace Tests
{
	public class WinWebClientTests
	{
		// Mono has no duplex channel over named pipes, so the client never registers here; what
		// runs is the callback side: the Load events and the close into the reconnect wait.
		readonly WinWebClient m_Client = new WinWebClient("10500", 1000);

		[Fact]
		public void LoadRequestsRaiseTheirEvents()
		{
			var raised = new List<string>();
			m_Client.OnLoadCrm += (sender, e) => raised.Add("crm");
			m_Client.OnLoadSales += (sender, e) => raised.Add("sales");
			m_Client.OnLoadAdmin += (sender, e) => raised.Add("admin");
			m_Client.OnLoadApplication += (sender, e) => raised.Add(e.Value + " " + m_Client.GetParametersText(e.Value2));

			m_Client.LoadLCrm();
			m_Client.LoadSales();
			m_Client.LoadLAdmin();
			m_Client.LoadApplication("Reports", new Dictionary<string, object> { { "title", "portal" }, { "report", "sales" } });

			Assert.Equal(new[] { "crm", "sales", "admin", "Reports title=portal, report=sales" }, raised);
			Assert.Equal("_ERROR_", m_Client.GetParametersText(new Dictionary<string, object> { { "report", null } }));
		}

		[Fact]
		public void CloseWaitsForAReconnectThenClosesTheChannel()
		{
			var closed = new ManualResetEvent(false);
			m_Client.OnChanelClosed += (sender, e) => closed.Set();

			m_Client.Close();
			Assert.False(closed.WaitOne(50));
			Assert.True(closed.WaitOne(5000));
		}
	}
}
