// Stand-in for LSCompCheck.exe, the licence-server compatibility tool that ships beside the
// server setup program (LicenseServerCompatibilityData runs it on a server upgrade with a broker
// present). The licence server is outside this program, so this stand-in always refuses: it
// reports the licence server, the licences and the Subscription Advantage date incompatible.
//
//   LSCompCheck.exe /OutPath "<folder>" /VersionName "LSCompCheck"|"LASCompCheck"
//       writes <folder>\<VersionName>Result.xml and <VersionName>Result.log, exits 0
//   LSCompCheck.exe /UpgradedLS
//       exits 0
using System;
using System.IO;
using System.Xml;

namespace Obrotro.Stubs.LSCompCheck
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string outPath = null;
            string versionName = "LSCompCheck";
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (string.Equals(args[i], "/OutPath", StringComparison.OrdinalIgnoreCase))
                {
                    outPath = args[++i].Replace(@"\\", @"\");
                }
                else if (string.Equals(args[i], "/VersionName", StringComparison.OrdinalIgnoreCase))
                {
                    versionName = args[++i];
                }
            }

            if (outPath == null)
            {
                return 0;
            }

            bool las = versionName != "LSCompCheck";
            string root = las ? "LASCompCheck" : "LSCompCheck";
            Directory.CreateDirectory(outPath);
            using (XmlWriter xml = XmlWriter.Create(Path.Combine(outPath, root + "Result.xml"), new XmlWriterSettings { Indent = true }))
            {
                xml.WriteStartElement(root);
                if (las)
                {
                    xml.WriteElementString("LicenseServerUri", string.Empty);
                }
                else
                {
                    xml.WriteElementString("LicenseServerName", string.Empty);
                    xml.WriteElementString("LicenseServerPort", string.Empty);
                }
                xml.WriteElementString("LicenseServerCompatible", "False");
                xml.WriteElementString("LicenseServerIncompatibleReason", "The licence server is not compatible with this version.");
                xml.WriteElementString("LicensesCompatible", "False");
                xml.WriteElementString("LicensesIncompatibleReason", "No licence is compatible with this version.");
                xml.WriteElementString("SADate", string.Empty);
                xml.WriteElementString("UpgradeAbortReason", string.Empty);
                xml.WriteElementString("InGracePeriod", "False");
                xml.WriteElementString("SADateInvalid", "True");
                xml.WriteElementString("Aborted", "False");
                xml.WriteElementString("AvailableLicenseFeature", string.Empty);
                xml.WriteElementString("AvailableLicenseSADate", string.Empty);
                xml.WriteElementString("CurrentLicenseFeature", string.Empty);
                xml.WriteElementString("AvailableHybridCloudProvisioning", "False");
                xml.WriteEndElement();
            }
            File.WriteAllText(Path.Combine(outPath, root + "Result.log"), root + ": the licence server refused the upgrade." + Environment.NewLine);
            return 0;
        }
    }
}
