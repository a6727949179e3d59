using System;
using System.Collections.Generic;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Release data class, stores properties related to a release.
    /// </summary>
    public class ReleaseInfo
    {
        #region Constructors

        /// <summary>
        /// Construct a ReleaseInfo object
        /// </summary>
        /// <param name="internalVersion">The internal version number, for example 7.9</param>
        /// <param name="externalVersion">The external version number, for example 1609</param>
        /// <param name="codeName">The product code name, for example Coldfire</param>
        /// <param name="burnInDate">The burn-in date, in format YYYY.MMdd</param>
        /// <param name="buildVersion">The build version returned by the Get-XDInstallStatus SDK cmdlet from Obrotro Studio</param>
        /// <param name="isLTSR">True if this is a Long Term Service Release, false otherwise</param>
        /// <param name="CU">The cumulative update number. This will only apply to CV releases. Use -1 if this is not applicable.</param>
        /// <param name="EAR">The Early adoption release number. Not applicable to CV releases. Use -1 if this is not applicable.</param>
        public ReleaseInfo(string internalVersion, string externalVersion, string codeName, string burnInDate, string buildVersion, bool isLTSR, int CU, int EAR)
        {
            // The constructor checks nothing. Strings are stored as given, and CU and EAR accept
            // any int, with -1 meaning not applicable. In the table only the 2402 rows set them:
            // CU 3 on the first row, EAR 1 and 2 on the EAR rows.
            InternalVersion = internalVersion;
            // Up to the 7.18 row, the table repeats the internal number here, and YYMM numbers
            // start at the 1808 row. Compared as strings, "7.18" sorts above "1808" because '7' >
            // '1'.
            ExternalVersion = externalVersion;
            CodeName = codeName;
            BurnInDate = burnInDate;
            // For the 2402 rows the build version is 7.41 followed by the minor of the matching
            // ProductVersion. For example, 7.41.100 pairs with 330.100 for CvadOnPrem2402, and
            // 7.41.20 with 330.20 for CvadOnPrem2402EAR2.
            BuildVersion = buildVersion;
            IsLTSR = isLTSR;
            // "this." is needed because the parameter has the same name as the property. Written
            // as CU = CU, the line would assign the parameter to itself and leave the property at
            // 0.
            this.CU = CU;
            // The same applies as for CU: without "this.", the EAR property would stay 0 instead
            // of the value passed, including -1.
            this.EAR = EAR;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets the current release being run on.
        /// </summary>
        public static ReleaseInfo CurrentRelease
        {
            // This reads the static CvadReleases field. The runtime runs that field's initializer
            // before the field is first read, so this getter never sees a null array.
            get
            {
                // Index 0 is read as the running release, so CvadReleases must stay ordered newest
                // first, and a new release goes at the top. Its build version 7.41.3100 ends in
                // the same number as the minor of ProductVersion.CurrentVersion (330.3100).
                return CvadReleases[0];
            }
        }

        /// <summary>
        /// Gets the internal version number. This will be equal to the Major.Minor component of the external version number
        /// </summary>
        public string InternalVersion { get; }

        /// <summary>
        /// Gets the external version number. This will be some YYMM number
        /// </summary>
        public string ExternalVersion { get; }

        /// <summary>
        /// Gets the codename.
        /// </summary>
        public string CodeName { get; }

        /// <summary>
        /// Gets the burn-in date in string format YYYY.MMdd
        /// </summary>
        public string BurnInDate { get; }

        /// <summary>
        /// Gets the build version returned by Get-XDInstallStatus, might be different from InternalVersion or ExternalVersion
        /// </summary>
        public string BuildVersion { get; }

        /// <summary>
        /// Gets a value indicating whether this is a Long Term Support Release or not
        /// </summary>
        public bool IsLTSR { get; }

        /// <summary>
        /// Gets the Early Adoption Release number, -1 if not applicable
        /// </summary>
        public int EAR { get; }

        /// <summary>
        /// Gets the cumulative update number, -1 if not applicable
        /// </summary>
        public int CU { get; }

        #endregion Properties

        #region Release List

        /// <summary>
        /// Array of all release information. Do NOT change the order of this table without asking the team.
        /// </summary>
        public static readonly ReleaseInfo[] CvadReleases = new ReleaseInfo[]
        {

            // Internal Version, External Version, Code Name, Burn In Date, build version returned by Get-XDInstallStatus, IsLTSR, CU, EAR

            new ReleaseInfo("7.41", "2402", "CvadOnPrem2402CU", "2025.0731", "7.41.3100", true, 3, -1),
            new ReleaseInfo("7.41", "2402", "CvadOnPrem2402", "2024.0115", "7.41.100", true, -1, -1),
            new ReleaseInfo("7.41", "2402", "CvadOnPrem2402EAR2", "2024.0115", "7.41.20", true, -1, 2),
            new ReleaseInfo("7.41", "2402", "CvadOnPrem2402EAR1", "2024.0115", "7.41.10", true, -1, 1),
            new ReleaseInfo("7.40", "2311", "CvadOnPrem2311", "2023.1015", "", false, -1, -1),

            // CVAD 2308 Release
            new ReleaseInfo("7.39", "2308", "Farbauti", "2023.0715", "", false, -1, -1),

            // CVAD 2305 Release
            new ReleaseInfo("7.38", "2305", "Enceladus", "2023.0415", "", false, -1, -1),

            // CVAD 2303 Release
            new ReleaseInfo("7.37", "2303", "Daphnis", "2023.0215", "", false, -1, -1),

            // CVAD 2212 Release
            new ReleaseInfo("7.36", "2212", "Cordelia", "2022.1115", "", false, -1, -1),

            // CVAD 2209 Release
            new ReleaseInfo("7.35", "2209", "Bestia", "2022.0815", "", false, -1, -1),

            // CVAD 2206 Release
            new ReleaseInfo("7.34", "2206", "Amalthea", "2022.0515", "", false, -1, -1),

            // CVAD 2203 Release
            new ReleaseInfo("7.33", "2203", "Zodiac", "2022.0215", "", false, -1, -1),

            // CVAD 2112 Release
            new ReleaseInfo("7.32", "2112", "Ymir", "2021.1115", "", false, -1, -1),

            // CVAD 2109 Release
            new ReleaseInfo("7.31", "2109", "Xenia", "2021.0815", "", false, -1, -1),

            // CVAD 2106 Release
            new ReleaseInfo("7.30", "2106", "Weywot", "2021.0515", "", false, -1, -1),

            // CVAD 2103 Release
            new ReleaseInfo("7.29", "2103", "Vega", "2021.0215", "", false, -1, -1),

            // CVAD 2012 Release
            new ReleaseInfo("7.28", "2012", "Umbriel", "2020.1115", "", false, -1, -1),

            // CVAD 2009 Release
            new ReleaseInfo("7.27", "2009", "Titan", "2020.0815", "", false, -1, -1),

            // CVAD 2006 Release
            new ReleaseInfo("7.26", "2006", "Styx", "2020.0515", "", false, -1, -1),

            // CVAD 2003 Release
            new ReleaseInfo("7.25", "2003", "Rosalind", "2020.0215", "", false, -1, -1),

            // CVAD 1912 Release
            new ReleaseInfo("7.24", "1912", "Quasar", "2019.1115", "", false, -1, -1),

            // CVAD 1909 Release
            new ReleaseInfo("7.23", "1909", "Phobos", "2019.0815", "", false, -1, -1),

            // CVAD 1906 Release
            new ReleaseInfo("7.22", "1906", "Oberon", "2019.0515", "", false, -1, -1),

            // CVAD 1903 Release
            new ReleaseInfo("7.21", "1903", "Nix", "2019.0221", "", false, -1, -1),

            // CVAD 1811 Release
            new ReleaseInfo("7.20", "1811", "Miranda", "2018.1114", "", false, -1, -1),

            // CVAD 1808 Release
            new ReleaseInfo("7.19", "1808", "Larissa", "2018.0815", "", false, -1, -1),

            // XenApp/XenDesktop 7.18 release
            new ReleaseInfo("7.18", "7.18", "Kale", "2018.0518", "", false, -1, -1),

            // XenApp/XenDesktop 7.17 release
            new ReleaseInfo("7.17", "7.17", "Janus", "2018.0209", "", false, -1, -1),

            // XenApp/XenDesktop 7.16 release
            new ReleaseInfo("7.16", "7.16", "Io", "2017.1115", "", false, -1, -1),

            // XenApp/XenDesktop 7.15 release
            new ReleaseInfo("7.15", "7.15", "Hyperion", "2017.0801", "", false, -1, -1),

            // XenApp/XenDesktop 7.14 release
            new ReleaseInfo("7.14", "7.14", "Ganymede", "2017.0517", "", false, -1, -1),

            // XenApp/XenDesktop 7.13 release
            new ReleaseInfo("7.13", "7.13", "Firebird", "2017.0215", "", false, -1, -1),

            // XenApp/XenDesktop 7.12 release
            new ReleaseInfo("7.12", "7.12", "Elektra", "2016.1117", "", false, -1, -1),

            // XenApp/XenDesktop 7.11 release
            new ReleaseInfo("7.11", "7.11", "Daredevil", "2016.0908", "", false, -1, -1),

            // XenApp/XenDesktop 7.9 release
            new ReleaseInfo("7.9", "7.9", "Coldfire", "2016.0518", "", false, -1, -1),

            // XenApp/XenDesktop 7.8 release
            new ReleaseInfo("7.8", "7.8", "Blade", "2016.0217", "", false, -1, -1),

            // XenApp/XenDesktop 7.7 release
            new ReleaseInfo("7.7", "7.7", "Aquaman", "2015.1118", "", false, -1, -1),

            // XenApp/XenDesktop 7.6 release
            new ReleaseInfo("7.6", "7.6", "Arthur", "2014.0815", "", false, -1, -1),

            // XenApp/XenDesktop 7.5 release
            new ReleaseInfo("7.5", "7.5", "Merlin", "2014.0319", "", false, -1, -1),

            // XenApp/XenDesktop 7.1 release
            new ReleaseInfo("7.1", "7.1", "Bruin", "2013.0522", "", false, -1, -1),

            // XenApp/XenDesktop 7.0 release
            new ReleaseInfo("7.0", "7.0", "Excalibur", "2013.0522", "", false, -1, -1),
            
            // XenApp/XenDesktop 5.6 release.
            new ReleaseInfo("5.6", "5.6", "Ibiza", "", "", false, -1, -1),

            // XenApp/XenDesktop 5.2, 5.3, 5.4, 5.5 releases.
            new ReleaseInfo("5.2", "5.5", "Alsace", "", "", false, -1, -1),

            // XenApp/XenDesktop 5.1 internal release.
            new ReleaseInfo("5.1", "5.1", "Cork", "", "", false, -1, -1),

            // XenApp/XenDesktop 5.0 internal release.
            new ReleaseInfo("5.0", "5.0", "Rhone", "", "", false, -1, -1),

            // XenApp/XenDesktop 4.0 internal release.
            new ReleaseInfo("4.0", "4.0", "Bordeaux", "", "", false, -1, -1),

            // XenApp/XenDesktop 3.1 internal release.
            new ReleaseInfo("3.1", "3.1", "Rioja", "", "", false, -1, -1),

            // XenApp/XenDesktop 3.0 internal release.
            new ReleaseInfo("3.0", "3.0", "Sonoma", "", "", false, -1, -1),

            // XenDesktop 2.1 internal release.
            new ReleaseInfo("2.1", "2.1", "Galicia", "", "", false, -1, -1),

            // XenDesktop 2.0 internal release.
            new ReleaseInfo("2.0", "2.0", "Barossa", "", "", false, -1, -1),
        };

        #endregion Release List
    }
}
