/*
 * WCF contract through which a closing client is asked to reconnect for a context id.
 */
using System.ServiceModel;

namespace Rensaren.Clients.Sdk.AppConnector
{
    [ServiceContract]
    public interface IWinReconnect
    {
        [OperationContract]
        bool Reconnect(string contextId);
    }
}
