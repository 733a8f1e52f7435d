/*
 * Exposes one entry of the contexts collection as typed properties. Each property reads and writes
 * one attribute through the ConfigurationElement indexer, so an attribute missing from the file
 * gives the declared default instead of null. ContextConfigElementCollection keys its entries by
 * Name. ContextColor picks an entry of ContextProperty.GetLoginColors counting from 1, so 1 gives
 * Red at array index 0 and the default 16 gives White at index 15.
 */
using System.Configuration;

namespace PelsaVik.Core.CommonTypes.DatabaseContextConfig
{
    /// <summary>
    /// Login properties of one database context
    /// </summary>
    public class ContextConfigElement : ConfigurationElement
    {
        /// <summary>
        /// Required, and the key ContextConfigElementCollection.GetElementKey returns, so it is
        /// what tells the contexts of ContextsSection.Contexts apart.
        /// </summary>
        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
        public string Name
        {
            get
            {
                return (string)this["name"];
            }
            set
            {
                this["name"] = value;
            }
        }

        /// <summary>
        /// 1-based index into the login colours, 16 is the default colour
        /// </summary>
        [ConfigurationProperty("contextColor", DefaultValue = 16)]
        public int ContextColor
        {
            get
            {
                return (int)this["contextColor"];
            }
            set
            {
                this["contextColor"] = value;
            }
        }

        [ConfigurationProperty("isActiveDirectoryAuthentication", DefaultValue = false)]
        public bool IsActiveDirectoryAuthentication
        {
            get
            {
                return (bool)this["isActiveDirectoryAuthentication"];
            }
            set
            {
                this["isActiveDirectoryAuthentication"] = value;
            }
        }

        [ConfigurationProperty("databaseDescription", DefaultValue = "")]
        public string DatabaseDescription
        {
            get
            {
                return (string)this["databaseDescription"];
            }
            set
            {
                this["databaseDescription"] = value;
            }
        }
    }
}
