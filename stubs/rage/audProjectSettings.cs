// Stand-in for the rage tools library's project settings: the platforms of a project settings XML,
// <ProjectSettings><Platform tag="PC" bigEndian="false" encryptionKey="..."/></ProjectSettings>.
using System;
using System.Linq;
using System.Xml.Linq;

namespace rage
{
    public class audPlatformSetting
    {
        public string PlatformTag { get; set; }
        public bool IsBigEndian { get; set; }

        /// <summary>Null when the platform has none.</summary>
        public string EncryptionKey { get; set; }
    }

    public class audProjectSettings
    {
        private readonly XElement m_root;
        private audPlatformSetting m_currentPlatform;

        public audProjectSettings(string path)
        {
            m_root = XDocument.Load(path).Root;
        }

        public void SetCurrentPlatformByTag(string tag)
        {
            XElement platform = m_root.Elements("Platform").FirstOrDefault(p => (string)p.Attribute("tag") == tag);
            if (platform == null)
            {
                throw new ApplicationException("Unknown platform: " + tag);
            }
            m_currentPlatform = new audPlatformSetting
            {
                PlatformTag = tag,
                IsBigEndian = (bool?)platform.Attribute("bigEndian") ?? false,
                EncryptionKey = (string)platform.Attribute("encryptionKey"),
            };
        }

        public audPlatformSetting GetCurrentPlatform()
        {
            return m_currentPlatform;
        }
    }
}
