using System;
using System.Linq;

namespace Rensaren.Clients.Sdk.AppConnector
{
    /// <summary>
    /// Enumerates the safey options as flags. 
    /// </summary>
    [Flags]
    public enum IObjectSafetyOpts
    {
        /// <summary>
        /// Indicates that it can be safely called by any caller.
        /// </summary>
        INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001,

        /// <summary>
        /// Indicates that code can be safely run using data that is available from any caller.
        /// </summary>
        INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002,

        /// <summary>
        /// Indicates that the object controller should continue to use IDispatch to invoke methods on
        /// the object rather than invoking them directly through the v-table.
        /// </summary>
        INTERFACE_USES_DISPEX = 0x00000004,

        /// <summary>
        /// Indicates that the method calls are security checked by SecurityManager.CheckManagerSecurity.
        /// </summary>
        INTERFACE_USES_SECURITY_MANAGER = 0x00000008
    }
}
