namespace Rensaren.Clients.Sdk.AppConnector
{
    /// <summary>
    /// Registry names used when marking the COM control for the Implemented Categories key.
    /// </summary>
    internal static class ActiveXRegistryConstants
    {
        /// <summary>
        /// ID of an object safety category that defines 'Safe For Scripting'.
        /// </summary>
        public const string SAFE_FOR_SCRIPTING = "{7DD95801-9882-11CF-9FA9-00AA006C42C4}";

        /// <summary>
        /// ID of an object safety category that defines 'Safe For Initializing from persistent data'.
        /// </summary>
        public const string SAFE_FOR_INITIALIZATION = "{7DD95802-9882-11CF-9FA9-00AA006C42C4}";

        /// <summary>
        /// Root location of control category information.
        /// </summary>
        public const string IMPLEMENT_CATEGORIES = @"\Implemented Categories\";
    }
}
