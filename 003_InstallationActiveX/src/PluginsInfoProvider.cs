using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace InstallationActiveX
{
	/// <summary>
	/// All plugins information data is situated in static TWO DIMENSIONAL ARRAY pluginsInfo.
	/// The array has following columns:
	///  - RensarenVersionFrom
	///  - RensarenVersionTo
	///  - RootPathPattern
	///  - ProductCode
	///  - PluginVersion
	///  - AlrivoInstallationStatusXmlProductCode
	///  - PluginCabNumber
	///  
	/// Rows follow in increasing order of RENSAREN version range (RensarenVersionFrom-RensarenVersionTo).
	/// </summary>
	internal class PluginsInfoProvider
	{
		private static readonly string RootPattern_AppData = "%AppData%";
		private static readonly string RootPattern_LocalAppData = "%LocalAppData%";
		private static readonly string RootPattern_ProgramFilesX86 = "%ProgramFiles(x86)%";
		/// <summary>
		/// Rows must stay ordered by RENSAREN version range, because lookups return the first row that
		/// matches both the key and the root pattern. The last two rows cover the newest range, one
		/// per root pattern. A version in a gap, such as 4141 to 4199 or 4212 to 4219, matches no
		/// row.
		/// </summary>
		private static readonly string[,] SortedByRensarenVersionsRangePluginsInfo = new string[,]{
		{	"4001", "4140", RootPattern_AppData,		"1D7BBE10-E814-4EB1-959F-78A487066F94", "4.1.2.12", ""						, ""    },
		{	"4200", "4200", RootPattern_LocalAppData,	"1D7BBE10-E814-4EB1-959F-78A487066F94", "4.2.0.2" , ""						, ""    },
		{	"4201", "4201", RootPattern_LocalAppData,	"1D7BBE10-E814-4EB1-959F-78A487066F94", "4.2.0.6" , ""						, ""    },
		{	"4202", "4211", RootPattern_LocalAppData,	"149C1C12-5CDC-4B18-97D2-929A40CF1748", "4.2.2"   , "1D7BBE10-E814-4EB1-959F-78A487066F94"      , "2"   },
		{	"4220", "4222", RootPattern_LocalAppData,	"C4BC7231-1BFD-4DF5-996C-B270E7A1239B", "4.2.4"   , ""                      , "4"   },
		{	"4223", "4223", RootPattern_LocalAppData,	"91F46886-6886-40C1-A967-B0F924921234", "4.2.5"   , ""                      , "5"   },
		{	"4223", "4223", RootPattern_ProgramFilesX86,"F039B114-3C9B-4C14-8937-3C387797A054", "4.2.5"   , ""                      , "5"   },
		{	"4224", "9999", RootPattern_LocalAppData,	"893BA6B7-1478-402C-8435-DCF0922FA964", "4.2.6"   , ""                      , "6"   },
		{	"4224", "9999", RootPattern_ProgramFilesX86,"77DE4566-EA23-4D62-8FD5-AD9CB859A012", "4.2.6"   , ""                      , "6"   },
		};

		private static readonly string RensarenDevVersion = "4000";

		private enum PluginsInfoColumn
		{
			RensarenVersionFrom						= 0,
			RensarenVersionTo						= 1,
			RootPathPattern						= 2,
			ProductCode							= 3,	//primary key in current installation context
			PluginVersion						= 4,
			AlrivoInstallationStatusXmlProductCode = 5,	//using for older versions support - create backward compatebility alrivoInstallationStatus.xml file copy with content of older format
			/// <summary>
			/// This column is empty for rows that have no cab, so cab-number lookups cannot reach
			/// those rows.
			/// </summary>
			PluginCabNumber						= 6,	//used in mdot upgrade and in backward compatebility info supplying in alrivoInstallationStatus.xml
		}

		private static string ClassName = "PluginsInfoProvider";
		private static int None = -1;

		private static string m_LogInfoFileFullPath = string.Empty;
		private static bool m_EnableDetailedLogInfo = false;
		private static bool m_LogInfoFailed = false;

		internal static bool GetPluginInfoByRensarenVersion(string rensarenVersion, string rootPathPattern, out string productCode, out string version, out string alrivoInstallationStatusXmlProductCode, out string cabNumber)
		{
			WriteToLog(ClassName, "\t Function: GetPluginInfoByRensarenVersion 1 rensarenVersion = " + rensarenVersion);
			return GetPluginInfo(PluginsInfoColumn.RensarenVersionFrom, rensarenVersion, rootPathPattern, out productCode, out version, out alrivoInstallationStatusXmlProductCode, out cabNumber);
		}

		internal static bool GetPluginInfoByPluginVersion(string pluginVersion, string rootPathPattern, out string productCode, out string version, out string alrivoInstallationStatusXmlProductCode, out string cabNumber)
		{
			WriteToLog(ClassName, "\t Function: GetPluginInfoByPluginVersion 1 rensarenVersion = " + pluginVersion);
			return GetPluginInfo(PluginsInfoColumn.PluginVersion, pluginVersion, rootPathPattern, out productCode, out version, out alrivoInstallationStatusXmlProductCode, out cabNumber);
		}

		internal static bool GetPluginInfoByCabNumber(string cabNumber, string rootPathPattern, out string productCode, out string rensarenVersion, out string alrivoInstallationStatusXmlProductCode, out string pluginVersion)
		{
			WriteToLog(ClassName, "\t Function: GetPluginInfoByCabNumber 1 cabNumber = " + cabNumber);
			return GetPluginInfo(PluginsInfoColumn.PluginCabNumber, cabNumber, rootPathPattern, out productCode, out rensarenVersion, out alrivoInstallationStatusXmlProductCode, out pluginVersion);
		}

		internal static string[] GetPluginsProductCodes(string[] excludeProductCodes)
		{
			List<string> result = new List<string>();
			int rows = SortedByRensarenVersionsRangePluginsInfo.GetLength(0);
			for (int i = 0; i < rows; i++)
			{
				string productCode = SortedByRensarenVersionsRangePluginsInfo[i, (int)PluginsInfoColumn.ProductCode];
				WriteToLog(ClassName, "\t Function: GetPluginsProductCodes 1 i = " + i + " productCode = " + productCode);
				bool exclude = false;
				// Exclusion uses a case-sensitive exact match. A product code shared by several
				// rows is added only once, so the result keeps the order of first appearance
				// without duplicates.
				if (excludeProductCodes != null && excludeProductCodes.Length > 0)
				{
					for (int j = 0; j < excludeProductCodes.Length; j++)
					{
						if (excludeProductCodes[j].Equals(productCode))
						{
							exclude = true;
							break;
						}
					}
				}

				if (!exclude && !result.Contains(productCode))
				{
					WriteToLog(ClassName, "\t Function: GetPluginsProductCodes 2 Add product code to result list " + productCode);
					result.Add(productCode);
				}
			}
			return result.ToArray();
		}

		internal static void SetLogInfo(bool enableDetailedLog, string logFileFullPath)
		{
			m_EnableDetailedLogInfo = enableDetailedLog;
			m_LogInfoFileFullPath = logFileFullPath;
		}

		internal static string GetRootPatternByRensarenVersion(string rensarenVersion)
		{
			int rows = SortedByRensarenVersionsRangePluginsInfo.GetLength(0);
			if (rensarenVersion.Equals(RensarenDevVersion))
			{
				// For the dev version this returns the root pattern of the second-to-last row,
				// which is the LocalAppData variant of the newest range. This must be kept in step
				// with the row order if rows are added.
				return SortedByRensarenVersionsRangePluginsInfo[rows - 2, (int)PluginsInfoColumn.RootPathPattern];
			}

			for (int i = 0; i < rows; i++)
			{
				if (IsRensarenVersionInRowRange(rensarenVersion, i))
				{
					return SortedByRensarenVersionsRangePluginsInfo[i, (int)PluginsInfoColumn.RootPathPattern];
				}
			}

			return string.Empty;
		}

		internal static string[,] GetPluginsInfo()
		{
			return SortedByRensarenVersionsRangePluginsInfo;
		}

		/// <summary>
		/// Gets plugin info by given column and value like rensarenVersion or cabNumber from static array
		/// </summary>
		/// <param name="keyColumn">Column like rensarenVersion or cabNumber</param>
		/// <param name="keyValue">Value info from column like 4005 or 4.2.0.2</param>
		/// <param name="rootPathPattern">Root path pattern like AppData or LocalAppData</param>
		/// <param name="productCode">result parameter productCode</param>
		/// <param name="version">result parameter version</param>
		/// <param name="alrivoInstallationStatusXmlProductCode">result parameter alrivoInstallationStatusXmlProductCode</param>
		/// <param name="keyValueForOthers">result parameter - kind of cookie - what is separate value from exact keyValue</param>
		/// <returns>true - found, false - not found</returns>
		private static bool GetPluginInfo(PluginsInfoColumn keyColumn, string keyValue, string rootPathPattern, out string productCode, out string version, out string alrivoInstallationStatusXmlProductCode, out string keyValueForOthers)
		{
			// Outputs start out empty so that callers always receive non-null strings, even when
			// nothing is found.
			productCode = "";
			version = "";
			alrivoInstallationStatusXmlProductCode = "";
			keyValueForOthers = "";
			WriteToLog(ClassName, "\t Function: GetPluginInfo 1 keyColumn = " + (int)keyColumn + " keyValue = " + keyValue);
			int index = GetPluginInfoIndex(keyColumn, keyValue, rootPathPattern);
			WriteToLog(ClassName, "\t Function: GetPluginInfo 2 index = " + index);
			if (index == None)
			{
				WriteToLog(ClassName, "\t Function: GetPluginInfo 3 not found");
				return false;
			}

			productCode = SortedByRensarenVersionsRangePluginsInfo[index, (int)PluginsInfoColumn.ProductCode];
			// The meaning of the output changes with the key. Lookups by plugin version or cab
			// number return RensarenVersionFrom here, and lookups by RENSAREN version return the plugin
			// version. Callers name their out arguments to match.
			version = (keyColumn == PluginsInfoColumn.PluginVersion || keyColumn == PluginsInfoColumn.PluginCabNumber) ? SortedByRensarenVersionsRangePluginsInfo[index, (int)PluginsInfoColumn.RensarenVersionFrom] : SortedByRensarenVersionsRangePluginsInfo[index, (int)PluginsInfoColumn.PluginVersion];
			alrivoInstallationStatusXmlProductCode = SortedByRensarenVersionsRangePluginsInfo[index, (int)PluginsInfoColumn.AlrivoInstallationStatusXmlProductCode];

			// keyValueForOthers returns whichever of plugin version or cab number was not the key.
			// For a cab-number key, for example "6" with LocalAppData, it gives "4.2.6".
			if (keyColumn == PluginsInfoColumn.PluginCabNumber)
			{
				keyValueForOthers = SortedByRensarenVersionsRangePluginsInfo[index, (int)PluginsInfoColumn.PluginVersion];
			}
			else if (keyColumn == PluginsInfoColumn.RensarenVersionFrom || keyColumn == PluginsInfoColumn.PluginVersion)
			{
				keyValueForOthers = SortedByRensarenVersionsRangePluginsInfo[index, (int)PluginsInfoColumn.PluginCabNumber];
			}

			WriteToLog(ClassName, "\t Function: GetPluginInfo 4 found" +
				"\n\t\t productCode = " + productCode +
				"\n\t\t version = " + version +
				"\n\t\t keyValueForOthers = " + keyValueForOthers);

			return true;
		}

		/// <summary>
		/// Get plugin info index from static plugin info array 
		/// </summary>
		/// <param name="keyColumnNeedFind">Column during which find cell value</param>
		/// <param name="keyValueNeedFind">Value needing to find</param>
		/// <param name="rootPathPatternNeedFind">Root path pattern like AppData or LocalAppData</param>
		/// <returns>Plugin info index in static plugin info array</returns>
		private static int GetPluginInfoIndex(PluginsInfoColumn keyColumnNeedFind, string keyValueNeedFind, string rootPathPatternNeedFind)
		{
			int rows = SortedByRensarenVersionsRangePluginsInfo.GetLength(0);
			bool isRensarenVersionFromColumn = keyColumnNeedFind == PluginsInfoColumn.RensarenVersionFrom;
			bool isPluginVersionColumn = keyColumnNeedFind == PluginsInfoColumn.PluginVersion;
			bool isCabNumberColumn = keyColumnNeedFind == PluginsInfoColumn.PluginCabNumber;
			string keyValueNeedFindCorrected = keyValueNeedFind;
			// The dev version is checked before any column logic. This means a cab number or
			// plugin version of "4000" would also be redirected to the last row.
			if (keyValueNeedFind.Equals(RensarenDevVersion))
			{
				if (isRensarenVersionFromColumn)
				{
					// The dev version "4000" is replaced by the last row's key, so it resolves to
					// the newest plugin. Because of the root-pattern filter, only a pattern equal
					// to the last row's pattern will still match.
					keyValueNeedFindCorrected = SortedByRensarenVersionsRangePluginsInfo[rows - 1, (int)PluginsInfoColumn.RensarenVersionFrom];
				}
				else if (isPluginVersionColumn)
				{
					keyValueNeedFindCorrected = SortedByRensarenVersionsRangePluginsInfo[rows - 1, (int)PluginsInfoColumn.PluginVersion];
				}
				else if (isCabNumberColumn)
				{
					keyValueNeedFindCorrected = SortedByRensarenVersionsRangePluginsInfo[rows - 1, (int)PluginsInfoColumn.PluginCabNumber];
				}
			}

			WriteToLog(ClassName, "\t Function: GetPluginInfoIndex 1" +
				"\n\t\t rows = " + rows +
				"\n\t\t keyColumnNeedFind = " + (int)keyColumnNeedFind +
				"\n\t\t keyValueNeedFind = " + keyValueNeedFind +
				"\n\t\t rootPathPatternNeedFind = " + rootPathPatternNeedFind +
				"\n\t\t rows = " + rows +
				"\n\t\t isRensarenVersionFromColumn = " + isRensarenVersionFromColumn +
				"\n\t\t isPluginVersionColumn = " + isPluginVersionColumn +
				"\n\t\t isCabNumberColumn = " + isCabNumberColumn +
				"\n\t\t keyValueNeedFindCorrected = " + keyValueNeedFindCorrected);

			for (int i = 0; i < rows; i++)
			{
				// The RensarenVersionFrom key means "version within From..To", while every other column
				// needs an exact string match. In both cases the row's root pattern must also
				// equal the requested one. Cab numbers are empty in early rows, so an empty key
				// would match the first of those rows with an equal pattern.
				bool found = (isRensarenVersionFromColumn && IsRensarenVersionInRowRange(keyValueNeedFindCorrected, i) || !isRensarenVersionFromColumn && keyValueNeedFindCorrected.Equals(SortedByRensarenVersionsRangePluginsInfo[i, (int)keyColumnNeedFind])) && rootPathPatternNeedFind.Equals(SortedByRensarenVersionsRangePluginsInfo[i, (int)PluginsInfoColumn.RootPathPattern]);
				if (found)
				{
					WriteToLog(ClassName, "\t Function: GetPluginInfo 3 Found. index = " + i);
					return i;
				}
			}

			WriteToLog(ClassName, "\t Function: GetPluginInfo 4 Not found");
			return None;
		}

		private static bool IsRensarenVersionInRowRange(string rensarenVersion, int index)
		{
			int rows = SortedByRensarenVersionsRangePluginsInfo.GetLength(0);
			if (index < 0 || index > rows - 1)
			{
				return false;
			}

			// The comparison is an ordinal-style string comparison, not a numeric one. It behaves
			// correctly only while every version string has four digits: "4223" falls inside
			// "4220".."4222" is false, and "4223" lies within "4224".."9999" is also false.
			return rensarenVersion.CompareTo(SortedByRensarenVersionsRangePluginsInfo[index, (int)PluginsInfoColumn.RensarenVersionFrom]) >= 0
				&& rensarenVersion.CompareTo(SortedByRensarenVersionsRangePluginsInfo[index, (int)PluginsInfoColumn.RensarenVersionTo]) <= 0;
		}

		internal static void WriteToLog(string className, string msg)
		{
			// Logging stays off until SetLogInfo supplies a path with detailed logging enabled.
			// After the first write failure it stays off for the rest of the process, so the write
			// is never retried.
			if (string.IsNullOrEmpty(m_LogInfoFileFullPath) || !m_EnableDetailedLogInfo || m_LogInfoFailed)
			{
				return;
			}

			try
			{
				string now = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture);
				File.AppendAllText(m_LogInfoFileFullPath, "\n " + now + "      Class: " + className + " " + msg);
			}
			catch
			{
				//just ignore
				m_LogInfoFailed = true;
			}
		}
	}
}
