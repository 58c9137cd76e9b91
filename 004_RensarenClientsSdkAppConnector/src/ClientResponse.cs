/*
 * Names the outcomes and requests a client can report; WinWebClient compares a result's Value with
 * the name ClientProcessEnded to decide whether to close its channel factory.
 */
namespace Rensaren.Clients.Sdk.AppConnector
{
    public enum ClientResponse
    {
        ClientProcessExited,
        ClientProcessEnded,
        ChanelFaulted,
        ClientIsDone,
        ClientError,
        ClientRequestOpenHome,
        ClientRequestOpenReports,
        ClientRequestOpenContent,
        ClientRequestOpenAdmin,
        ClientRequestOpenLegacyAdmin,
        ClientRequestOpenEsroAdmin,
        ClientRequestOpenCrm,
        ClientRequestOpenMarketing,
        ServerAlreadyInitialized,
        ClientRequestOpenTasks
    }
}
