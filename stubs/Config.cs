// Stand-in for the platform's Cyravo.Ngv.Config settings provider, which can't be had here: reads
// NgvSettings.xml in the running program's base directory. Root attributes are the top-level
// values; a child element named after a component holds that component's values as attributes.
using System;
using System.IO;
using System.Xml;

namespace Cyravo.Ngv.Config
{
    public class NgvSettings : IDisposable
    {
        private XmlElement m_Root;

        private NgvSettings()
        {
            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NgvSettings.xml");
            if (File.Exists(fileName))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(fileName);
                m_Root = doc.DocumentElement;
            }
        }

        public static NgvSettings GetSettings(bool forWriting)
        {
            return new NgvSettings();
        }

        /// <summary>A top-level value, or null.</summary>
        public string GetValue(string name)
        {
            return Attribute(m_Root, name);
        }

        /// <summary>A component's value, or null.</summary>
        public string GetValue(string component, string name)
        {
            return Attribute(m_Root == null ? null : m_Root[component], name);
        }

        private static string Attribute(XmlElement elem, string name)
        {
            return (elem != null && elem.HasAttribute(name)) ? elem.GetAttribute(name) : null;
        }

        public void Dispose()
        {
        }
    }
}
