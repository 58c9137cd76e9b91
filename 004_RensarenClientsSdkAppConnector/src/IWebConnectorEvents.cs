/*
 * Dispatch-based COM event interface that hands a GenericResult to script listeners as a server
 * message, under dispatch ID 0.
 */
using System;

namespace Rensaren.Clients.Sdk.AppConnector
{
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("F123F64D-D488-490e-A375-AB6F49F7315F")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWebConnectorEvents
    {
        [System.Runtime.InteropServices.DispId(0)]
        void OnServerMessage(GenericResult result);
    }
}
