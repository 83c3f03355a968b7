/*
 * Holds the settings that XmlSerializer reads from config.xml; the updater uses only the four
 * DbParam values, as MySQL server, user, password and database.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace KaisukeUpdater
{
    [Serializable]
    public class KaisukeConfig
    {
        public DatabaseType DbType { get; set; }
        public string DbParam1 { get; set; }
        public string DbParam2 { get; set; }
        public string DbParam3 { get; set; }
        public string DbParam4 { get; set; }
        public string CertKey { get; set; }
        public string PsbPath { get; set; }
        public bool HideLogin { get; set; }
    }

}
