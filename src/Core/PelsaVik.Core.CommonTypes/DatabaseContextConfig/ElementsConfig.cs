/*
 * Holds the login screen settings read from the elementConfig element of ContextsSection. Each
 * property reads and writes one attribute through the ConfigurationElement indexer. A missing
 * attribute yields the declared default, so the bool getters cast false rather than null and the
 * string getters return an empty string. ContextsSection saves in Full mode, so on save every
 * property, defaults included, is written back as an attribute.
 */
using System.Configuration;

namespace PelsaVik.Core.CommonTypes.DatabaseContextConfig
{
    /// <summary>
    /// Login screen settings
    /// </summary>
    public class ElementsConfig : ConfigurationElement
    {
        /// <summary>
        /// Login message
        /// </summary>
        [ConfigurationProperty("text", DefaultValue = "")]
        public string Text
        {
            get
            {
                return (string)this["text"];
            }
            set
            {
                this["text"] = value;
            }
        }

        [ConfigurationProperty("bold", DefaultValue = false)]
        public bool Bold
        {
            get
            {
                return (bool)this["bold"];
            }
            set
            {
                this["bold"] = value;
            }
        }

        [ConfigurationProperty("showUserCount", DefaultValue = false)]
        public bool ShowUserCount
        {
            get
            {
                return (bool)this["showUserCount"];
            }
            set
            {
                this["showUserCount"] = value;
            }
        }

        [ConfigurationProperty("timeTrackModule", DefaultValue = false)]
        public bool TimeTrackModule
        {
            get
            {
                return (bool)this["timeTrackModule"];
            }
            set
            {
                this["timeTrackModule"] = value;
            }
        }

        /// <summary>
        /// Stored apart from the per-context IsActiveDirectoryAuthentication of
        /// ContextConfigElement, and nothing here links the two, so setting one leaves the other
        /// unchanged.
        /// </summary>
        [ConfigurationProperty("activeDirectoryAuthentication", DefaultValue = false)]
        public bool ActiveDirectoryAuthentication
        {
            get
            {
                return (bool)this["activeDirectoryAuthentication"];
            }
            set
            {
                this["activeDirectoryAuthentication"] = value;
            }
        }

        [ConfigurationProperty("bypassLogin", DefaultValue = false)]
        public bool BypassLogin
        {
            get
            {
                return (bool)this["bypassLogin"];
            }
            set
            {
                this["bypassLogin"] = value;
            }
        }

        [ConfigurationProperty("language", DefaultValue = "")]
        public string Language
        {
            get
            {
                return (string)this["language"];
            }
            set
            {
                this["language"] = value;
            }
        }

        /// <summary>
        /// Database context names in login order, separated by ';'
        /// </summary>
        [ConfigurationProperty("databaseOrder", DefaultValue = "")]
        public string DatabaseOrder
        {
            get
            {
                // The order is kept as one string rather than a collection, so moving a context
                // means rewriting the whole value: with contexts Prod and Test, "Test;Prod" lists
                // Test first.
                return (string)this["databaseOrder"];
            }
            set
            {
                this["databaseOrder"] = value;
            }
        }
    }
}
