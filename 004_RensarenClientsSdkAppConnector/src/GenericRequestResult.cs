/*
 * Serializable result that carries a string Param alongside the inherited Id.
 */
using System.Runtime.Serialization;

namespace Rensaren.Clients.Sdk.AppConnector
{
    [DataContract()]
    public class GenericRequestResult:BaseDataContract
    {
        [DataMember()]
        public string Param { get; set; }
    }
}
