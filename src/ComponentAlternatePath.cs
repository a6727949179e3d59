/*
 * Reads per-component alternate installation paths from an XML file and holds each as a component
 * name plus a single path. ParseXmlFile walks the children of the root element, reads
 * FullyQualifiedName, x86Path and x64Path from each, and keeps the path that matches
 * InstallationEnvironment.IsX64. The IXmlSerializable members use a different layout, a
 * ComponentName element followed by an AlternatePath element.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml.Xsl;
using System.Xml;
using System.Collections.ObjectModel;
using System.Xml.XPath;

namespace Obrotro.MetaInstaller
{
    [Serializable()]
    public class ComponentAlternatePath : IXmlSerializable
    {
        const string FullyQualifiedName = "FullyQualifiedName";
        const string X86Path = "x86Path";
        const string X64Path = "x64Path";

        public string ComponentName { get; private set; }
        public string AlternatePath { get; private set; }

        #region Serialization
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("ComponentName", ComponentName);
            writer.WriteElementString("AlternatePath", AlternatePath);
        }

        /// <summary>
        /// Expects the wrapper element, then ComponentName and AlternatePath in that order. An
        /// empty wrapper element leaves both properties null.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();

            // Is it an empty element?
            bool emptyElem = reader.IsEmptyElement;

            // Move to and read the start of the element.
            reader.ReadStartElement();

            if (emptyElem)
            {
                return;
            }

            ComponentName = reader.ReadElementString("ComponentName");
            AlternatePath = reader.ReadElementString("AlternatePath");

            // Read the end of the element.
            reader.ReadEndElement();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }
        #endregion Serialization

        public static Collection<ComponentAlternatePath> ParseXmlFile(string filePath)
        {
            XmlDocument xmlFile = new XmlDocument();
            // A null resolver means the load fetches no external DTD or entity that the file
            // refers to.
            xmlFile.XmlResolver = null;
            try
            {
                xmlFile.Load(filePath);
            }
            catch (Exception e)
            {
                // Load failures are logged with the file path and rethrown unchanged.
                Log.TraceMsg("Unable to read alternate path xml from '{0}'. {1}", filePath, e.Message);
                throw;
            }

            //Load the top level doc into a collection
            Collection<ComponentAlternatePath> paths = new Collection<ComponentAlternatePath>();

            XmlElement altPathDocElement = xmlFile.DocumentElement;
            if (altPathDocElement == null)
            {
                return paths;
            }

            XmlNodeList results = altPathDocElement.ChildNodes;
            for (int i = 0; i < results.Count; ++i)
            {
                // Each child of the root is one entry. A node without child elements, such as a
                // comment, yields no name and is dropped below.
                XmlNodeList entryFields = results[i].ChildNodes;
                string fullyQualifiedName = "";
                string x86PathName = "";
                string x64PathName = "";
                for (int j = 0; j < entryFields.Count; ++j)
                {
                    // Field names are matched case-sensitively. A repeated field keeps its last
                    // value, and a missing path field stays an empty string.
                    if (0 == string.Compare(entryFields[j].Name, FullyQualifiedName, StringComparison.Ordinal))
                    {
                        fullyQualifiedName = entryFields[j].InnerText.Trim();
                    }
                    if (0 == string.Compare(entryFields[j].Name, X86Path, StringComparison.Ordinal))
                    {
                        x86PathName = entryFields[j].InnerText.Trim();
                    }
                    if (0 == string.Compare(entryFields[j].Name, X64Path, StringComparison.Ordinal))
                    {
                        x64PathName = entryFields[j].InnerText.Trim();
                    }
                }

                // Entries without a name are dropped; an entry with a name but no path for this
                // architecture is kept with an empty path.
                if (!string.IsNullOrEmpty(fullyQualifiedName))
                {
                    ComponentAlternatePath path = new ComponentAlternatePath { ComponentName = fullyQualifiedName, AlternatePath = InstallationEnvironment.IsX64() ? x64PathName : x86PathName };
                    paths.Add(path);
                }
            }
            return paths;
        }
    }
}
