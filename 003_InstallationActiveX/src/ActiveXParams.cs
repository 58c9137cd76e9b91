/*
 * Holds settings as a plain internal property bag with no validation or logic; unset members keep
 * their defaults of zero, null or false.
 */
namespace InstallationActiveX {
    internal class ActiveXParams {
        internal int companyId { get; set; }
        internal string versionString { get; set; }
        internal string companyName { get; set; }
        internal string webLinkUri { get; set; }
        /// <summary>
        /// This member, forceRun and isPrivate are typed as string rather than bool, unlike
        /// ignoreConstructor.
        /// </summary>
        internal string IsSalesExist { get; set; }
        internal string mainUrl { get; set; }
        internal string salesFilePath { get; set; }
        internal int cultureId { get; set; }
        internal string forceRun { get; set; }
        internal string privateProductName { get; set; }
        internal string isPrivate { get; set; }
        internal bool ignoreConstructor { get; set; }
        internal string context { get; set; }
        internal string runningMode { get; set; }
    }
}
