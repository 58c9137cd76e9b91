namespace Rensaren.Clients.Sdk.AppConnector
{
	/// <summary>
	/// Enumerates the return values of IObjectSafety.
	/// </summary>
	public enum IObjectSafetyRetVals : uint
    { 
		/// <summary>
		/// Operation was successful
		/// </summary>
		S_OK = 0,

        /// <summary>
        /// E_NOINTERFACE if the caller should always regard a specified IID as being unsafe for scripting. In those cases, the test containment should be skipped and E_NOINTERFACE returned immediately.
        /// </summary>
        E_NOINTERFACE = 0x80004002,
    }
}
