/*
 * COM dispatch interface that exposes the connector to script hosts. It takes connection
 * parameters and an operation timeout, initializes with credentials, asks for modules or named
 * applications to load, disposes by executable name and holds script callback objects; most calls
 * return a GenericResult.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace Rensaren.Clients.Sdk.AppConnector
{
    [ComVisible(true)]
    [Guid("9D518528-D023-492c-96FF-030ADBC9C629")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWinWebCom
    {
        [DispId(1)]
        GenericResult SetParameters(String key, String path, String contextCookieName, String contextCookieValue, String contextDomain, String keepAlivePolling);

        [DispId(2)]
        void SetOperationTimeout(Int32 timeOut);
     
        [DispId(3)]
        GenericResult LoadLCrm();

        [DispId(4)]
        GenericResult LoadSale();

        [DispId(5)]
        GenericResult LoadLAdmin();

        [DispId(6)]
        GenericResult Init(String key, String ContextID, String Username, String Password);

        [DispId(7)]
        void MyDispose(String exe);

        [DispId(8)]
        GenericResult LoadApplication(String appActions, String parameters);

        [DispId(9)]
        object ScriptCallbackObject { set; get; }

        [DispId(10)]
        object ScriptServerEventCallback { set; get; }

    }
}
