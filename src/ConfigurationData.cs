/*
 * Holds installer settings that XmlSerializer writes to and reads back from an XML file: a broker
 * firewall flag, WCF port, farm GUID, controller names and installed VDA version. WriteToXmlFile
 * creates the target directory if needed and serializes an instance; ReadFromXmlFile deserializes
 * one. The InstallationResuming flag is static, so it is shared process-wide and is not part of
 * the XML.
 */
using System;
using System.Globalization;
using System.Text;
using System.Xml.Serialization;

namespace Obrotro.MetaInstaller
{
    [XmlRoot]
    public sealed class ConfigurationData
    {
        public ConfigurationData()
        {
            // Sets the default port to 80. XmlSerializer runs this constructor before applying
            // values from the file, so a file without WcfPort yields 80.
            WcfPort = int.Parse("80", CultureInfo.InvariantCulture);
        }

        #region Properties

        [XmlElement]
        public bool EnableBrokerFirewallPorts { get; set; }

        [XmlElement]
        public int WcfPort { get; set; }

        [XmlElement]
        public string FarmGuid { get; set; }

        [XmlElement]
        public string ControllerNames { get; set; }

        [XmlElement]
        public string InstalledVdaVersion { get; set; }

        /// <summary>
        /// XmlSerializer ignores static members, so this flag never reaches the file; ToString
        /// still reports it.
        /// </summary>
        public static bool InstallationResuming { get; set; }

        #endregion Properties

        #region Public Methods
        public static bool WriteToXmlFile(ConfigurationData preferences, string filePath)
        {
            bool returnValue;
            System.IO.TextWriter textWriter = null;
            try
            {
                string directoryPath = System.IO.Path.GetDirectoryName(filePath);
                // GetDirectoryName returns null for a root path, which skips creation; otherwise
                // any missing chain of parent folders is created in one call.
                if (directoryPath != null && !System.IO.Directory.Exists(directoryPath))
                {
                    System.IO.Directory.CreateDirectory(directoryPath);
                }

                // StreamWriter replaces any existing file. An exception from any step reaches the
                // caller after the writer is closed in finally; the method returns true only when
                // every step completes.
                textWriter = new System.IO.StreamWriter(filePath);
                XmlSerializer serializer = new XmlSerializer(typeof(ConfigurationData));
                serializer.Serialize(textWriter, preferences);
                returnValue = true;
            }
            finally
            {
                if (textWriter != null)
                {
                    textWriter.Close();
                }
            }

            return returnValue;
        }

        /// <summary>
        /// ReadFromXmlFile, loads an XML document to ConfigurationData object. 
        /// </summary>
        /// <param name="filePath">File Path to load data from.</param>
        /// <returns>The prepared ConfigurationData object.</returns>
        public static ConfigurationData ReadFromXmlFile(string filePath)
        {
            System.IO.Stream readStream = null;
            try
            {
                // FileMode.Open requires the file to exist. The stream is closed in finally
                // whether deserialization succeeds or throws.
                readStream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                XmlSerializer serializer = new XmlSerializer(typeof(ConfigurationData));
                return (ConfigurationData)serializer.Deserialize(readStream);
            }
            finally
            {
                if (readStream != null)
                {
                    readStream.Close();
                }
            }
        }
       

        #endregion Public Methods

        #region Overrides
        /// <summary>
        /// ToString
        /// </summary>
        /// <returns>string of all variables</returns>
        public override string ToString()
        {
            StringBuilder returnString = new StringBuilder();
            // Writes one "Name = value" line per setting, including the static flag, then a blank
            // line.
            returnString.Append("InstallationResuming = " + InstallationResuming + Environment.NewLine);
            returnString.Append("EnableBrokerFirewallPorts = " + EnableBrokerFirewallPorts + Environment.NewLine);
            returnString.Append("WcfPort = " + WcfPort.ToString(CultureInfo.InvariantCulture) + Environment.NewLine);
            returnString.Append("FarmGuid = " + FarmGuid + Environment.NewLine);
            returnString.Append("ControllerNames = " + ControllerNames + Environment.NewLine);
            returnString.Append("InstalledVdaVersion = " + InstalledVdaVersion + Environment.NewLine);
            returnString.Append(Environment.NewLine);
            return returnString.ToString();
        }
        #endregion Overrides
    }
}
