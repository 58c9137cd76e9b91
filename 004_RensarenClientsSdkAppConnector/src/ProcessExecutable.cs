/*
 * Adds a name, path, process id and port to the inherited process and callback.
 */
using System.IO;

namespace Rensaren.Clients.Sdk.AppConnector
{
    public class ProcessExecutable : BaseProcessExecutable
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public int ProcessId { get; set; }
        public int Port { get; set; }
    }
}
