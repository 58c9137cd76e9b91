using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Rensaren.Clients.Sdk.AppConnector
{
    /// <summary>
    /// The part's logs in the temp folder: the connector's, and the desktop client's. Every
    /// writer's last argument, toClientLog, sends the entry to the desktop client's log. A log
    /// failure never throws.
    /// </summary>
    internal static class ErrorHelpers
    {
        private static readonly string LogFileName = "RENSAREN_Plugin_AppConnector.log";
        private static readonly string ClientLogFileName = "RENSAREN_Plugin_AppConnectorClient.log";
        private static readonly string EventLogSource = "Rensaren.Clients.Sdk.AppConnector";

        /// <summary>
        /// The folder that a client path without %debug% is found under; set by
        /// SetDestinationRootFolderByPatternSubParameter.
        /// </summary>
        internal static string DestinationRootFolder { get; private set; }

        /// <summary>
        /// A client path that starts with a root pattern segment (%LocalAppData%\c0_1111\bRENSAREN\4224\...)
        /// sets DestinationRootFolder to where ComponentsDestinationHandler puts the components, and
        /// comes back without that segment. Any other path comes back unchanged, with
        /// DestinationRootFolder the local application-data folder.
        /// </summary>
        internal static string SetDestinationRootFolderByPatternSubParameter(string clientPath)
        {
            string pattern = clientPath.Split('\\')[0];

            if (pattern == ComponentsDestinationHandler.DestinationRootFolderPattern_AppData ||
                pattern == ComponentsDestinationHandler.DestinationRootFolderPattern_LocalAppData ||
                pattern == ComponentsDestinationHandler.DestinationRootFolderPattern_ProgramFiles ||
                pattern == ComponentsDestinationHandler.DestinationRootFolderPattern_ProgramFilesX86)
            {
                ComponentsDestinationHandler handler = new ComponentsDestinationHandler(LogFile(false), true, false, pattern, clientPath);
                DestinationRootFolder = handler.RensarenComponentsDestinationRootFolder + ComponentsDestinationHandler.PathSeparator + handler.RensarenComponentsApplicationsFolder;
                return clientPath.Substring(pattern.Length + 1);
            }

            DestinationRootFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return clientPath;
        }

        internal static void DeleteLogFile()
        {
            try
            {
                File.Delete(LogFile(false));
            }
            catch
            {
            }
        }

        internal static void WriteToLog(string className, string msg)
        {
            Write(LogFile(false), className, msg);
        }

        internal static void WriteDebugToFile(string msg, bool toClientLog)
        {
            Write(LogFile(toClientLog), "Debug", msg);
        }

        internal static void WriteDebugNotifyToFile(ClientResponse response, bool success, string error, bool notifyByEvent, string msg, bool toClientLog)
        {
            WriteDebugToFile(msg + "#RESPONSE=" + response + "#SUCCESS=" + success + "#ERROR=" + error + "#NOTIFY_BY_EVENT=" + notifyByEvent, toClientLog);
        }

        internal static void WriteToFile(Exception exception, bool toClientLog)
        {
            Write(LogFile(toClientLog), "Error", exception.ToString());
        }

        internal static void WriteToFile(string msg, GenericResult result, bool toClientLog)
        {
            Write(LogFile(toClientLog), "Result", msg + " " + result.ToString2());
        }

        internal static void WriteToFile(string msg, bool toClientLog)
        {
            Write(LogFile(toClientLog), "Info", msg);
        }

        internal static void WriteToFileAndEventLog(Exception exception, bool toClientLog)
        {
            WriteToFile(exception, toClientLog);

            try
            {
                EventLog.WriteEntry(EventLogSource, exception.ToString(), EventLogEntryType.Error);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns result into a failure with this code and the exception's message, the inner
        /// exception's first, logs it and returns it.
        /// </summary>
        internal static GenericResult UpdateResultWithError(int errorCode, Exception exception, ref GenericResult result)
        {
            result.Success = false;
            result.ErrorCode = errorCode;
            result.Error = exception.InnerException != null ? exception.InnerException.Message : exception.Message;
            WriteToFile("UpdateResultWithError", result, false);
            return result;
        }

        private static string LogFile(bool toClientLog)
        {
            return Path.Combine(Path.GetTempPath(), toClientLog ? ClientLogFileName : LogFileName);
        }

        private static void Write(string logFile, string className, string msg)
        {
            try
            {
                string date = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture);
                File.AppendAllText(logFile, "\n " + date + "      Class: " + className + " " + msg);
            }
            catch
            {
            }
        }
    }
}
