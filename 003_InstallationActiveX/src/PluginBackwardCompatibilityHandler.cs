/*
 * Records the plugin that matches the current host setup in an XML status file that keeps the
 * older status format. The constructor fixes the RENSAREN version and the root pattern.
 * PluginBackwardCompatibilityHandling then looks up one row in PluginsInfoProvider, either by a
 * requested older cab number or by that version, and resolves the destination folder from the same
 * root pattern. HandlingBackwardCampatibleAlrivoInstallationStatusXml then either creates the file
 * with a single Installation entry, or loads it and adds or refreshes the entry whose guid
 * matches. Exceptions while writing the file are caught and logged, so the caller is never told of
 * a failure.
 */
using System;
using System.Linq;

namespace InstallationActiveX
{
	internal class PluginBackwardCompatibilityHandler
	{
		/// <summary>
		/// Name, full name and status are the same for every entry this class writes; only the guid
		/// and the version come from the looked-up row.
		/// </summary>
		private static readonly string AlrivoInstallationStatusProduct = "Installation Utility";
		private static readonly string AlrivoInstallationStatusProductFullName = "RENSARENClientsActiveX.msi";
		private static readonly ProductStatus AlrivoInstallationStatusInstallStatus = ProductStatus.Installed;

		/// <summary>
		/// Serves as the lookup key only when no older cab number is requested; in the cab branch
		/// it only shapes the derived root pattern.
		/// </summary>
		private string m_RensarenVersion;
		/// <summary>
		/// Used twice: as the value a table row's root pattern must equal, and to resolve the
		/// folder that holds the status file, so both refer to the same root.
		/// </summary>
		private string m_RootPattern;
		private readonly string AlrivoInstallationStatusFileName = "AlrivoInstallationStatus.xml";
		private readonly string AlrivoRootFolder = "Alrivo";
		/// <summary>
		/// The root element name is used only when a new file is created, while the section name is
		/// also what existing entries are searched by.
		/// </summary>
		private static readonly string AlrivoInstallationStatusProductRoot = "InstallationsLog";
		private static readonly string AlrivoInstallationStatusProductSection = "Installation";

		private enum OlderVersionActiveXInfoColumn
		{
			RENSARENMaxVersionForProductCode	= 0,
			PluginSystemDestinationPath	= 1,
			RENSARENPluginProductCode		= 2,
			RENSARENPluginVersion			= 3,
		}

		/// <summary>
		/// Only stores state and logs; no table lookup or file access happens until
		/// PluginBackwardCompatibilityHandling is called.
		/// </summary>
		internal PluginBackwardCompatibilityHandler(string rensarenVersion, string destinationRootPattern)
		{
			m_RensarenVersion = rensarenVersion;
			// An explicit root pattern wins. Otherwise it is derived from the RENSAREN version, and
			// that can return an empty string when the version falls in no range, in which case
			// later lookups find nothing.
			m_RootPattern = !string.IsNullOrEmpty(destinationRootPattern) ? destinationRootPattern : PluginsInfoProvider.GetRootPatternByRensarenVersion(rensarenVersion);

			InstallationActiveX02.WriteToLog("\t Function: PluginBackwardCompatibilityHandler Step: 1 m_RensarenVersion = " + m_RensarenVersion + " m_RootPattern = " + m_RootPattern);
		}

		/// <summary>
		/// Entry point. Example: version "4222" with root "%LocalAppData%" falls in the 4220-4222
		/// row, giving plugin version "4.2.4", an empty status product code and cab "4", so the
		/// entry is written under that row's own product code.
		/// </summary>
		internal void PluginBackwardCompatibilityHandling()
		{
			InstallationActiveX02.WriteToLog("\t Function: PluginBackwardCompatibilityHandling Step: 1 m_UpgradePluginToOlderVersionCabNumber = " + InstallationActiveX02.m_UpgradePluginToOlderVersionCabNumber);

			string productCode;
			string version;
			string alrivoInstallationStatusXmlProductCode;
			bool foundPluginInfo;
			// A requested older cab number takes precedence over the host version. In that branch
			// the third out value is the row's RensarenVersionFrom rather than a plugin version, and
			// that value is what gets written as ProductVersion below.
			if (!string.IsNullOrEmpty(InstallationActiveX02.m_UpgradePluginToOlderVersionCabNumber))
			{
				string rensarenVersion;
				// Here the fourth out argument, version, receives the row's plugin version, while
				// rensarenVersion gets RensarenVersionFrom and is only logged. For cab "5" with
				// "%ProgramFiles(x86)%" the second row with cab 5 matches, so version is "4.2.5"
				// and rensarenVersion is "4223".
				foundPluginInfo = PluginsInfoProvider.GetPluginInfoByCabNumber(InstallationActiveX02.m_UpgradePluginToOlderVersionCabNumber, m_RootPattern, out productCode, out rensarenVersion, out alrivoInstallationStatusXmlProductCode, out version);
				InstallationActiveX02.WriteToLog("Function: PluginBackwardCompatibilityHandling 1_1 IN cabNumber = " + InstallationActiveX02.m_UpgradePluginToOlderVersionCabNumber + " IN rootPath = " + m_RootPattern + " foundPluginInfo = " + foundPluginInfo.ToString() + " OUT productCode = " + productCode + " OUT pluginVersion = " + rensarenVersion + " OUT alrivoInstallationStatusXmlProductCode = " + alrivoInstallationStatusXmlProductCode + " OUT pluginVersion = " + version);
			}
			else
			{
				string cabNumber;
				// The second out argument is the plugin version here, and cabNumber is only
				// logged. A RENSAREN version of "4000" is looked up as "4224", the last row's
				// starting version, so it lands on the newest range.
				foundPluginInfo = PluginsInfoProvider.GetPluginInfoByRensarenVersion(m_RensarenVersion, m_RootPattern, out productCode, out version, out alrivoInstallationStatusXmlProductCode, out cabNumber);
				InstallationActiveX02.WriteToLog("Function: PluginBackwardCompatibilityHandling 1_2 IN rensarenVersion = " + m_RensarenVersion + " IN rootPath = " + m_RootPattern + " foundPluginInfo = " + foundPluginInfo.ToString() + " OUT productCode = " + productCode + " OUT pluginVersion = " + version + " OUT alrivoInstallationStatusXmlProductCode = " + alrivoInstallationStatusXmlProductCode + " OUT cabNumber = " + cabNumber);
			}

			InstallationActiveX02.WriteToLog("\t Function: PluginBackwardCompatibilityHandling Step: 1_3 m_RensarenVersion =  foundPluginInfo = " + foundPluginInfo.ToString());

			// No match ends here without touching any file. This happens for a version in a table
			// gap such as "4215", or for an empty root pattern, since every row has a non-empty
			// one.
			if (!foundPluginInfo)
			{
				InstallationActiveX02.WriteToLog("\t Function: PluginBackwardCompatibilityHandling Step: 2 plugin info not found");
				return;
			}

			// The status file path is built from the folder that the root pattern resolves to,
			// then the Alrivo subfolder and the file name. For example, a resolved folder D gives
			// D\Alrivo\AlrivoInstallationStatus.xml.
			string destinationFolder = InstallationActiveX02.GetDestinationFolderByPattern(m_RootPattern, out _);
			string alrivoInstallationStatusXmlFullPath = destinationFolder + @"\" + AlrivoRootFolder + @"\" + AlrivoInstallationStatusFileName;

			InstallationActiveX02.WriteToLog("\t Function: PluginBackwardCompatibilityHandling Step: 3\n" +
				"\t\t alrivoInstallationStatusXmlFullPath = " + alrivoInstallationStatusXmlFullPath + "\n" +
				"\t\t pluginVersion = " + version + "\n" +
				"\t\t productCode = " + productCode + "\n" +
				"\t\t alrivoInstallationStatusXmlProductCode = " + alrivoInstallationStatusXmlProductCode);

			HandlingBackwardCampatibleAlrivoInstallationStatusXml(alrivoInstallationStatusXmlFullPath, version, productCode, alrivoInstallationStatusXmlProductCode);
		}

		/// <summary>
		/// Chooses between creating and updating purely on whether the file exists at the path;
		/// both writers receive the same values.
		/// </summary>
		private void HandlingBackwardCampatibleAlrivoInstallationStatusXml(string alrivoInstallationStatusXmlFullPath, string version, string productCode, string alrivoInstallationStatusXmlProductCode)
		{
			InstallationActiveX02.WriteToLog("\t Function: HandleRoamingAlrivoInstallationStatusXml Step: 1 input parameters:\n" +
											"\t\t alrivoInstallationStatusXmlFullPath = " + alrivoInstallationStatusXmlFullPath + "\n" +
											"\t\t version = " + version + "\n" +
											"\t\t productCode = " + productCode + "\n" +
											"\t\t alrivoInstallationStatusXmlProductCode = " + alrivoInstallationStatusXmlProductCode);

			// A non-empty status product code from the row replaces the row's own code as the
			// entry's guid. For a version in 4202-4211, the entry is keyed by the code that the
			// 4001-4201 rows list as their product code.
			string ProductCode = string.IsNullOrEmpty(alrivoInstallationStatusXmlProductCode) ? productCode : alrivoInstallationStatusXmlProductCode;

			if (!System.IO.File.Exists(alrivoInstallationStatusXmlFullPath))
			{
				InstallationActiveX02.WriteToLog("\t Function: HandlingBackwardCampatibleAlrivoInstallationStatusXml Step: 2 file does not exist, create file: " + alrivoInstallationStatusXmlFullPath);
				CreateInstallationConfigFile(alrivoInstallationStatusXmlFullPath, ProductCode, AlrivoInstallationStatusProduct, version, AlrivoInstallationStatusProductFullName, AlrivoInstallationStatusInstallStatus);
			}
			else
			{
				InstallationActiveX02.WriteToLog("\t Function: HandlingBackwardCampatibleAlrivoInstallationStatusXml Step: 3 file exist, update file: " + alrivoInstallationStatusXmlFullPath);
				UpdateInstallationConfigeFile(alrivoInstallationStatusXmlFullPath, ProductCode, AlrivoInstallationStatusProduct, version, AlrivoInstallationStatusProductFullName, AlrivoInstallationStatusInstallStatus);
			}
		}

		/// <summary>
		/// Writes a fresh document whose InstallationsLog root holds exactly one Installation
		/// entry. The log line and the XML each call DateTime.Now, so the two times can differ
		/// slightly; both use the current culture's format.
		/// </summary>
		private void CreateInstallationConfigFile(string xmlFileFullPath, string ProductCode, string ProductName, string ProductVersion, string ProductFullName, ProductStatus installStatus)
		{
			InstallationActiveX02.WriteToLog("\t Function: CreateInstallationConfigFile Step: 2 Input params:\n" +
										"\t\t xmlFileFullPath = " + xmlFileFullPath + "\n" +
										"\t\t ProductGuid = " + ProductCode + "\n" +
										"\t\t ProductName = " + ProductName + "\n" +
										"\t\t version = " + ProductVersion + "\n" +
										"\t\t ProductFullName = " + ProductFullName + "\n" +
										"\t\t InstallationTime = " + DateTime.Now.ToString() + "\n" +
										"\t\t Status = " + installStatus.ToString() + "\n" +
										"\t\t BackwardCompatibility = " + true.ToString());

			try
			{
				// Status is given the enum itself, which XElement stores as its name, "Installed";
				// that is the text the update path later compares with installStatus.ToString().
				// The guid is upper-cased here, while lookups ignore case.
				System.Xml.Linq.XElement newXmlElement = new System.Xml.Linq.XElement(AlrivoInstallationStatusProductRoot,
				new System.Xml.Linq.XElement(AlrivoInstallationStatusProductSection,
					new System.Xml.Linq.XAttribute("guid", ProductCode.ToUpper()), //ToUpper added to support Installation Monitor upgrade
					new System.Xml.Linq.XElement("ProductName", ProductName),
					new System.Xml.Linq.XElement("ProductVersion", ProductVersion),
					new System.Xml.Linq.XElement("ProductFullName", ProductFullName),
					new System.Xml.Linq.XElement("InstallationTime", DateTime.Now.ToString()),
					new System.Xml.Linq.XElement("Status", installStatus),
					new System.Xml.Linq.XElement("BackwardCompatibility", true.ToString())));

				System.IO.FileInfo fileInfo = new System.IO.FileInfo(xmlFileFullPath);
				var dir = fileInfo.Directory;

				// The Alrivo folder may not exist yet under the resolved root, so it is created
				// before saving, because Save would fail otherwise.
				if (!dir.Exists)
				{
					InstallationActiveX02.WriteToLog("\t Function: CreateInstallationConfigFile Step: 3 path does not exist, create it");
					dir.Create();
				}

				InstallationActiveX02.WriteToLog("\t Function: CreateInstallationConfigFile Step: 4 save changes");
				newXmlElement.Save(xmlFileFullPath);
			}
			catch (Exception exc)
			{
				// Prefers the inner exception's message when there is one. Nothing is rethrown, so
				// a failed save shows up only in the log.
				string errorDescription = exc.InnerException != null ? exc.InnerException.Message : exc.Message;
				InstallationActiveX02.WriteToLog("\t Function: CreateInstallationConfigFile Step: 5 EXCEPTION: " + errorDescription);
			}
		}

		/// <summary>
		/// Loads the whole file, changes at most one entry and saves it back. It skips the save
		/// only when the matching entry already holds the same status and version.
		/// </summary>
		private void UpdateInstallationConfigeFile(string xmlFileFullPath, string ProductCode, string ProductName, string ProductVersion, string ProductFullName, ProductStatus installStatus)
		{
			InstallationActiveX02.WriteToLog("\t Function: UpdateInstallationConfigeFile Step: 1 Input params:\n" +
											"\t\t xmlFileFullPath = " + xmlFileFullPath + "\n" +
											"\t\t ProductGuid = " + ProductCode + "\n" +
											"\t\t ProductName = " + ProductName + "\n" +
											"\t\t version = " + ProductVersion + "\n" +
											"\t\t ProductFullName = " + ProductFullName + "\n" +
											"\t\t status = " + installStatus.ToString() + "\n" +
											"\t\t BackwardCompatibility = " + true.ToString());

			try
			{
				System.Xml.Linq.XElement xmlDocument = System.Xml.Linq.XElement.Load(xmlFileFullPath);
				// Descendants searches at any depth under the root, and FirstOrDefault takes the
				// first match in document order, so with duplicate guids only the first one is
				// touched. An Installation element without a guid attribute throws here; the catch
				// below logs it and the file stays unchanged.
				System.Xml.Linq.XElement productElement = xmlDocument.Descendants(AlrivoInstallationStatusProductSection).Where(c => c.Attribute("guid").Value.Equals(ProductCode, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
				if (productElement != null)
				{
					InstallationActiveX02.WriteToLog("\t Function: UpdateInstallationConfigeFile Step: 2 productElement found. Check version and status");
					string status = productElement.Element("Status").Value;
					string version = productElement.Element("ProductVersion").Value;
					InstallationActiveX02.WriteToLog("\t Function: UpdateInstallationConfigeFile Step: 3 status = " + status + " version = " + version);
					if (status.Equals(installStatus.ToString()) && version.Equals(ProductVersion))
					{
						InstallationActiveX02.WriteToLog("\t Function: UpdateInstallationConfigeFile Step: 4 there are same status and version. Do nothing");
						return;
					}
					else
					{
						InstallationActiveX02.WriteToLog("\t Function: UpdateInstallationConfigeFile Step: 5 or status or version is different, update it");
						// SetElementValue replaces each child's text, or adds the child if it is
						// missing; the guid attribute keeps whatever casing it had.
						productElement.SetElementValue("ProductName", ProductName);
						productElement.SetElementValue("ProductVersion", ProductVersion);
						productElement.SetElementValue("ProductFullName", ProductFullName);
						productElement.SetElementValue("InstallationTime", DateTime.Now.ToString());
						productElement.SetElementValue("Status", installStatus);
						productElement.SetElementValue("BackwardCompatibility", true.ToString());
					}
				}
				else
				{
					InstallationActiveX02.WriteToLog("\t Function: UpdateInstallationConfigeFile Step: 6 productElement was not found");
					// The new entry goes directly under the loaded root, after any existing
					// entries, and gets the same children as a freshly created file.
					System.Xml.Linq.XElement XmlAppend = new System.Xml.Linq.XElement("Installation",
					new System.Xml.Linq.XAttribute("guid", ProductCode.ToUpper()),//ToUpper added to support Installation Monitor upgrade
					new System.Xml.Linq.XElement("ProductName", ProductName),
					new System.Xml.Linq.XElement("ProductVersion", ProductVersion),
					new System.Xml.Linq.XElement("ProductFullName", ProductFullName),
					new System.Xml.Linq.XElement("InstallationTime", DateTime.Now.ToString()),
					new System.Xml.Linq.XElement("Status", installStatus),
					new System.Xml.Linq.XElement("BackwardCompatibility", true.ToString()));
					xmlDocument.Add(XmlAppend);
				}
				// Reached after both the rewrite and the append, but not after the early return
				// above.
				xmlDocument.Save(xmlFileFullPath);
			}
			catch (Exception exc)
			{
				string errorDescription = exc.InnerException != null ? exc.InnerException.Message : exc.Message;
				InstallationActiveX02.WriteToLog("\t Function: UpdateInstallationConfigeFile Step: 7 EXCEPTION: " + errorDescription);
			}
		}

		/// <summary>
		/// Of these values, this class only ever writes Installed, through
		/// AlrivoInstallationStatusInstallStatus.
		/// </summary>
		private enum ProductStatus
		{
			Installed,
			NotInstalled,
			UpgradeRequired,
			UpgradeRequiredWithRestart,
		}

	}
}
