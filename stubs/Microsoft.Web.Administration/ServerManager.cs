// Stand-in for IIS's configuration API (Microsoft.Web.Administration), which only Windows has.
// It keeps IIS's own kind of state, an applicationHost.config XML file in the working directory:
// each new ServerManager reads it and CommitChanges writes it. Only what the installer calls is here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ManagedPipelineMode
    {
        Integrated,
        Classic
    }

    public class ServerManager : IDisposable
    {
        private const string ConfigPath = "applicationHost.config";
        private readonly XDocument config;

        public ServerManager()
        {
            config = File.Exists(ConfigPath) ? XDocument.Load(ConfigPath)
                : new XDocument(new XElement("configuration", new XElement("system.applicationHost", new XElement("applicationPools"), new XElement("sites"))));
            XElement host = config.Root.Element("system.applicationHost");
            ApplicationPools = new ApplicationPoolCollection(host.Element("applicationPools"));
            Sites = new SiteCollection(host.Element("sites"));
        }

        public ApplicationPoolCollection ApplicationPools { get; }
        public SiteCollection Sites { get; }

        public void CommitChanges()
        {
            config.Save(ConfigPath);
        }

        /// <summary>
        /// Empty in this stub, so edits never passed to CommitChanges are simply dropped; the real
        /// ServerManager releases the configuration handles it holds.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ApplicationPoolCollection
    {
        private readonly XElement element;

        internal ApplicationPoolCollection(XElement element)
        {
            this.element = element;
        }

        public ApplicationPool Add(string name)
        {
            if (element.Elements("add").Any(x => (string)x.Attribute("name") == name))
            {
                throw new InvalidOperationException("Cannot add duplicate application pool '" + name + "'");
            }
            XElement pool = new XElement("add", new XAttribute("name", name), new XElement("processModel"));
            element.Add(pool);
            return new ApplicationPool(pool);
        }
    }

    public class ApplicationPool
    {
        private readonly XElement element;

        internal ApplicationPool(XElement element)
        {
            this.element = element;
            ProcessModel = new ApplicationPoolProcessModel(element.Element("processModel"));
        }

        /// <summary>
        /// These pool settings are write-only in this stub; in Microsoft.Web.Administration they
        /// can also be read.
        /// </summary>
        public string ManagedRuntimeVersion { set { element.SetAttributeValue("managedRuntimeVersion", value); } }
        public bool Enable32BitAppOnWin64 { set { element.SetAttributeValue("enable32BitAppOnWin64", value); } }
        public ManagedPipelineMode ManagedPipelineMode { set { element.SetAttributeValue("managedPipelineMode", value); } }
        public ApplicationPoolProcessModel ProcessModel { get; }
    }

    public class ApplicationPoolProcessModel
    {
        private readonly XElement element;

        internal ApplicationPoolProcessModel(XElement element)
        {
            this.element = element;
        }

        public TimeSpan IdleTimeout { set { element.SetAttributeValue("idleTimeout", value.ToString()); } }
        public bool LoadUserProfile { set { element.SetAttributeValue("loadUserProfile", value); } }
    }

    public class SiteCollection
    {
        private readonly XElement element;

        internal SiteCollection(XElement element)
        {
            this.element = element;
        }

        /// <summary>
        /// Gives the new site its root application "/", whose virtual directory is physicalPath.
        /// </summary>
        public Site Add(string name, string bindingProtocol, string bindingInformation, string physicalPath)
        {
            if (this[name] != null)
            {
                throw new InvalidOperationException("Cannot add duplicate site '" + name + "'");
            }
            XElement site = new XElement("site", new XAttribute("name", name), new XAttribute("id", element.Elements("site").Count() + 1),
                new XElement("application", new XAttribute("path", "/"),
                    new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath))),
                new XElement("bindings",
                    new XElement("binding", new XAttribute("protocol", bindingProtocol), new XAttribute("bindingInformation", bindingInformation))));
            element.Add(site);
            return new Site(site);
        }

        public Site this[string name]
        {
            get
            {
                XElement site = element.Elements("site").FirstOrDefault(x => (string)x.Attribute("name") == name);
                return site == null ? null : new Site(site);
            }
        }
    }

    public class Site
    {
        private readonly XElement element;

        internal Site(XElement element)
        {
            this.element = element;
        }

        public ApplicationDefaults ApplicationDefaults
        {
            get
            {
                if (element.Element("applicationDefaults") == null)
                {
                    element.Add(new XElement("applicationDefaults"));
                }
                return new ApplicationDefaults(element.Element("applicationDefaults"));
            }
        }

        public IEnumerable<Application> Applications => element.Elements("application").Select(x => new Application(x));
    }

    public class ApplicationDefaults
    {
        private readonly XElement element;

        internal ApplicationDefaults(XElement element)
        {
            this.element = element;
        }

        public string ApplicationPoolName { set { element.SetAttributeValue("applicationPool", value); } }
    }

    public class Application
    {
        private readonly XElement element;

        internal Application(XElement element)
        {
            this.element = element;
        }

        public string ApplicationPoolName { set { element.SetAttributeValue("applicationPool", value); } }
    }
}
