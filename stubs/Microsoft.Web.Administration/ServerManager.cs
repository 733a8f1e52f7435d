// Stand-in for Microsoft.Web.Administration, the API that drives IIS: no package serves it here and IIS is
// a host this machine lacks. It holds only what PelsaVik's configurator calls and keeps the sections in an
// applicationHost.config file in IIS's layout (<location path="site/app"> holding the section elements and
// their attributes) in the current directory: CommitChanges writes what was set, a new ServerManager reads it.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        private const string cApplicationHostFile = "applicationHost.config";

        private Configuration _applicationHost;

        public Configuration GetApplicationHostConfiguration()
        {
            if (_applicationHost == null)
            {
                _applicationHost = new Configuration(File.Exists(cApplicationHostFile) ? XDocument.Load(cApplicationHostFile) : new XDocument(new XElement("configuration")));
            }
            return _applicationHost;
        }

        public void CommitChanges()
        {
            if (_applicationHost != null)
            {
                _applicationHost.Document.Save(cApplicationHostFile);
            }
        }

        public void Dispose()
        {
        }
    }

    public sealed class Configuration
    {
        internal Configuration(XDocument document)
        {
            Document = document;
        }

        internal XDocument Document { get; private set; }

        /// <summary>
        /// The section at sectionPath (e.g. system.webServer/security/authentication/windowsAuthentication) for
        /// locationPath (site/application), added when the file has none yet
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            XElement location = Document.Root.Elements("location").FirstOrDefault(l => (string)l.Attribute("path") == locationPath);
            if (location == null)
            {
                location = new XElement("location", new XAttribute("path", locationPath));
                Document.Root.Add(location);
            }
            XElement element = location;
            foreach (string name in sectionPath.Split('/'))
            {
                XElement child = element.Element(name);
                if (child == null)
                {
                    child = new XElement(name);
                    element.Add(child);
                }
                element = child;
            }
            return new ConfigurationSection(location, element);
        }
    }

    public sealed class ConfigurationSection
    {
        private readonly XElement _location;

        private readonly XElement _element;

        internal ConfigurationSection(XElement location, XElement element)
        {
            _location = location;
            _element = element;
        }

        public object this[string attributeName]
        {
            set
            {
                _element.SetAttributeValue(attributeName, value);
            }
        }

        public OverrideMode OverrideMode
        {
            set
            {
                _location.SetAttributeValue("overrideMode", value);
            }
        }
    }

    public enum OverrideMode
    {
        Allow
    }
}
