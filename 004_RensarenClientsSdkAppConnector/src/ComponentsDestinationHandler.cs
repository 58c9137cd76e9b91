/*
 The Class Supply Information about RensarenComponents destination folder, and this program
 The Main Architecture functions: 
 - InitSpecialFolders - get windows path folders
 - GetDestinationFolderByPattern 
 - SetDestinationFolder - set destination folder with correct inforation (%AppData%..)
 - SetDestinationRootFolderByMode - if its Local mode then change root to LocalAppDataFolder
 - SetRensarenComponentsDestinationRootFolder - if exist in ProgramFiles/Local upgrade to ProgramFIles
 - RensarenComponentsInstalledInFolder - find item details in folder
*/
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Diagnostics;
using System.Xml;
using System.Reflection;
using System.Threading;

namespace Rensaren.Clients.Sdk.AppConnector
{
    /// <summary>
    /// Resolves the destination folders of the Rensaren components.
    /// </summary>	
    internal class ComponentsDestinationHandler
    {		
		#region private members
        // Properties
        public static string AppDataPath;
        /// <summary>
        /// These static paths are reset by every constructor call through InitSpecialFolders, so
        /// all instances share the values from the most recent construction.
        /// </summary>
        public static string LocalAppDataPath;
        public static string ProgramFilesPath;
        /// <summary>
        /// Reads ProgramFiles(x86) from the environment, which is empty on a 32-bit Windows.
        /// </summary>
        public static string ProgramFilesX86Path64in32; // 32BitApplication parameter in MSIX command line = yes
        public static string ProgramFilesX86Path64in64; // 32BitApplication parameter in MSIX command line = no
        public static string PathSeparator;
        public static string SystemTempPath;        
        // Local Properties
        private bool m_UrlUserLocalMode;
        private string m_DestinationRootFolderByMode;
        private string m_ApplicationsFolderByMode;

        private string m_RensarenComponentsDestinationRootFolder;        
        private string m_RensarenComponentsApplicationsFolder;        
        // 07-07-2016 These are the full paths of the components (printer service, controls and bRENSAREN)
        // I needed the methods that find out where the component's folder is, to return the path with version only 
        // inside the signature, because the printer service will be installed in accordance to the latest version of the path.
        private string m_bRensarenFullPath; 
        private string m_ControlsFullPath;
        private string m_PrinterServerFullPath;
        private static string m_LogFileName;
        private static bool m_EnableLog;
        private static string ClassName = "";
        // 12-06-2017 This determines whether the product requesting the information is private. (Currently only printer service)
        private bool m_IsPrivate;

        // Constants- main folders
        public static string ProgramFilesFolder = ProgramFilesX86Path64in64;
        public static readonly string DestinationRootFolderPattern_AppData = @"%AppData%";
        public static readonly string DestinationRootFolderPattern_LocalAppData = @"%LocalAppData%";
        public static readonly string DestinationRootFolderPattern_ProgramFiles = @"%ProgramFiles%";
        public static readonly string DestinationRootFolderPattern_ProgramFilesX86 = @"%ProgramFiles(x86)%";
        public static readonly string LocalApplicationsFolder = "Alrivo";
        public static readonly string ProgramFilesApplicationsFolder = @"Alrivo\Applications";

        // the same in wixDeploy
        public static readonly string BRensarenProductName = "bRENSAREN";
        public static readonly string ControlsProductName = "RensarenPortalControls";
        internal static readonly string PrinterServerProductName = "PrinterServer";

        /// <summary>
        /// Appended to each component's version folder to make the marker file whose presence shows
        /// the component is installed there.
        /// </summary>
        private static readonly string RensarenComponentsHashCodeFilePathLastEntries = @"_deployment\DeploymentInfo.xml";
        private readonly string PrinterServerWindowsServiceBaseAssemblyName = "Alrivo.Printing.PrinterServer.Host.exe";
        private readonly string PrinterServerTrayServiceMonitorBaseAssemblyName = "Alrivo.Printing.PrinterServer.Host.Tray.exe";
        internal readonly string PrinterServerLocalConfigFileName = "local.config";
        private readonly string ServiceNameElementPath = "/PrinterServerLocalConfig/WindowsServiceConfig";
        private readonly string ServiceNameElementName = "ServiceName";                              
        
        private bool m_IsRensarenComponentsDestinationProgramFiles = false;
        private bool m_IsRunAsAdminDuePrinterServerServiceInstalled = false;
        /// <summary>
        /// Set only when an existing printer server folder with a newer-looking version is found;
        /// it stays false otherwise.
        /// </summary>
        public bool m_PrivateProductNeedUpgrade = false;
        #endregion
        #region Constructor
        public ComponentsDestinationHandler(string logFileName, bool enableLog, bool isPrivate, string destinationRootFolderPathOrPattern, string companyName, string companyNumber, string rensarenVersion)
		{
            // m_EnableLog and m_LogFileName are static and set only inside Initialize, so this
            // entry log uses whatever an earlier instance configured, or writes nothing on first
            // use.
            WriteToLog(ClassName, "Function: constructor 1 ComponentsDestinationHandler 1 --- Entry ---" +
                    "\n\t\t logFileName = " + logFileName +
                    "\n\t\t enableLog = " + enableLog.ToString() +
                    "\n\t\t isPrivate = " + isPrivate.ToString() +
                    "\n\t\t destinationRootFolderPathOrPattern = " + destinationRootFolderPathOrPattern +
                    "\n\t\t companyName = " + companyName +
                    "\n\t\t companyNumber = " + companyNumber +
                    "\n\t\t rensarenVersion = " + rensarenVersion);
            Initialize(logFileName, enableLog, isPrivate, destinationRootFolderPathOrPattern, companyName, companyNumber, rensarenVersion);
        }

		public ComponentsDestinationHandler(string logFileName, bool enableLog, bool isPrivate, string destinationRootFolderPathOrPattern, string productRelativePath)
		{
            WriteToLog(ClassName, "Function: constructor 2 ComponentsDestinationHandler 1 --- Entry ---" + 
                "\n\t\t logFileName = " + logFileName +
                    "\n\t\t enableLog = " + enableLog.ToString() +
                    "\n\t\t isPrivate = " + isPrivate.ToString() +
                    "\n\t\t destinationRootFolderPathOrPattern = " + destinationRootFolderPathOrPattern +
                    "\n\t\t productRelativePath = " + productRelativePath);
			// parse productRelativePath (c0_1111\..)
			string companyName;
			string companyNumber;
			string rensarenVersion;
			// The parse result is ignored. On a malformed path the out values may be empty or
			// partly filled, and the resulting paths are built from them anyway.
			ParseProductRelativePath(productRelativePath, out companyName, out companyNumber, out rensarenVersion);
			WriteToLog(ClassName, "Function: constructor 2 ComponentsDestinationHandler 2 Parse path" +
					"\n\t\t productRelativePath = " + productRelativePath + 
					"\n\t\t companyName = " + companyName + 
					"\n\t\t companyNumber = " + companyNumber + 
					"\n\t\t rensarenVersion = " + rensarenVersion); 
			
			Initialize(logFileName, enableLog, isPrivate, destinationRootFolderPathOrPattern, companyName, companyNumber, rensarenVersion);
		}

        private void Initialize(string logFileName, bool enableLog, bool isPrivate, string destinationRootFolderPathOrPattern, string companyName, string companyNumber, string rensarenVersion)
        {
            WriteToLog(ClassName, "Function: Initialize 1 --- Entry ---" +
                   "\n\t\t logFileName = " + logFileName +
                   "\n\t\t enableLog = " + enableLog.ToString() +
                   "\n\t\t isPrivate = " + isPrivate.ToString() +
                   "\n\t\t destinationRootFolderPathOrPattern = " + destinationRootFolderPathOrPattern +
                   "\n\t\t companyName = " + companyName +
                   "\n\t\t companyNumber = " + companyNumber +
                   "\n\t\t rensarenVersion = " + rensarenVersion);

            // Runs before the log settings are copied, so the InitSpecialFolders log entries also
            // use the previous instance's settings.
            InitSpecialFolders();
            PathSeparator = Path.DirectorySeparatorChar.ToString();
            m_LogFileName = logFileName;
            m_EnableLog = enableLog;
            m_IsPrivate = isPrivate;

            // Set destinationRoot by Mode
            SetDestinationFolder(destinationRootFolderPathOrPattern, companyName, companyNumber, rensarenVersion);
        }

        private void InitSpecialFolders()
        {
            try
            {
                // ClassName is static and is shared by every log call.
                ClassName = MethodBase.GetCurrentMethod().DeclaringType.ToString();
                SystemTempPath = Path.GetTempPath();
                AppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                LocalAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                ProgramFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                ProgramFilesX86Path64in32 = Environment.GetEnvironmentVariable("ProgramFiles(x86)"); // 32BitApplication parameter in MSIX command line = yes
                ProgramFilesX86Path64in64 = Environment.GetEnvironmentVariable("PROGRAMFILES(X86)"); // 32BitApplication parameter in MSIX command line = no

                WriteToLog(ClassName, "Function: InitSpecialFolders 1 Special folders" +
                            "\n\t\t ClassName = " + ClassName +
                            "\n\t\t SystemTempPath = " + SystemTempPath +
                            "\n\t\t AppDataPath = " + AppDataPath +
                            "\n\t\t LocalAppDataPath = " + LocalAppDataPath +
                            "\n\t\t ProgramFilesPath = " + ProgramFilesPath +
                            "\n\t\t ProgramFilesX86Path64in32 = " + ProgramFilesX86Path64in32 +
                            "\n\t\t ProgramFilesX86Path64in64 = " + ProgramFilesX86Path64in32);
            }
            catch (Exception ex)
            {
                // On failure the special paths keep their previous values or null, and later
                // string concatenations treat null as empty.
                WriteToLog(ClassName, "Cannot initialize system special paths. Error:\n" + ex.Message);
            }

            // Special case - if application is running on 64bit machine 
            // And trying to install hybrid project (32bit files and 64bit files), 
            // we want to install everything in the Program Files (x86) directory, 
            // Since, msi files are installed by 64bit installer (which installs to program files)
            //
            // So in this case - set ProgramFilesFolder = ProgramFiles(x86)

            // On a 32-bit Windows, where ProgramFiles(x86) is not set, that is Program Files itself.
            ProgramFilesFolder = ProgramFilesX86Path64in32 ?? ProgramFilesPath; // C:\Program Files (x86)
        }

        private void SetDestinationFolder(string destinationRootFolderPathOrPattern,
                string companyName, string companyNumber, string rensarenVersion)
        { 
            WriteToLog(ClassName, "Function: SetDestinationFolder 1 --- Entry ---" +
                "\n\t\t destinationRootFolderPathOrPattern = " + destinationRootFolderPathOrPattern +
                "\n\t\t companyName = " + companyName +
                "\n\t\t companyNumber = " + companyNumber +
                "\n\t\t rensarenVersion = " + rensarenVersion);

            // Get destination root folder
            string destinationRootFolder = destinationRootFolderPathOrPattern;
            // Only a value wrapped in percent signs is treated as a pattern. An unknown pattern
            // resolves to an empty string, which selects the local mode below.
            if (destinationRootFolder.StartsWith("%") && destinationRootFolder.EndsWith("%"))
                destinationRootFolder = GetDestinationFolderByPattern(destinationRootFolderPathOrPattern);

            WriteToLog(ClassName, "Function: SetDestinationFolder 2 destinationRootFolder = " + destinationRootFolder);

            // Set destinationRoot by Mode
            SetDestinationRootFolderByMode(destinationRootFolder);

            // Create item paths (as MSI will create it)
            string companyFullFolderPathAndVersion = companyName + "_" + companyNumber;

            string bRensarenRelativePath = companyFullFolderPathAndVersion + PathSeparator + BRensarenProductName + PathSeparator + rensarenVersion;
            string controlsRelativePath = companyFullFolderPathAndVersion + PathSeparator + ControlsProductName + PathSeparator + rensarenVersion;
            string printerServerRelativePath = companyFullFolderPathAndVersion + PathSeparator + PrinterServerProductName + PathSeparator + rensarenVersion;
            
            WriteToLog(ClassName, "Function: SetDestinationFolder 3" +
                "\n\t\t bRensarenRelativePath = " + bRensarenRelativePath +
                "\n\t\t controlsRelativePath = " + controlsRelativePath +
                "\n\t\t printerServerRelativePath = " + printerServerRelativePath);

            
            // Check if anything should be upgraded from Local AppData to ProgramFiles folder
            SetRensarenComponentsDestinationRootFolder(bRensarenRelativePath, controlsRelativePath, printerServerRelativePath);

            string rensarenComponentsComplete = m_RensarenComponentsDestinationRootFolder + PathSeparator + m_RensarenComponentsApplicationsFolder;
            string printerServerFullFolder = rensarenComponentsComplete + PathSeparator + companyFullFolderPathAndVersion + PathSeparator + PrinterServerProductName;
            // 25-06-2017 The Printer Server item will get, the same version as rensaren and rensaren controls, but before that we'll check 
            // if there is already a printer service version installed (given that there will be installed only one version of the printer server) 
            // and its version might be different from the bRensaren and controls version. If that is the case the printer server version
            // installation root folder should remain the same as the version of the already installed printer service, otherwise printer
            // service and rensaren components will be installed
            // on two different folders, which will lead printer service to be uninstalled (by a different version of it), so the installation
            // of the printer srvice will not pass through.
            string printerServerVersion = GetPrinterServerVersionFolder(printerServerFullFolder, rensarenVersion);
            printerServerRelativePath = companyFullFolderPathAndVersion + PathSeparator + PrinterServerProductName + PathSeparator + printerServerVersion;
            
            // Set RensarenComponents folder paths
            m_bRensarenFullPath = rensarenComponentsComplete + PathSeparator + bRensarenRelativePath;
            m_ControlsFullPath = rensarenComponentsComplete + PathSeparator + controlsRelativePath;
            m_PrinterServerFullPath = rensarenComponentsComplete + PathSeparator + printerServerRelativePath;
            
            WriteToLog(ClassName, "Function: SetDestinationFolder 4" +
                "\n\t\t m_bRensarenFullPath = " + m_bRensarenFullPath +
                "\n\t\t m_ControlsFullPath = " + m_ControlsFullPath +
                "\n\t\t m_PrinterServerFullPath = " + m_PrinterServerFullPath);

        }

        #endregion

        #region Public Properties
        /// <summary>	   
        /// Get if destination folder is user local folder (which wer can't do install in Silent mode)
        /// </summary>
        public bool UrlUserLocalMode
        {
            get
            {
                return m_UrlUserLocalMode;
            }
        }

        /// <summary>	   
        /// Get destination root folder (in Local or ProgramFiles mode)
        /// </summary>
        public string DestinationRootFolderByMode
        {
            get
            {
                return m_DestinationRootFolderByMode;
            }
        }

        /// <summary>	   
        /// Get applications folder (in Local or ProgramFiles mode)
        /// </summary>
        public string ApplicationsRootFolderByMode
        {
            get
            {
                return m_ApplicationsFolderByMode;
            }
        }

       

        /// <summary>
        /// Get RensarenComponents destination root folder
        /// </summary>
        public string RensarenComponentsDestinationRootFolder
        {
            get
            {
                return m_RensarenComponentsDestinationRootFolder;
            }
        }

        /// <summary>
        /// Get RensarenComponents destination applications folder
        /// </summary>
        public string RensarenComponentsApplicationsFolder
        {
            get
            {
                return m_RensarenComponentsApplicationsFolder;
            }
        }

        /// <summary>
        /// Get bRENSAREN item version folder
        /// </summary>
        public string BRensarenPath
        {
            get
            {
                return m_bRensarenFullPath;
            }
        }

        /// <summary>
        /// Get if Run As Admin was triggered by printer server service installion
        /// </summary>
        public bool IsRunAsAdminDuePrinterServerServiceInstalled
        {
            get
            {
                return m_IsRunAsAdminDuePrinterServerServiceInstalled;
            }
        }

        /// <summary>
        /// Get if upgrade of components to Program Files is in progress
        /// (it means items from ApplicationsLocalAppData or RoamingAppData should be removed after installation)
        /// </summary>
        public bool IsRensarenComponentsDestinationProgramFiles
        {
            get
            {
                return m_IsRensarenComponentsDestinationProgramFiles;
            }
        }

        public string PrinterServerDestinationFolder
        {
            get
            {
                return m_PrinterServerFullPath;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>   
        /// Get Print server version path 
        /// </summary>
        private string GetPrinterServerVersionFolder(string productPath, string version)
        { 
            WriteToLog(ClassName, "\t Function: GetPrinterServerVersionFolder Step: 1 a productPath = " + productPath + " version = "+ version); 
            string printerServerVersionFolder = "";
            try
            {
                // An existing folder for the requested version wins without any service or upgrade
                // check.
                if (Directory.Exists(Path.Combine(productPath, version)))
                {
                    printerServerVersionFolder = version;
                }
                else if (Directory.Exists(productPath))
                {
                    WriteToLog(ClassName, "\t Function: GetPrinterServerVersionFolder Step: 2 directory exists");
                    DirectoryInfo printerServerFolder = new DirectoryInfo(productPath);
                    DirectoryInfo[] versionsFolders = printerServerFolder.GetDirectories();

                    List<string> versionNames = new List<string>();
                    foreach (DirectoryInfo versionFolder in versionsFolders)
                    {
                        int intVersion;
                        // Only four-digit numeric folder names count as versions. Because they all
                        // have the same length, an ordinal string sort matches numeric order.
                        if (int.TryParse(versionFolder.Name, out intVersion) && intVersion >= 1000 && intVersion <= 9999)
                        {
                            versionNames.Add(versionFolder.Name);
                        }
                    }
                    
                    if (versionNames.Count > 0)
                    {
                        versionNames.Sort();
                        // The highest version present is reused, because only one printer server
                        // is expected to be installed at a time.
                        printerServerVersionFolder = versionNames[versionNames.Count - 1];

                        var printerServicePath = Path.Combine(productPath, printerServerVersionFolder);
                        SetDeploymentInstallStatus(printerServicePath, version);
                        CheckServiceState(printerServicePath);
                    }
                    else
                    {
                        printerServerVersionFolder = version;
                    }
                }
            }
            catch (Exception ex)
            {
                // On any error the requested version is returned, the same result as when no
                // printer server folder exists.
                var error = ex.InnerException != null ? ex.InnerException.Message : ex.Message;             
                WriteToLog(ClassName, "\t Function: GetPrinterServerVersionFolder Step: 3 EXCEPTION error = " + error); 
                return version;
            }
            // Empty only when productPath does not exist at all.
            if (string.IsNullOrEmpty(printerServerVersionFolder))
            {
                WriteToLog(ClassName, "\t Function: GetPrinterServerVersionFolder Step: 4 versionFolder = "+ printerServerVersionFolder); 
                return version;
            }
            else
            {
                WriteToLog(ClassName, "\t Function: GetPrinterServerVersionFolder Step: 5 versionFolder = "+ printerServerVersionFolder); 
                return printerServerVersionFolder;
            }
        }

        private void CheckServiceState(string printerServicePath)
        {
            var serviceName = GetServiceNameFromLocalConfig(printerServicePath);
            m_IsRunAsAdminDuePrinterServerServiceInstalled = CheckServiceInstalled(serviceName);
            WriteToLog(ClassName, "\t Function: CheckServiceState Step: 1 m_RunAsAdminDuePrinterServerServiceInstalled = " + m_IsRunAsAdminDuePrinterServerServiceInstalled.ToString());
        }

       /// <summary>
       /// A ServiceController can be built for a missing service; only reading Status throws, and
       /// that is what turns into false here.
       /// </summary>
       public bool CheckServiceInstalled(string serviceName)
       {            
            try
            {
                if (string.IsNullOrEmpty(serviceName))
                {
                    return false;
                }
                using (var realService = new ServiceController(serviceName))
                {
                    // This is needed to load ServiceBase.Status, otherwise, 
                    // it will be left in the typical nonload state and throw 
                    // an exception.
                    ServiceControllerStatus status = realService.Status;                
                    return true;
                }
            }
            catch
            {
                return false;
            }
       }

        private string GetServiceNameFromLocalConfig(string printerServicePath)
        {
            return GetXmlElementValue(printerServicePath, ServiceNameElementPath, ServiceNameElementName);
        }

        internal string GetXmlElementValue(string path, string elemntPath, string elementName)
        {
            var pathToLocalConfig = Path.Combine(path, PrinterServerLocalConfigFileName);
            if (File.Exists(pathToLocalConfig))
            {
             
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    // A null resolver stops the loader from fetching external DTDs or entities
                    // referenced by the config file.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(pathToLocalConfig);
                    XmlNodeList nodeList = xmlDoc.SelectNodes(elemntPath);
                    // A missing element or attribute throws here, and the catch turns that into an
                    // empty string.
                    return nodeList[0].Attributes[elementName].Value;
                }
                catch
                {
                    return "";
                }
            }
            return "";
        }        

        private void SetDeploymentInstallStatus(string path, string installingVersion)
        {
            try
            {
                var printerServiceExePath = Path.Combine(path, PrinterServerWindowsServiceBaseAssemblyName);
                var printerServiceTrayExePath = Path.Combine(path, PrinterServerTrayServiceMonitorBaseAssemblyName);
                if (FileVersionCompare(printerServiceExePath, installingVersion) < 0 &&
                    FileVersionCompare(printerServiceTrayExePath, installingVersion) < 0)
                {                    
                    m_PrivateProductNeedUpgrade = true;
                    WriteToLog(ClassName, "\t Function: SetDeploymentInstallStatus Step: 1 set status UpgradeRequired");
                }
                else
                {
                    m_PrivateProductNeedUpgrade = false;
                    WriteToLog(ClassName, "\t Function: SetDeploymentInstallStatus Step: 2 set status NotInstalled");
                }
            }
            catch (Exception ex)
            {
                WriteToLog(ClassName, "\t Function: VersionOlderThanInstallingVersion Step: 3 error = " + ex.Message);
            }
        }

        private int FileVersionCompare(string fileFullPath, string compareWith)
        {
            int result = 0;
            string fileVersion = GetFileVersion(fileFullPath);
            // A missing file or one without version info yields 0, which never counts as older.
            if (!string.IsNullOrEmpty(fileVersion))
            {
                result = string.Compare(fileVersion, compareWith);
                WriteToLog(ClassName, string.Format("Function FileVersionCompare: Step: 1: fileFullPath: {0}\nfileVersion: {1} compareWith: {2} result: {3}", fileFullPath, fileVersion, compareWith, result));
            }
            return result;
        }

        private string GetFileVersion(string fileFullPath)
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(fileFullPath).FileVersion;
            }
            catch (Exception ex)
            {
                WriteToLog(ClassName, "Function GetFileVersion: Step: 1: EXCEPTION cannot get file version: error = " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Get RensarenComponent Data Full path
        /// </summary>
        /// <param name="productName"></param>
        /// <returns></returns>
        public string GetRensarenComponentDataFullPath(string productName)
        {
            WriteToLog(ClassName, "Function: GetRensarenComponentDataFullPath 1 --- Entry --- productName = " + productName);
            string rensarenComponentDataFullPath = "";

            // An unknown product name returns an empty string. A null productName throws.
            if (productName.Equals(BRensarenProductName))
            {
                rensarenComponentDataFullPath = m_bRensarenFullPath;
            }
            else if (productName.Equals(ControlsProductName))
            {
                rensarenComponentDataFullPath = m_ControlsFullPath;
            }
            else if (productName.Equals(PrinterServerProductName))
            {
                rensarenComponentDataFullPath = m_PrinterServerFullPath;
            }

            WriteToLog(ClassName, "Function: GetRensarenComponentDataFullPath 2 rensarenComponentDataFullPath = " + rensarenComponentDataFullPath);

            return rensarenComponentDataFullPath;
        }

        /// <summary>
        /// Check if the RensarenComponent folders needed by the deployer exist
        /// </summary>
        /// <returns></returns>
        public bool RensarenComponentsPathsForDeployerExist(bool isPrivateProduct)
        {
            WriteToLog(ClassName, "\t Function: RensarenComponentsPathsForDeployerExist Step: 1:" +
                    "\n\t\t isPrivateProduct = " + isPrivateProduct.ToString() +
                    "\n\t\t m_PrinterServerFullPath = " + m_PrinterServerFullPath +
                    "\n\t\t m_bRensarenFullPath = " + m_bRensarenFullPath +
                    "\n\t\t m_ControlsFullPath = " + m_ControlsFullPath);

            if (isPrivateProduct)
            {
                return Directory.Exists(m_PrinterServerFullPath);
            }
            else
            {
                return Directory.Exists(m_bRensarenFullPath) &&
                    Directory.Exists(m_ControlsFullPath);
            }
        }

        #endregion

        #region Private Methods
        
        /// <summary>
        /// From Destination folder or destination folder pattern, setup destination folders and modes
        /// </summary>
        /// <param name="destinationRootFolder"></param>
        private void SetDestinationRootFolderByMode(string destinationRootFolder)
        {
            WriteToLog(ClassName, "Function: SetDestinationRootFolderMode 1 ---- Entry ---- destinationRootFolder = " + destinationRootFolder);
            // An empty root, which includes an unknown pattern, is treated the same as an explicit
            // LocalAppData root.
            if (string.IsNullOrEmpty(destinationRootFolder) || destinationRootFolder.Equals(LocalAppDataPath))
            {
                // LocalAppDataMode
                m_UrlUserLocalMode = true;
                m_DestinationRootFolderByMode = LocalAppDataPath;
                m_ApplicationsFolderByMode = LocalApplicationsFolder;
                WriteToLog(ClassName, "Function: SetDestinationRootFolderMode 2 m_DestinationFolderUserLocalMode = "
                    + m_UrlUserLocalMode.ToString() + " m_DestinationRootFolderByMode = " + m_DestinationRootFolderByMode);
            }
            else
            {
                // ProgramFilesModeByMOde
                m_UrlUserLocalMode = false;
                // Non-local roots, even %AppData% or %ProgramFiles%, all map to
                // ProgramFilesFolder, which is the x86 folder.
                m_DestinationRootFolderByMode = ProgramFilesFolder;
                m_ApplicationsFolderByMode =  ProgramFilesApplicationsFolder; 
                WriteToLog(ClassName, "Function: SetDestinationRootFolderMode 3 m_DestinationFolderUserLocalMode = " 
                    + m_UrlUserLocalMode.ToString() + " m_DestinationRootFolderByMode = " + m_DestinationRootFolderByMode);
            }
        }
		
		/// <summary>
        /// Checks if bRENSAREN and/or Controls are installed in LocalAppData or ProgramFlies, and sets the components destination root folder accordingly
        /// </summary>
        private void SetRensarenComponentsDestinationRootFolder(string bRensarenFileRelativePath, string controlsFileRelativePath, string printerServerFileRelativePath)
        {
            WriteToLog(ClassName, "Function: SetRensarenComponentsDestinationRootFolder 1 --- Entry ---");

            // All these RelativePathFilesFullPath are for CheckUp only
            // build them from main folder and relative file path (just to be tidy)            
            var bRensarenHashCodeFileRelativePath = bRensarenFileRelativePath + PathSeparator + RensarenComponentsHashCodeFilePathLastEntries;
            var controlsHashCodeFileRelativePath = controlsFileRelativePath + PathSeparator + RensarenComponentsHashCodeFilePathLastEntries;
            var printerServerHashCodeFileRelativePath = printerServerFileRelativePath + PathSeparator + RensarenComponentsHashCodeFilePathLastEntries;
            
            WriteToLog(ClassName, "Function: SetDestinationFolder 1" +
                "\n\t\t bRensarenHashCodeFileRelativePath = " + bRensarenHashCodeFileRelativePath +
                "\n\t\t controlsHashCodeFileRelativePath = " + controlsHashCodeFileRelativePath +
                "\n\t\t printerServerHashCodeFileRelativePath = " + printerServerHashCodeFileRelativePath);

            var programFilesRensarenApplications = ProgramFilesFolder + PathSeparator + ProgramFilesApplicationsFolder;
            var localRensarenApplications = LocalAppDataPath + PathSeparator + LocalApplicationsFolder;

            bool componentsInstalledInProgramFiles = RensarenComponentsInstalledInFolder(programFilesRensarenApplications, bRensarenHashCodeFileRelativePath, controlsHashCodeFileRelativePath, printerServerHashCodeFileRelativePath);
            // The local check is logged but does not affect the decision below.
            bool componentsInstalledInLocal = RensarenComponentsInstalledInFolder(localRensarenApplications, bRensarenHashCodeFileRelativePath, controlsHashCodeFileRelativePath, printerServerHashCodeFileRelativePath);

            WriteToLog(ClassName, "Function: SetRensarenComponentsDestinationRootFolder 2" +
                    "\n\t\t componentsInstalledInProgramFiles = " + componentsInstalledInProgramFiles.ToString() +
                    "\n\t\t componentsInstalledInLocal = " + componentsInstalledInLocal.ToString());


            // Non-private products go to Program Files unless they are in local mode with no
            // Program Files install. Private products always use the local folder, even when the
            // requested root is Program Files.
            if (!m_IsPrivate && (!m_UrlUserLocalMode || componentsInstalledInProgramFiles))
            {
                // if NOT Local Mode or RensarenComponents was installed before in ProgramFiles, RensarenComponents will be installed ONLY in Program Files
                WriteToLog(ClassName, "Function: SetRensarenComponentsDestinationRootFolder 3 need upgrade to program files");

                m_RensarenComponentsDestinationRootFolder = ProgramFilesFolder;
                m_RensarenComponentsApplicationsFolder = ProgramFilesApplicationsFolder;
                m_IsRensarenComponentsDestinationProgramFiles = true;

                WriteToLog(ClassName, "Function: SetRensarenComponentsDestinationRootFolder 5" +
                        "\n\t\t m_RensarenComponentsDestinationRootFolder = " + m_RensarenComponentsDestinationRootFolder +
                        "\n\t\t m_RensarenComponentsApplicationsFolder = " + m_RensarenComponentsApplicationsFolder +
                        "\n\t\t m_RensarenComponentsNeedUpgradeToProgramFiles = " + m_IsRensarenComponentsDestinationProgramFiles.ToString());
            }
            else
            {
                WriteToLog(ClassName, "Function: SetRensarenComponentsDestinationRootFolder 7 need upgrade to local");

                m_RensarenComponentsDestinationRootFolder = LocalAppDataPath;
                m_RensarenComponentsApplicationsFolder = LocalApplicationsFolder;

                m_IsRensarenComponentsDestinationProgramFiles = false;

                WriteToLog(ClassName, "Function: SetRensarenComponentsDestinationRootFolder 8" +
                        "\n\t\t m_RensarenComponentsDestinationRootFolder = " + m_RensarenComponentsDestinationRootFolder +
                        "\n\t\t m_RensarenComponentsApplicationsFolder = " + m_RensarenComponentsApplicationsFolder +
                        "\n\t\t m_RensarenComponentsNeedUpgradeToProgramFiles = " + m_IsRensarenComponentsDestinationProgramFiles.ToString());
            }
        }

        /// <summary>
        /// Checks if at least one of Rensaren components (bRENSAREN or Controls) installed in folder
        /// </summary>
        /// <param name="folder"></param>    
        /// <param name="controlsFileRelativePath"></param>
        /// <returns></returns>
        private bool RensarenComponentsInstalledInFolder(string folder, string bRensarenFileRelativePath, 
                    string controlsFileRelativePath, string printerServerFileRelativePath)
        {            
            // Create files full path from root folder
            var bRensarenHashCodeFilePath = folder + @"\" + bRensarenFileRelativePath; //@"\bRENSAREN\Applications\1.1.156.10121\_deployment\DeploymentInfo.xml";
            var controlsHashCodeFilePath = folder + @"\" + controlsFileRelativePath; // @"\RensarenPortalControls\Applications\1.1.156.10121\_deployment\DeploymentInfo.xml";   
            var printerServerHashCodeFilePath = folder + @"\" + printerServerFileRelativePath; // @"\PrinterServer\Applications\1.1.156.10121\_deployment\DeploymentInfo.xml";   

            WriteToLog(ClassName, "Function: RensarenComponentsInstalledInFolder 1 Check component paths (if at least one from them exists):\n\t\t"
                                        + "bRensarenHashCodeFilePath = " + bRensarenHashCodeFilePath + "\n\t\t"
                                        + "controlsHashCodeFilePath = " + controlsHashCodeFilePath + "\n\t\t"
                                        + "printerServerHashCodeFilePath = " + printerServerHashCodeFilePath);

            // If it's not private, check of bRensaren exists or Controls exists - OR condition
            if (!m_IsPrivate)
            {
                WriteToLog(ClassName, "Function: RensarenComponentsInstalledInFolder 2 not private product (bRENSAREN or controls)");

                if (File.Exists(bRensarenHashCodeFilePath))
                {
                    WriteToLog(ClassName, "Function: RensarenComponentsInstalledInFolder 3 bRensarenHashCodeFilePath exists");
                    return true;
                }

                if (File.Exists(controlsHashCodeFilePath))
                {
                    WriteToLog(ClassName, "Function: RensarenComponentsInstalledInFolder 4 controlsHashCodeFilePath exists");
                    return true;
                }
            }
            // If it's private, check just if printerServer exists
            else
            {
                if (File.Exists(printerServerHashCodeFilePath))
                {
                    WriteToLog(ClassName, "Function: RensarenComponentsInstalledInFolder 5 printerServerHashCodeFilePath exists");
                    return true;
                }
            }

            WriteToLog(ClassName, "Function: RensarenComponentsInstalledInFolder 6 no component exists");
            return false;
        }

        #endregion

        #region Static Methods
        public static string GetDestinationFolderByPattern(string pattern)
        {
            // Matching is exact and case-sensitive, so "%appdata%" returns an empty string.
            if (pattern.Equals(DestinationRootFolderPattern_AppData))
                return AppDataPath;
            else if (pattern.Equals(DestinationRootFolderPattern_LocalAppData))
                return LocalAppDataPath;
            else if (pattern.Equals(DestinationRootFolderPattern_ProgramFiles))
                return ProgramFilesPath;
            else if(pattern.Equals(DestinationRootFolderPattern_ProgramFilesX86))
                return ProgramFilesX86Path64in64; // 32BitApplication parameter in MSIX command line = no
            else
                return "";
        }
        

        public static void WriteToLog(string className, string msg)
        {
            if (m_EnableLog)
            {
                try
                {
                    // hh is a 12-hour clock with no AM/PM marker, so morning and afternoon entries
                    // look the same.
                    string dt = DateTime.Now.ToString("dd-MM-yyyy \t hh.mm.ss.ffff");
                    // Logging failures are swallowed so a bad log path never breaks path
                    // resolution.
                    File.AppendAllText(m_LogFileName, "\n " + dt + "      " +
                        "Class: " + className + " Thread: " + Thread.CurrentThread.ManagedThreadId + " " + msg);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The product path in the format:
        /// "company_number" + "\" + product_name + "\" + version".
        /// ParseProductRelativePath parse this path, and divides it into compant_name, company_number and product version 
        /// </summary>
        /// <param name="path"></param>
        /// <param name="companyName"></param>
        /// <param name="companyNumber"></param>
        /// <param name="rensarenVersion"></param>
        /// <returns></returns>
        private bool ParseProductRelativePath(string path, out string companyName, out string companyNumber, out string rensarenVersion)
        {
            companyName = "";
            companyNumber = "";
            rensarenVersion = "";
            // Expects a layout like c0_1111\bRENSAREN\1000, with the company folder just before the
            // product and the version just after it.
            string[] directories = path.Split('\\');
            if (directories.Length < 3)
                return false;
            // The first product name found wins, checked in the order bRENSAREN, RensarenPortalControls,
            // PrinterServer.
            int productIndex = Array.IndexOf(directories, BRensarenProductName);
            if (productIndex <= -1)
            {
                productIndex = Array.IndexOf(directories, ControlsProductName);
                if (productIndex <= -1)
                {
                    productIndex = Array.IndexOf(directories, PrinterServerProductName);
                }
            }
            // Index 0 is rejected, so the company folder must come before the product, as in
            // c0_1111\bRENSAREN\1000 or root\c0_1111\bRENSAREN\1000.
            if (productIndex < 1 || productIndex >= directories.Length - 1)
            {
                return false;
            }
            rensarenVersion = directories[productIndex + 1];
            int intVersion;
            if (!int.TryParse(rensarenVersion, out intVersion))
                return false;
            string companyNameAndNumber = directories[productIndex - 1];
            string[] companyNameAndNumberParts = companyNameAndNumber.Split('_');
            // A company name containing an underscore splits into more than two parts and is
            // rejected.
            if (companyNameAndNumberParts.Length != 2)
                return false;
            companyName = companyNameAndNumberParts[0];
            companyNumber = companyNameAndNumberParts[1];
            int intNumber;
            if (!int.TryParse(companyNumber, out intNumber))
                return false;
            return true;
        }

        #endregion
    }
}
