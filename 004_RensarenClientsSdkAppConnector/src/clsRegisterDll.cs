using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Runtime.InteropServices;

namespace Rensaren.Clients.Sdk.AppConnector
{
    /// <summary>
    /// Registers and unregisters the assembly for COM by the 32Bit and 64Bit Regasm versions
    /// </summary>
    [RunInstaller(true)]
    public class clsRegisterDll : Installer
    {
        /// <summary>
        ///     Required designer variable.
        /// </summary>
        private IContainer components = null;

        public clsRegisterDll()
        {
            InitializeComponent();
        }

        /// <summary>
        ///     Performs a transaction, or series of transactions, 
        ///     that establishes the conditions that are specified 
        ///     by the 'Context' property for the install state 
        ///     parameter, which is where all of the contextual 
        ///     information is stored.
        /// </summary>
        /// <param name="stateSaver">
        ///     An 'IDictionary' interface that is used to save 
        ///     the 'Context' property to the install state parameter.
        /// </param>   
        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }

        /// <summary>
        ///     Performs the 'Install' transactions using the information 
        ///     that is obtained from the 'Context' property and associated 
        ///     with the assembly.
        /// </summary>
        /// <param name="savedState">
        ///     An 'IDictionary' interface used to save any information 
        ///     needed to perform a commmit.
        /// </param>   
        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public override void Commit(IDictionary savedState)
        {
            // Registration runs only after the base commit, so a failed install transaction never
            // leaves COM registration behind.
            base.Commit(savedState);
            
            // Any failure from either registration is logged to RensarenClientsActivex.log in the temp
            // folder and swallowed, so the commit always completes even if neither bitness got
            // registered.
            try
            {                       
                // The 32-bit pass runs first; an exception in it skips the 64-bit pass, because
                // both share one try block.
                RegisterRegasm32Bit();
                RegisterRegasm64Bit();                
            }
            catch (Exception ex)
            {
                string tempFolder = Path.GetTempPath();                             
                File.AppendAllText(tempFolder + "\\RensarenClientsActivex.log", "\n Error Registering Rensaren.Clients.Sdk.AppConnector by Regasm : " + ex.ToString());
            }
        }


        /// <summary>
        ///     Removes the installation by reversing the steps 
        ///     performed by the 'Install' method.
        /// </summary>
        /// <param name="savedState">
        ///     An 'IDictionary' interface that contains the 'Context' 
        ///     properties that were saved by 'Install'.
        /// </param>  
        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public override void Uninstall(IDictionary savedState)
        {
            // Unregistration comes before base.Uninstall, while the assembly file still exists at
            // its install location for regasm to read.
            try
            {                                      
                UnRegisterRegasm32Bit();
                UnRegisterRegasm64Bit();                
            }
            catch (Exception ex)
            {
                string tempFolder = Path.GetTempPath();               
                File.AppendAllText(tempFolder + "\\RensarenClientsActivex.log", "\nError UnRegistering Rensaren.Clients.Sdk.AppConnector by Regasm : " + ex.ToString());
            }
            // A failed unregistration is logged above; the base steps run in any case.
            base.Uninstall(savedState);
        }

        /// <summary>
        ///     Unregister Class library .Net in Installer for the C# ActiveX OCX by the 32Bit Regasm version
        /// </summary>   
        private static void UnRegisterRegasm32Bit()
        {
            // Assembly.Location is the path of this installer's own assembly, which is the library
            // being registered.
            string RensarenActiveXRuntimeLocation = typeof(clsRegisterDll).Assembly.Location;
            // GetRuntimeDirectory ends with a separator, so regasm.exe is appended directly. It
            // matches the bitness of the running process, so a 64-bit process's Framework64 folder
            // is turned into the 32-bit Framework folder of the same version.
            string regasm32Bit = RuntimeEnvironment.GetRuntimeDirectory().Replace(@"\Framework64\", @"\Framework\") + @"regasm.exe";
            
            // When the runtime folder holds no regasm.exe, the step is skipped without a log
            // entry.
            if (File.Exists(regasm32Bit))
            {
                string tempFolder = Path.GetTempPath();                
                File.AppendAllText(tempFolder + "\\RensarenClientsActivex.log", "\n UnRegistering Rensaren.Clients.Sdk.AppConnector by Regasm 32Bit");

                Process process = new Process();
                process.StartInfo.FileName = regasm32Bit;
                // /u with the same /tlb /codebase switches used at registration removes both the
                // type library and the codebase entries.
                process.StartInfo.Arguments = @"/u " + "\"" + RensarenActiveXRuntimeLocation + "\"" + " /tlb /codebase";
                // The runas verb applies only when UseShellExecute is true, which is the default
                // on .NET Framework.
                process.StartInfo.Verb = "runas";
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.Start();
                // Waits so the type library is no longer held before it is deleted. The exit code
                // is not checked, so a failed unregistration still proceeds to the delete.
                process.WaitForExit();
                process.Dispose();

                // Deletes the .tlb written next to the assembly at registration, named after the
                // assembly file, for example AppConnector.dll giving AppConnector.tlb. File.Delete
                // does not throw when the file is already gone.
                File.Delete(Path.Combine(Path.GetDirectoryName(RensarenActiveXRuntimeLocation), Path.GetFileNameWithoutExtension(RensarenActiveXRuntimeLocation) + ".tlb"));
            }
        }

        /// <summary>
        ///     Unregister Class library .Net in Installer for the C# ActiveX OCX by the 64Bit Regasm version
        /// </summary> 
        private static void UnRegisterRegasm64Bit()
        {
            string RensarenActiveXRuntimeLocation = typeof(clsRegisterDll).Assembly.Location;
            // The Framework64 folder is built from windir rather than from the runtime directory,
            // so the 64-bit tool is found even when this process runs as 32-bit.
            string windowsFolder = Environment.GetEnvironmentVariable("windir");
            string framework64DotNetFolder = string.Format(@"{0}\Microsoft.NET\Framework64", windowsFolder);

            if (Directory.Exists(framework64DotNetFolder))
            {
                // The search covers every framework version folder; the highest version's regasm
                // is used, as an older one cannot read this assembly.
                string[] regasm64BitPathes = Directory.GetFiles(framework64DotNetFolder, "regasm.exe", SearchOption.AllDirectories);
                if (regasm64BitPathes.Count() > 0)
                {
                    string tempFolder = Path.GetTempPath();                    
                    File.AppendAllText(tempFolder + "\\RensarenClientsActivex.log", "\n UnRegistering Rensaren.Clients.Sdk.AppConnector by Regasm 64Bit");

                    Process process = new Process();
                    process.StartInfo.FileName = regasm64BitPathes.Max();
                    process.StartInfo.Arguments = @"/u " + "\"" + RensarenActiveXRuntimeLocation + "\"" + " /tlb /codebase";
                    process.StartInfo.Verb = "runas";
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.Start();                    
                    process.WaitForExit();
                    process.Dispose();

                    // The 32-bit pass may already have deleted this type library; the second
                    // delete is then a no-op.
                    File.Delete(Path.Combine(Path.GetDirectoryName(RensarenActiveXRuntimeLocation), Path.GetFileNameWithoutExtension(RensarenActiveXRuntimeLocation) + ".tlb"));
                }
            }
        }

        /// <summary>
        ///     Register Class library .Net in Installer for the C# ActiveX OCX by the 32Bit Regasm version
        /// </summary>   
        private static void RegisterRegasm32Bit()
        {
            string RensarenActiveXRuntimeLocation = typeof(clsRegisterDll).Assembly.Location;
            string regasm32Bit = RuntimeEnvironment.GetRuntimeDirectory().Replace(@"\Framework64\", @"\Framework\") + @"regasm.exe";
            if (File.Exists(regasm32Bit))
            {
                string tempFolder = Path.GetTempPath();                
                File.AppendAllText(tempFolder + "\\RensarenClientsActivex.log", "\n Registering Rensaren.Clients.Sdk.AppConnector.dll by Regasm 32Bit");

                Process process = new Process();
                process.StartInfo.FileName = regasm32Bit;
                // /codebase writes the assembly path into the registry so COM clients can load it
                // outside the GAC, and /tlb exports the type library next to it.
                process.StartInfo.Arguments = "\"" + RensarenActiveXRuntimeLocation + "\"" + " /tlb /codebase";
                process.StartInfo.Verb = "runas";
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.Start();
                // The exit code is not read, so a regasm failure is never logged; only exceptions
                // from starting the process reach the log.
                process.WaitForExit();
                process.Dispose();
            }
        }

        /// <summary>
        ///     Register Class library .Net in Installer for the C# ActiveX OCX by the 64Bit Regasm version
        /// </summary> 
        private static void RegisterRegasm64Bit()
        {
            string RensarenActiveXRuntimeLocation = typeof(clsRegisterDll).Assembly.Location;
            string windowsFolder = Environment.GetEnvironmentVariable("windir");
            string framework64DotNetFolder = string.Format(@"{0}\Microsoft.NET\Framework64", windowsFolder);

            if (Directory.Exists(framework64DotNetFolder))
            {
                string[] regasm64BitPathes = Directory.GetFiles(framework64DotNetFolder, "regasm.exe", SearchOption.AllDirectories);
                if (regasm64BitPathes.Count() > 0)
                {
                    string tempFolder = Path.GetTempPath();                    
                    File.AppendAllText(tempFolder + "\\RensarenClientsActivex.log", "\n Registering Rensaren.Clients.Sdk.AppConnector.dll by Regasm 64Bit");

                    Process process = new Process();
                    process.StartInfo.FileName = regasm64BitPathes.Max();
                    // Running regasm from both Framework and Framework64 writes the registration
                    // into both registry views, so 32-bit and 64-bit COM clients can load the
                    // library.
                    process.StartInfo.Arguments = "\"" + RensarenActiveXRuntimeLocation + "\"" + " /tlb /codebase";
                    process.StartInfo.Verb = "runas";
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.Start();                    
                    process.WaitForExit();
                    process.Dispose();
                }
            }
        }

        /// <summary>
        ///     Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        ///     Required method for Designer support - do not modify
        ///     the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        #endregion

    }
}
