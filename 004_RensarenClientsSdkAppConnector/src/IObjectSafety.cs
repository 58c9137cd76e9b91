using System;
using System.Runtime.InteropServices;

namespace Rensaren.Clients.Sdk.AppConnector
{
    /// <summary>
    /// Declares the COM IObjectSafety interface; the Guid and method order must match the COM
    /// definition exactly.
    /// </summary>
    [ComImport]
    [Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectSafety
    {
        /// <summary>
        /// This method is only called if the QueryInterface() for IObjectSafety has been successful
        /// and returned an S_OK value. Called before doing everything else.
        /// </summary>
        /// <param name="riid">The interface identifier (IID) of the interface to be checked for safety.</param>
        /// <param name="supportedOpts">The options that the object may support.</param>
        /// <param name="enabledOpts">The options partially or completely enabled.</param>
        /// <returns>S_OK - If the object supports the interface.</returns>
        [PreserveSig]
        IObjectSafetyRetVals GetInterfaceSafetyOptions(ref Guid riid, out IObjectSafetyOpts supportedOpts, out IObjectSafetyOpts enabledOpts);

        /// <summary>
        /// This method is only called if the QueryInterface() for IObjectSafety has been successful
        /// and returned an S_OK value.
        /// </summary>
        /// <param name="riid">The interface identifier (IID) of the interface to be checked for safety.</param>
        /// <param name="optsMask">The options to apply to the object.</param>
        /// <param name="enabledOpts">The options to be enabled.</param>
        /// <returns>
        /// S_OK - to show that the specified options have been applied.
        /// E_NOINTERFACE if the caller should always regard a specified IID as being unsafe for scripting.
        /// </returns>
        [PreserveSig]
        IObjectSafetyRetVals SetInterfaceSafetyOptions(ref Guid riid, IObjectSafetyOpts optsMask, IObjectSafetyOpts enabledOpts);
    }
}
