/*
 * Ends running processes by name, but only those in the caller's own session, and never the caller
 * itself. Filters can limit a pass to processes with a main window title or to processes whose
 * command line, read through WMI, contains a key. Each kill waits about eleven seconds at most for
 * the process to exit. Errors appear in message boxes instead of being thrown. RunTerminateProcess
 * works through a fixed list of process names in order.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows.Forms;
namespace CheckDotNetVersionConsole
{
    public class TerminateApps
    {
        /// <summary>
        /// Forwards with false for the cleanup flag.
        /// </summary>
        public void RunTerminateProcess()
        {
            RunTerminateProcess(false);            
        }
        public void RunTerminateProcess(bool withRoamingFolderCleanup)
        {


            // Two title-only passes end the windowed instances first, then two unfiltered passes
            // end any that remain.
            KillAllProcessInstances("IExplore", true);
            KillAllProcessInstances("IExplore", true);
            KillAllProcessInstances("IExplore", false);
            KillAllProcessInstances("IExplore", false);
            KillAllProcessInstances("Rensaren.Clients.bRENSAREN.Shell");
            KillAllProcessInstances("Alrivo.Client.Installation.Agent");
            // Ends cmd instances only when their command line contains the given host name.
            KillAllProcessInstances("cmd", false, "Rensaren.Clients.DocumentsDesigner.Host");
            KillAllProcessInstances("Rensaren.Clients.DocumentsDesigner.Host");
            KillAllProcessInstances("Rensaren.Clients.TestStudio.Embedded");
        }
        /// <summary>
        /// Works on matching processes oldest first, sorted by StartTime. A null or empty
        /// commandLineKey means no command-line filter. When processHasTitleOnly is true the key is
        /// ignored and only titled processes are killed.
        /// </summary>
        public static void KillAllProcessInstances(string processName, bool processHasTitleOnly, string commandLineKey)
        {
            var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            var currentProcessSessionId = currentProcess.SessionId;
            var currentProcessId = currentProcess.Id;
            commandLineKey = string.IsNullOrEmpty(commandLineKey) ? string.Empty : commandLineKey;
            bool hasTitle = false;
            string commandLine = string.Empty;
            Process[] processes = null;
            try
            {
                // StartTime can throw for processes the caller can't query; the catch reports it
                // in a message box.
                processes = Process.GetProcessesByName(processName).Where(p => p.SessionId == currentProcessSessionId).ToArray();
                processes = processes.OrderBy(p => p.StartTime).ToArray();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Cannot terminate process: " + processName + ".\n" + ex.Message + "\n" + ex.Source + "\n" + ex.StackTrace, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            foreach (Process proc in processes)
            {
                if (proc.SessionId == currentProcessSessionId && proc.Id != currentProcessId)
                {
                    hasTitle = !string.IsNullOrEmpty(proc.MainWindowTitle) && proc.MainWindowTitle.Length > 0;

                    if (processHasTitleOnly && hasTitle)
                    {
                        KillRunningProcess(proc);
                    }
                    else if (!processHasTitleOnly)
                    {
                        if (commandLineKey.Length > 0)
                        {
                            // GetCommandLine returns empty on any failure, so a process whose
                            // command line can't be read is spared when a key is given.
                            commandLine = GetCommandLine(proc.Id);
                            if (commandLine.Contains(commandLineKey))
                            {
                                KillRunningProcess(proc);
                            }
                        }
                        else
                        {
                            KillRunningProcess(proc);
                        }

                    }
                }
            }
        }

        public static void KillAllProcessInstances(string processName)
        {
            KillAllProcessInstances(processName, false, null);
        }

        public static void KillAllProcessInstances(string processName, bool processHasTitleOnly)
        {
            KillAllProcessInstances(processName, processHasTitleOnly, null);
        }
        /// <summary>
        /// Makes two title-only passes and then two unfiltered passes, with 100 ms pauses between
        /// them and a final 500 ms pause. A failure is shown in a message box.
        /// </summary>
        public static void AdvancedKillAllProcessInstances(string processName)
        {
            try
            {
                KillAllProcessInstances(processName, true);
                Thread.Sleep(100);
                KillAllProcessInstances(processName, true);
                Thread.Sleep(100);
                KillAllProcessInstances(processName, false);
                Thread.Sleep(100);
                KillAllProcessInstances(processName, false);
                Thread.Sleep(500);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Cannot terminate process: " + processName + ".\n" + ex.Message + "\n" + ex.Source + "\n" + ex.StackTrace, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Kills the running process.
        /// </summary>
        /// <param name="runningProcess">The running process.</param>
        private static void KillRunningProcess(Process runningProcess)
        {
            string processName = string.Empty;
            try
            {
                processName = runningProcess.ProcessName;
                // Processes that have already exited are skipped. Dispose runs only after the exit
                // is confirmed, so a process still running after the wait is not disposed.
                if (!runningProcess.HasExited)
                {
                    runningProcess.Kill();
                    if (WaitForExitProcess(runningProcess))
                    {
                        runningProcess.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = string.Empty;
                msg = "Cannot terminate process: " + processName + System.Environment.NewLine + System.Environment.NewLine;
                msg += ex.Message + "\n" + ex.Source + "\n" + ex.StackTrace;
                MessageBox.Show(msg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Waits for exit process.
        /// </summary>
        /// <param name="runningProcess">The running process.</param>
        /// <returns></returns>
        private static bool WaitForExitProcess(Process runningProcess)
        {
            // Checks HasExited, then sleeps one second, up to eleven times. On the eleventh loop
            // loopCount reaches 11, which exceeds maxLoop (10), so it gives up after about 11
            // seconds.
            bool waitForExit = true;
            int maxLoop = 10;
            int loopCount = 0;
            while (waitForExit)
            {
                loopCount++;
                if (runningProcess.HasExited)
                {
                    return true;
                }
                Thread.Sleep(1000);
                if (loopCount > maxLoop)
                {
                    return false;
                }
            }
            return false;
        }
        #region Get commandLine of a process
        /// <summary>
        /// Gets the command line.
        /// http://stackoverflow.com/questions/425674/c-how-to-determine-running-programs-command-lines-using-c-net
        /// </summary>
        /// <param name="processId">The process id.</param>
        /// <returns></returns>
        private static string GetCommandLine(int processId)
        {
            try
            {
                // Queries WMI Win32_Process for this PID and returns the first non-empty
                // CommandLine. It returns empty when there is none, or when the query fails, for
                // example if the process has already ended.
                string wmiQueryString = string.Format("select CommandLine from Win32_Process where ProcessId={0}", processId);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmiQueryString))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        if (mo["CommandLine"] != null && mo["CommandLine"].ToString().Length > 0)
                        {
                            return mo["CommandLine"].ToString();
                        }

                    }
                    return string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }

        }
        #endregion
        private void RunApplication(string portalURL)
        {
            // Removes every occurrence of the text "Installations" from the address before opening
            // it in IExplore.
            portalURL = portalURL.Replace("Installations", "");
            System.Diagnostics.Process.Start("IExplore.exe", portalURL);
        }
    }
}
