/*
 * Works as a closed set of product names. Each static property hands out one cached instance per
 * fixed key name, and instances can only come from those properties. The key name is returned by
 * ToString and MetaInstallerVersionRepositoryName, and it selects the product's setup folder and
 * its uninstall display name. Display names are resource format strings, chosen by
 * MetaInstallerApplication.ApplicationType and filled with a version suffix built from
 * ReleaseInfo.CurrentRelease.
 */
using Obrotro.MetaInstaller.Exceptions;
using System.Collections.Generic;
using System.Globalization;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller
{
    using static System.FormattableString;

    public class ProductName
    {
        private const string ServerKeyName = "Obrotro Desktop Delivery Controller";
        private const string VDAKeyName = "Obrotro Virtual Desktop Agent";
        private const string PrintServerKeyName = "Obrotro Universal Print Server";
        private const string UserCredentialKeyName = "Obrotro User Credential Service";
        private const string RemotePCKeyName = "Obrotro Remote PC Access Desktop Agent";
        private const string SPAKeyName = "Secure Private Access";
        private const string SSPRKeyName = "Obrotro Self Service Password Reset";
        private const string SRKeyName = "Obrotro Session Recording";
        private const string ConnectorKeyName = "Obrotro Connector Service";
        private const string UnknownKeyName = "Unknown";
        /// <summary>
        /// Caches instances by key name, so reading the same property twice returns the same object
        /// and reference comparison tells products apart.
        /// </summary>
        private static readonly Dictionary<string, ProductName> Instances = new Dictionary<string, ProductName>();


        /// <summary>
        /// One of the key name constants above; it never changes after construction.
        /// </summary>
        private readonly string _value;


        private ProductName(string value)
        {
            _value = value;
        }

        public string MetaInstallerInstallationDirectory
        {
            get
            {
                // The key name picks the setup folder. Unknown yields a quoted echo text instead
                // of a folder name, and any value not listed throws MetaInstallerException.
                switch (_value)
                {
                    case ServerKeyName:
                        return @"XenDesktopServerSetup";

                    case VDAKeyName:
                        return @"XenDesktopVdaSetup";

                    case PrintServerKeyName:
                        return @"XenDesktopPrintServerSetup";

                    case UserCredentialKeyName:
                        return @"XenDesktopUserCredentialServiceSetup";

                    case RemotePCKeyName:
                        return @"XenDesktopRemotePcSetup";

                    case SPAKeyName:
                        return @"XenDesktopSPASetup";

                    case SSPRKeyName:
                        return @"XenDesktopSSPRSetup";

                    case SRKeyName:
                        return @"XenDesktopSRSetup";

                    case ConnectorKeyName:
                        return @"XenDesktopConnectorSetup";

                    case UnknownKeyName:
                        return @"Echo 'Unknown installer'";

                    default:
                        throw new MetaInstallerException("No installation directory set for product '" + _value + "'", string.Empty);
                }
            }
        }

        public string MetaInstallerArpName
        {
            get
            {
                // The suffix is built once before the switch and fills the placeholder of
                // whichever resource string is chosen.
                string productVersion = MetaInstallerVersionSuffix;

                switch (_value)
                {
                    // Server chooses among three resource strings: XenApp, XenDesktopCloud, or
                    // else the XenDesktop server name. Every other case chooses only between a
                    // XenApp and a XenDesktop string, and Unknown has no case, so it reaches the
                    // ArgumentException below.
                    case ServerKeyName:
                        if (MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.XenApp)
                        {
                            // The outer Invariant interpolation holds only the already formatted
                            // string, so it returns that string unchanged.
                            return Invariant($"{string.Format(CultureInfo.InvariantCulture, Resources.XenAppServerARPName, productVersion)}");
                        }
                        else if (MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.XenDesktopCloud)
                        {
                            return Invariant($"{string.Format(CultureInfo.InvariantCulture, Resources.XenDesktopCloudServerARPName, productVersion)}");
                        }
                        else
                        {
                            return Invariant($"{string.Format(CultureInfo.InvariantCulture, Resources.XenDesktopServerARPName, productVersion)}");
                        }

                    case VDAKeyName:
                        return Invariant($"{string.Format(CultureInfo.InvariantCulture, (MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.XenApp) ? Resources.XenAppVdaARPName : Resources.XenDesktopVdaARPName, productVersion)}");

                    case PrintServerKeyName:
                        return Invariant($"{string.Format(CultureInfo.InvariantCulture, (MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.XenApp) ? Resources.XenAppPrintServerARPName : Resources.XenDesktopPrintServerARPName, productVersion)}");

                    case UserCredentialKeyName:
                        return Invariant($"{string.Format(CultureInfo.InvariantCulture, (MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.XenApp) ? Resources.XenAppUserCredentialARPName : Resources.XenDesktopUserCredentialARPName, productVersion)}");

                    case RemotePCKeyName:
                        return Invariant($"{string.Format(CultureInfo.InvariantCulture, (MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.XenApp) ? Resources.XenAppRemotePcARPName : Resources.XenDesktopRemotePcARPName, productVersion)}");

                    case SPAKeyName:
                        return Invariant($"{string.Format(CultureInfo.InvariantCulture, (MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.XenApp) ? Resources.XenAppSPAARPName : Resources.XenDesktopSPAARPName, productVersion)}");

                    case SSPRKeyName:
                        return Invariant($"{string.Format(CultureInfo.InvariantCulture, (MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.XenApp) ? Resources.XenAppSSPRARPName : Resources.XenDesktopSSPRARPName, productVersion)}");

                    case SRKeyName:
                        return Invariant($"{string.Format(CultureInfo.InvariantCulture, (MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.XenApp) ? Resources.XenAppSRARPName : Resources.XenDesktopSRARPName, productVersion)}");

                    case ConnectorKeyName:
                        return Invariant($"{string.Format(CultureInfo.InvariantCulture, (MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.XenApp) ? Resources.XenAppConnectorARPName : Resources.XenDesktopConnectorARPName, productVersion)}");


                    default:
                        throw new System.ArgumentException("No ARP name set for product '" + _value + "'");
                }
            }
        }

        /// <summary>
        /// This always uses the server's display name, whatever this instance's own value is,
        /// picked by application type as in MetaInstallerArpName. FormattedARPName then strips the
        /// leading brand word.
        /// </summary>
        public string AutoRunWindowName
        {
            get
            {
                string productVersion = MetaInstallerVersionSuffix;
                if (MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.XenApp)
                {
                    return FormattedARPName(Invariant($"{string.Format(CultureInfo.InvariantCulture, Resources.XenAppServerARPName, productVersion)}"));
                }
                else if (MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.XenDesktopCloud)
                {
                    return FormattedARPName(Invariant($"{string.Format(CultureInfo.InvariantCulture, Resources.XenDesktopCloudServerARPName, productVersion)}"));
                }
                else
                {
                    return FormattedARPName(Invariant($"{string.Format(CultureInfo.InvariantCulture, Resources.XenDesktopServerARPName, productVersion)}"));
                }
            }
        }

        public string FormattedARPName(string name)
        {
            string strObrotro = "Obrotro";
            // If the name contains "Obrotro" anywhere, the first eight characters are removed: the
            // word's seven plus one separator. The cut is always made at the start of the string,
            // not where the word appears. Example: "Obrotro Foo 1.0" becomes "Foo 1.0". A null
            // name passes the empty check and throws in Contains.
            if (name != string.Empty && name.Contains(strObrotro))
            {
                return name.Remove(0, strObrotro.Length + 1);
            }
            return name;
        }

        public string MetaInstallerVersionRepositoryName
        {
            get
            {
                return _value;
            }
        }

        public static string MetaInstallerVersionSuffix
        {
            get
            {
                // This is the release's ExternalVersion followed directly by the branding suffix,
                // which begins with its own space when present.
                return Invariant($"{ReleaseInfo.CurrentRelease.ExternalVersion}{MetaInstallerBrandingSuffix}");
            }
        }

        public static string MetaInstallerBrandingSuffix
        {
            get
            {
                // Each part appears only when it applies. With IsLTSR true, CU 2 and EAR 0 the
                // suffix is " LTSR CU2", and with none of them it is empty.
                return Invariant($"{(ReleaseInfo.CurrentRelease.IsLTSR ? " LTSR" : "")}{(ReleaseInfo.CurrentRelease.CU > 0 ? $" CU{ReleaseInfo.CurrentRelease.CU}" : "")}{(ReleaseInfo.CurrentRelease.EAR > 0 ? $" EAR{ReleaseInfo.CurrentRelease.EAR}" : "")}");
            }
        }

        public override string ToString()
        {
            return _value;
        }

        /// <summary>
        /// Every product property goes through GetInstance with its own constant, so each returns
        /// its cached instance.
        /// </summary>
        public static ProductName Vda
        {
            get { return GetInstance(VDAKeyName); }
        }
        
        public static ProductName Server
        {
            get { return GetInstance(ServerKeyName); }
        }

        public static ProductName PrintServer
        {
            get { return GetInstance(PrintServerKeyName); }
        }

        public static ProductName Unknown
        {
            get { return GetInstance(UnknownKeyName); }
        }

        public static ProductName UserCredential
        {
            get { return GetInstance(UserCredentialKeyName); }
        }

        public static ProductName RemotePC
        {
            get { return GetInstance(RemotePCKeyName); }
        }

        public static ProductName SPA
        {
            get { return GetInstance(SPAKeyName); }
        }

        public static ProductName SSPR
        {
            get { return GetInstance(SSPRKeyName); }
        }

        public static ProductName SR
        {
            get { return GetInstance(SRKeyName); }
        }

        public static ProductName Connector
        {
            get { return GetInstance(ConnectorKeyName); }
        }

        /// <summary>
        /// This looks up the cached instance for the name, and only on a miss creates one and
        /// stores it under that name.
        /// </summary>
        private static ProductName GetInstance(string name)
        {
            ProductName instance;
            if (Instances.TryGetValue(name, out instance))
            {
                return instance;
            }
            instance = new ProductName(name);
            Instances[name] = instance;
            return instance;
        }

    }
}
