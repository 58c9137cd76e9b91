/*
 * Holds a process together with an IWinWebCallback reference, both settable.
 */
using System.Diagnostics;

namespace Rensaren.Clients.Sdk.AppConnector
{
    public class BaseProcessExecutable
    {
        public Process ExeProcess { get; set; }
        public IWinWebCallback Callback { get; set; }
    }
}
