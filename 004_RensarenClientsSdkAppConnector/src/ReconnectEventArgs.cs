using System.ComponentModel;

namespace Rensaren.Clients.Sdk.AppConnector
{
    /// <summary>
    /// Raised by WinWebClient.Reconnect; a subscriber sets Cancel to refuse the reconnect.
    /// </summary>
    public class ReconnectEventArgs : CancelEventArgs
    {
        public string ContextId { get; set; }
    }
}
