namespace Rensaren.Clients.Sdk.AppConnector
{
    static class Constants
    {
        /// <summary>
        /// Delay value, with no unit stated; long type.
        /// </summary>
        public const long HideDelay = 200;
    }
}
