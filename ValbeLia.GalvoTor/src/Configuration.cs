/*
 * Holds application settings that are stored as XML through XmlSerializer. Load remembers its path
 * in a static field that Save later writes to. It returns defaults when the file is missing or
 * cannot be read, and Save ignores every error.
 */
namespace ValbeLia.GalvoTor
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;

    [Serializable]
    public class Configuration
    {
        private Configuration()
        {
            Version = VersionMoniker;
        }

        private const string VersionMoniker = "1.0";
        /// <summary>
        /// This path is shared by all instances. It is set by the most recent Load, even when that
        /// load falls back to defaults.
        /// </summary>
        private static string xmlPath;
        private bool enableIxtador61DataPort;
        private string version = VersionMoniker;
        /// <summary>
        /// The defaults are version "1.0", date-time auto-update on, and the data port off.
        /// </summary>
        private bool autoUpdateDateTime = true;

        /// <summary>
        /// Version is serialized as an attribute of the root element.
        /// </summary>
        [XmlAttribute]
        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        public bool AutoUpdateDateTime
        {
            get { return autoUpdateDateTime; }
            set { autoUpdateDateTime = value; }
        }

        public bool EnableIxtador61DataPort
        {
            get { return enableIxtador61DataPort; }
            set { enableIxtador61DataPort = value; }
        }

        public static Configuration Load(string path)
        {
            try
            {
                xmlPath = path;
                if (!File.Exists(path))
                {
                    // A missing file yields defaults, and nothing is written until Save is called.
                    return new Configuration();
                }

                using (var reader = new StreamReader(path))
                {
                    var xmlSerializer = new XmlSerializer(typeof(Configuration));
                    var configuration = (Configuration)xmlSerializer.Deserialize(reader);
                    reader.Close();
                    return configuration;
                }
            }
            catch (Exception)
            {
                // Any read or parse error also yields defaults, with nothing reported.
                return new Configuration();
            }
        }

        public void Save()
        {
            try
            {
                var xmlDoc = new XmlDocument();
                // The object is serialized into an in-memory document through its navigator, and
                // that document is then saved to xmlPath.
                var root = xmlDoc.CreateNavigator();

                using (var writer = root.AppendChild())
                {
                    var xmlSerializer = new XmlSerializer(typeof(Configuration));
                    xmlSerializer.Serialize(writer, this);
                }

                // If Load has never run, xmlPath is null, so this throws and the exception is
                // swallowed.
                xmlDoc.Save(xmlPath);
            }
            catch (Exception)
            {
            }
        }
    }
}
