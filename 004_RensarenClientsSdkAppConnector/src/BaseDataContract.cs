/*
 * Gives derived data contracts a Guid Id that is marked for serialization.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Rensaren.Clients.Sdk.AppConnector
{
    public class BaseDataContract
    {
        [DataMember()]
        public Guid Id { get; set; }
    }
}
