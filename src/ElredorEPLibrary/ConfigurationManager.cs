using System.Collections.Generic;
using System.Xml;

namespace ElredorEPLibrary
{
    /// <summary>
    /// Reads the batch logins' passwords from EPBatchFacility.xml, whose form is
    /// &lt;EPBatchFacility&gt;&lt;section name="…"&gt;&lt;key name="…" password="…" /&gt;&lt;/section&gt;&lt;/EPBatchFacility&gt;.
    /// </summary>
    public class ConfigurationManager
    {
        static readonly ConfigurationManager instance = new ConfigurationManager();

        readonly XmlDocument document = new XmlDocument();

        public static ConfigurationManager Instance
        {
            get
            {
                return instance;
            }
        }

        public void Initialize(string path)
        {
            // A missing or broken file throws here; the caller reports it and gives up.
            document.Load(path);
        }

        public string PasswordForKey(string section, string key)
        {
            // Names are compared as attribute values rather than put into an XPath query, so a
            // login holding quotes or brackets cannot change what is looked up.
            foreach (XmlElement sectionElement in document.SelectNodes("/EPBatchFacility/section"))
            {
                if (sectionElement.GetAttribute("name") == section)
                {
                    foreach (XmlElement keyElement in sectionElement.SelectNodes("key"))
                    {
                        if (keyElement.GetAttribute("name") == key)
                        {
                            return keyElement.GetAttribute("password");
                        }
                    }
                }
            }

            throw new KeyNotFoundException(string.Format("No password for key '{0}' in section '{1}' of EPBatchFacility.xml", key, section));
        }
    }
}
