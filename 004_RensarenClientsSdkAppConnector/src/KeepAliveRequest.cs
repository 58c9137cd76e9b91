using System;
using System.Net;

namespace Rensaren.Clients.Sdk.AppConnector
{
    /// <summary>
    /// Keeps the portal session alive: each timer tick sends one GET to the portal address with
    /// the context cookie.
    /// </summary>
    internal class KeepAliveRequest
    {
        private readonly string m_CookieName;
        private readonly string m_CookieValue;
        private readonly string m_Domain;

        public KeepAliveRequest(string cookieName, string cookieValue, string domain)
        {
            m_CookieName = cookieName;
            m_CookieValue = cookieValue;
            m_Domain = domain;
        }

        /// <summary>
        /// The timer's callback; a failure is logged, never thrown.
        /// </summary>
        public void SendRequest(object state)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(m_Domain);
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(new Cookie(m_CookieName, m_CookieValue, "/", request.RequestUri.Host));

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    ErrorHelpers.WriteDebugToFile("KeepAliveRequest#SendRequest#" + m_Domain + "#STATUS=" + response.StatusCode, false);
                }
            }
            catch (Exception exc)
            {
                ErrorHelpers.WriteToFile(exc, false);
            }
        }
    }
}
