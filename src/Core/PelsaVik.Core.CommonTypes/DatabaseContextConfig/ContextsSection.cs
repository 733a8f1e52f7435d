using System.Configuration;

namespace PelsaVik.Core.CommonTypes.DatabaseContextConfig
{
    /// <summary>
    /// The DatabaseContextProperties section of the service configuration:
    /// the login properties of the database contexts and the login screen settings
    /// </summary>
    public class ContextsSection : ConfigurationSection
    {
        /// <summary>
        /// Database contexts keyed by name
        /// </summary>
        [ConfigurationProperty("contexts")]
        [ConfigurationCollection(typeof(ContextConfigElement))]
        public ContextConfigElementCollection Contexts
        {
            get
            {
                return (ContextConfigElementCollection)this["contexts"];
            }
        }

        /// <summary>
        /// Login screen settings
        /// </summary>
        [ConfigurationProperty("elementConfig")]
        public ElementsConfig ElementConfig
        {
            get
            {
                return (ElementsConfig)this["elementConfig"];
            }
        }

        /// <summary>
        /// Writes the whole section: Mono leaves out the parts read from the file that a save did not change
        /// </summary>
        protected override string SerializeSection(ConfigurationElement parentElement, string name, ConfigurationSaveMode saveMode)
        {
            return base.SerializeSection(parentElement, name, ConfigurationSaveMode.Full);
        }
    }

    /// <summary>
    /// Collection of database contexts keyed by name
    /// </summary>
    public class ContextConfigElementCollection : ConfigurationElementCollection
    {
        public void Add(ContextConfigElement element)
        {
            BaseAdd(element);
        }

        public void Clear()
        {
            BaseClear();
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new ContextConfigElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ContextConfigElement)element).Name;
        }
    }
}
