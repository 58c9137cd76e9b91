/*
 * Defines the duplex WCF contract between a client and its server. The client calls IWinWeb to
 * register its executable path and to report finished results, and the server calls back through
 * IWinWebCallback to load modules, load a named application or close. IWinWebClient adds the
 * client-side surface: the channel state, an event for each callback and proxy registration.
 */
using System;
using System.ServiceModel;
using System.Collections.Generic;

namespace Rensaren.Clients.Sdk.AppConnector
{
    [ServiceContract(CallbackContract=typeof(IWinWebCallback))]
    public interface IWinWeb
    {
        [OperationContract]
        void Register(string path);

        [OperationContract]
        void Finished(GenericResult genericRes);

    }

    public interface IWinWebCallback
    {
        [OperationContract]
        void LoadLCrm();

        [OperationContract]
        void LoadSales();

        [OperationContract]
        void LoadLAdmin();

        [OperationContract]
        void Close();

        [OperationContract]
        void LoadApplication(string appName, IDictionary<String, Object> parameters);
    }

    public interface IWinWebClient : IWinWebCallback
    {
        /// <summary>
        /// In WinWebClient, setting Closing or Closed closes the channel factory, and any other
        /// value is ignored.
        /// </summary>
        CommunicationState ChanelState { get; set; }
        void FinishOperation(GenericResult genericResult);

        event EventHandler<EventArgs> OnChanelClosed;
        event EventHandler<EventArgs> OnChanelFaulted;
        event EventHandler<EventArgs> OnLoadAdmin;
        event EventHandler<EventArgs> OnLoadCrm;
        event EventHandler<EventArgs> OnLoadSales;
        event EventHandler<ReconnectEventArgs> OnReconnect;
        event EventHandler<EventArgs<string, IDictionary<String, Object>>> OnLoadApplication;
        bool RegisterProxy();

    }
}
