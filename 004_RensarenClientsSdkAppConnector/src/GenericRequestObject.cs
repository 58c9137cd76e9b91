/*
 * Serializable request that carries an integer OpCode and a string Param, plus the inherited Id.
 */
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Rensaren.Clients.Sdk.AppConnector
{
    [DataContract()]
    public class GenericRequestObject : BaseDataContract
    {
        [DataMember()]
        public int OpCode { get; set; }

        [DataMember()]
        public string Param { get; set; }
    }
}
