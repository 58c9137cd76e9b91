/*
 * Two-state status that marks a process as Active or Stoped.
 */
namespace Rensaren.Clients.Sdk.AppConnector
{
    public enum ProcessStatus
    {
        Active,
        Stoped
    }
}
