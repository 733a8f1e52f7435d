/*
 * Reads and writes the deployment settings of a web-hosted service and its ClickOnce client: SQL
 * Server connection strings and the DatabaseContextProperties section in app.config, a copy of
 * them under an HKLM ConfigurationUtility registry key, WCF and IIS security, and the addresses
 * and signatures in deployment files. The constructor fixes the install root and directory names,
 * and instance methods build file paths from them; static helpers edit sections in memory before a
 * single Save. Contexts move as DatabaseContextConfiguration lists, either merged by name from
 * connection strings and the section or parsed from semicolon-separated registry values. The
 * registry writers delete and recreate the ConfigurationUtility key, so DatabaseOrder is read
 * first and written back.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Security;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using PelsaVik.Core.CommonTypes.DatabaseContextConfig;
using PelsaVik.Core.CommonTypes.Extentions;
using PelsaVik.Core.Util.Configuration.Properties;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Deployment.Internal.CodeSigning;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading;
using System.Web.Configuration;
using Microsoft.Web.Administration;
using System.Security.Principal;
using ConfigArrayIndexes = PelsaVik.Core.Util.Configuration.FilesConfiguration.DatabaseContextConfiguration.ConfigArrayIndexes;

namespace PelsaVik.Core.Util.Configuration
{
    /// <summary>
    /// Derived classes supply saving, path validation and version writing. The shared logic depends
    /// only on the four constructor values, and the constructor also registers the SHA-256
    /// signature support that CheckXmlSignature relies on.
    /// </summary>
    public abstract class ConfiguratorBase
    {
        #region --- Members ---

        /// <summary>
        /// Scheme prefix that GetUrlWithNewHostAndPort uses for every SecurityMode other than
        /// Transport.
        /// </summary>
        public const string cHTTPProtocol = "http://";

        /// <summary>
        /// Scheme prefix used when the security mode is Transport, so switching to transport
        /// security also moves rewritten URLs to HTTPS.
        /// </summary>
        public const string cHTTPSProtocol = "https://";

        public const string cPatternIPAddress = @"([0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3})";

        /// <summary>
        /// A colon followed by one to five digits, so ":99999" matches. Values above cMaxPortValue
        /// pass this pattern and are caught by the separate IsPortExceedsMaximum check.
        /// </summary>
        public const string cPatternIPort = "[:][0-9]{1,5}";

        /// <summary>
        /// Separates the fields of a registry context value and the names in a DatabaseOrder list;
        /// for example, ["Prod", "Test"] is stored as "Prod;Test".
        /// </summary>
        public const char cValueSeparator = ';';

        /// <summary>
        /// Port that GetUrlWithNewHostAndPort uses when the host info has no port and the mode is
        /// not Transport; also the fallback of GetWebSitePort.
        /// </summary>
        public const int cDefaultHttpPortNumber = 80;

        /// <summary>
        /// Port that GetUrlWithNewHostAndPort uses when the host info has no port and the mode is
        /// Transport.
        /// </summary>
        public const int cDefaultHttpsPortNumber = 443;

        /// <summary>
        /// Highest valid TCP port. IsPortExceedsMaximum rejects parsed ports above it, and
        /// GetWebSitePort replaces them with 80.
        /// </summary>
        public const int cMaxPortValue = 65535;

        /// <summary>
        /// IIS site name used when the registry holds no WebSiteDescription or a caller passes no
        /// site name.
        /// </summary>
        public const string cDefaultSiteName = "Default Web Site";

        /// <summary>
        /// Install root with trailing directory separators removed by GetNormailzedPath, so formats
        /// such as "{0}\{1}" insert exactly one separator.
        /// </summary>
        private readonly string _path = string.Empty;

        /// <summary>
        /// Directory of the ClickOnce files under the install root; it also forms the URL path
        /// handed to setup.exe.
        /// </summary>
        private readonly string _clickOnceRootDirectory = string.Empty;

        /// <summary>
        /// Directory of the service web application; its bin\app.config holds the connection
        /// strings and its web.config holds the WCF settings.
        /// </summary>
        private readonly string _serviceDirectory = string.Empty;

        /// <summary>
        /// Registry path below HKLM (32-bit view) under which the Install and ConfigurationUtility
        /// subkeys are read and written.
        /// </summary>
        private readonly string _applicationRegistryRoot = string.Empty;

        /// <summary>
        /// Local name of the element that ReplaceIISAddressInReportConfig searches for.
        /// </summary>
        private const string cNodeReportingServiceSetting = "setting";

        /// <summary>
        /// Serves both as a setting name and as an attribute value that identify the reporting
        /// service address in client settings.
        /// </summary>
        public const string cPLReportingServiceValue = "PelsaVikReportingService";

        /// <summary>
        /// Section paths passed to Configuration.GetSection; each must match the element path
        /// inside system.serviceModel.
        /// </summary>
        private const string cSectionServiceModelBehaviors = "system.serviceModel/behaviors";

        private const string cSectionServiceModelBindings = "system.serviceModel/bindings";

        private const string cSectionServiceModelServices = "system.serviceModel/services";

        private const string cSectionServiceModelServiceHostingEnvironment = "system.serviceModel/serviceHostingEnvironment";

        /// <summary>
        /// applicationSettings section whose settings hold the reporting service URL that the two
        /// reporting methods at the end of the class read and rewrite.
        /// </summary>
        private const string cSectionBOSSPropertiesSettings = "applicationSettings/PelsaVik.Boss.Properties.Settings";

        /// <summary>
        /// Provider name that IsSqlClientConnectionStringSetting requires, compared
        /// case-sensitively, and that every written connection string receives.
        /// </summary>
        private const string cProviderName = "System.Data.SqlClient";

        /// <summary>
        /// Suffix of published ClickOnce files; it is removed before mage runs and appended again
        /// afterwards.
        /// </summary>
        private const string cDeployExtention = ".deploy";

        /// <summary>
        /// Binding name looked up in the ws2007HttpBinding or wsHttpBinding collection of the
        /// service web.config.
        /// </summary>
        private const string cBindingSecureService = "secureServiceBinding";

        #endregion --- Members ---

        #region Method public

        /// <summary>
        /// Save Configuration files
        /// </summary>
        /// <returns>true write process passed, false write file failed</returns>
        public abstract bool SaveConfiguration();

        #endregion --- Properties ---

        #region Method public

        /// <summary>
        /// Check if given path is valid
        /// </summary>
        /// <param name="message">messge has to be written, generates out value</param>
        /// <returns>valid(true) or not(false)</returns>
        public abstract bool IsPathValid(out string message);

        /// <summary> Write Display Version into Registry Software hive </summary>
        /// <param name="guid">Guid that has to be written</param>
        /// <param name="version">Verion to be written</param>
        /// <returns>Opration result</returns>
        public abstract bool WriteDisplayVersion(string guid, string version);

        /// <summary>
        /// Gets the executing assembly version as a directory name
        /// </summary>
        /// <returns>Normalized assembly version string</returns>
        public virtual string GetAssemblyVersionDirectoryPath()
        {
            string versionDirectory = string.Empty;
            Assembly asm = Assembly.GetExecutingAssembly();
            if (asm != null)
            {
                Version ver = asm.GetName().Version;
                versionDirectory = string.Format("{0}_{1}_{2}_{3}", ver.Major.ToString(), ver.Minor.ToString(), ver.Build.ToString(), ver.Revision.ToString());
            }
            return versionDirectory;
        }

        /// <summary>
        /// Configuration directory path
        /// </summary>
        public string ConfigurationDirectoryPath
        {
            get
            {
                return _path;
            }
        }

        /// <summary>
        /// Service directory Name
        /// </summary>
        public string ServiceDirectory
        {
            get
            {
                return _serviceDirectory;
            }
        }

        /// <summary>
        /// ClickOnce directory root
        /// </summary>
        public string ClickOnceRootDirectory
        {
            get
            {
                return _clickOnceRootDirectory;
            }
        }

        /// <summary>
        /// ClickOnce test directory root
        /// </summary>
        public string ClickOnceRootDirectoryTest
        {
            get
            {
                // Sibling directory named after the ClickOnce root plus "_Test", so "clientApp"
                // gives "clientApp_Test". UpdateBootstrapper updates the setup.exe in both
                // directories.
                return _clickOnceRootDirectory + "_Test";
            }
        }

        #endregion --- Properties ---

        #region Constructors

        /// <summary>
        ///Constructor
        /// </summary>
        /// <param name="path">The given path where the configuration IIS sites are resided</param>
        /// <param name="clickOnceRootDirectory">clientApp directory name</param>
        /// <param name="serviceDirectory">service Contianter Directory Name</param>
        /// <param name="applicationRegistryRoot">The applicationRegistryRoot</param>
        protected ConfiguratorBase(string path, string clickOnceRootDirectory, string serviceDirectory, string applicationRegistryRoot)
        {
            // Both directory names are required, and an empty string is rejected with
            // ArgumentNullException just like null. GetNormailzedPath checks the path and throws
            // for null or empty, while applicationRegistryRoot is taken as given.
            if (string.IsNullOrEmpty(clickOnceRootDirectory))
            {
                throw new ArgumentNullException("clickOnceRootDirectory");
            }
            if (string.IsNullOrEmpty(serviceDirectory))
            {
                throw new ArgumentNullException("serviceDirectory");
            }
            _path = GetNormailzedPath(path);
            _clickOnceRootDirectory = clickOnceRootDirectory;
            _serviceDirectory = serviceDirectory;
            _applicationRegistryRoot = applicationRegistryRoot;
            // Registers RSAPKCS1SHA256SignatureDescription under both XML-DSig identifiers for
            // RSA-SHA256, so that SignedXml in CheckXmlSignature can verify manifests signed with
            // sha256RSA. CryptoConfig.AddAlgorithm applies to the whole process, and every new
            // instance repeats the registration.
            CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
            CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), "http://www.w3.org/2000/09/xmldsig#rsa-sha256");
        }

        /// <summary>
        /// Shared precondition of GetNormailzedPath: a null or empty path raises
        /// ArgumentNullException.
        /// </summary>
        private static void ValidatePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path");
            }
        }

        /// <summary>
        /// Normalizes given path to meet requiremnets
        /// Removes directory separator from the end of the path
        /// </summary>
        /// <param name="path">path to be normalzed</param>
        /// <returns>result after normalizing of the path</returns>
        public static string GetNormailzedPath(string path)
        {
            // Removes trailing separators one at a time until the last character is no longer
            // Path.DirectorySeparatorChar, so @"C:\inetpub\site\\" becomes @"C:\inetpub\site".
            // Only the platform separator is removed; a trailing '/' stays.
            ValidatePath(path);
            while (path.LastIndexOf(Path.DirectorySeparatorChar).Equals(path.Length - 1))
            {
                path = path.Substring(0, path.Length - 1);
            }
            return path;
        }

        /// <summary>
        /// Turns a 1-based color number into a 0-based index into the login colors. It returns 15
        /// when no colors exist or the number lies outside 1..count. With 20 colors, 3 gives 2, 20
        /// gives 19, and both 0 and 21 give 15.
        /// </summary>
        public static int GetColorIndex(int colorIndex)
        {
            int colorValue = 15;
            if
            (
                PelsaVik.Core.CommonTypes.DatabaseContextConfig.ContextProperty.GetLoginColors() != null
                &&
                PelsaVik.Core.CommonTypes.DatabaseContextConfig.ContextProperty.GetLoginColors().Any()
                &&
                (colorIndex > 0)
                &&
                (PelsaVik.Core.CommonTypes.DatabaseContextConfig.ContextProperty.GetLoginColors().Count() >= colorIndex)
            )
            {
                colorValue = colorIndex - 1;
            }
            return colorValue;
        }

        /// <summary>
        /// Get connection strings configuration as a list of database context configurations
        /// </summary>
        /// <returns>List that contains all connection strings or an empty list</returns>
        public List<FilesConfiguration.DatabaseContextConfiguration> GetConfigurationList()
        {
            // Reads the service bin\app.config, e.g. @"C:\site\Service\bin\app.config", and
            // returns one entry per usable SQL Server connection string, with color, AD flag and
            // description merged in from the DatabaseContextProperties section. The list is empty
            // when the file check fails.
            List<FilesConfiguration.DatabaseContextConfiguration> clientConfigurationList = new List<FilesConfiguration.DatabaseContextConfiguration>();
            string configFilePath = string.Format(@"{0}\{1}\bin\{2}", ConfigurationDirectoryPath, this._serviceDirectory, "app.config");
            if (FilesConfiguration.CheckConfigurationFile(configFilePath))
            {
                ExeConfigurationFileMap filemap = new ExeConfigurationFileMap();
                filemap.ExeConfigFilename = configFilePath;
                System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(filemap, ConfigurationUserLevel.None);
                if (config != null)
                {
                    // Decrypts the section in memory so the connection strings can be parsed. This
                    // method saves nothing, so the file keeps its protection.
                    if (config.ConnectionStrings.SectionInformation.IsProtected)
                    {
                        config.ConnectionStrings.SectionInformation.UnprotectSection();
                    }
                    // The list is built from the connection strings first; FillContextColor then
                    // only adds details to entries whose names appear in the section.
                    clientConfigurationList = ConfiguratorBase.GetDatabaseContextConfiguration(config);
                    ConfiguratorBase.FillContextColor(clientConfigurationList, config);
                }
            }
            return clientConfigurationList;
        }

        /// <summary>
        /// Parses each connection string that passes IsSqlClientConnectionStringSetting into a
        /// DatabaseContextConfiguration, keeping the order of the collection. A string that
        /// SqlConnectionStringBuilder rejects is skipped rather than failing the whole read, so a
        /// malformed entry drops only itself. The result is an empty list when the section has no
        /// entries.
        /// </summary>
        internal static List<FilesConfiguration.DatabaseContextConfiguration> GetDatabaseContextConfiguration(System.Configuration.Configuration config)
        {
            if (config == null)
            {
                throw new System.ArgumentException("config");
            }
            List<FilesConfiguration.DatabaseContextConfiguration> clientConfigurationList = new List<FilesConfiguration.DatabaseContextConfiguration>();
            if ((config.ConnectionStrings != null) && (config.ConnectionStrings.ConnectionStrings.Count > 0))
            {
                // The capacity is the total count, which is an upper bound, because filtered and
                // malformed entries are not added.
                clientConfigurationList = new List<FilesConfiguration.DatabaseContextConfiguration>(config.ConnectionStrings.ConnectionStrings.Count);
                foreach (System.Configuration.ConnectionStringSettings connection in config.ConnectionStrings.ConnectionStrings)
                {
                    if (IsSqlClientConnectionStringSetting(connection))
                    {
                        System.Data.SqlClient.SqlConnectionStringBuilder connBuilder = null;
                        // An unknown keyword or a bad value makes the builder throw one of these
                        // three exceptions, and the entry is silently left out.
                        try
                        {
                            connBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder(connection.ConnectionString);
                        }
                        catch (KeyNotFoundException)
                        {
                            continue;
                        }
                        catch (FormatException)
                        {
                            continue;
                        }
                        catch (ArgumentException)
                        {
                            continue;
                        }
                        clientConfigurationList.Add(ConfiguratorBase.CreateDatabaseContextConfiguration(connection.Name, connBuilder));
                    }
                }
            }
            return clientConfigurationList;
        }

        /// <summary>
        /// Accepts only entries with a non-empty name and connection string whose provider is
        /// exactly System.Data.SqlClient (case-sensitive) and whose name is not LocalSqlServer in
        /// any casing, the entry that the default .NET machine.config defines.
        /// </summary>
        internal static bool IsSqlClientConnectionStringSetting(System.Configuration.ConnectionStringSettings connection)
        {
            return connection != null && !string.IsNullOrEmpty(connection.Name) && !string.IsNullOrEmpty(connection.ConnectionString) && !string.IsNullOrEmpty(connection.ProviderName) && string.Compare(connection.ProviderName, ConfiguratorBase.cProviderName) == 0 && string.Compare(connection.Name, "localSqlServer", true) != 0;
        }

        /// <summary>
        /// Copies only the server-side parts of a connection string: DataSource, InitialCatalog,
        /// IntegratedSecurity and FailoverPartner. Color, AD authentication and description keep
        /// their defaults here and are filled from the context section later.
        /// GetSqlConnectionStringBuilder performs the reverse mapping.
        /// </summary>
        internal static FilesConfiguration.DatabaseContextConfiguration CreateDatabaseContextConfiguration(string connectionName, System.Data.SqlClient.SqlConnectionStringBuilder connBuilder)
        {
            if (connBuilder == null)
            {
                throw new System.ArgumentException("connBuilder");
            }
            if (string.IsNullOrEmpty(connectionName))
            {
                throw new System.ArgumentException("connectionName");
            }
            return new FilesConfiguration.DatabaseContextConfiguration
            {
                DatabaseContext = connectionName,
                Server = connBuilder.DataSource,
                Database = connBuilder.InitialCatalog,
                IsTrustedConnection = connBuilder.IntegratedSecurity,
                FailoverServer = connBuilder.FailoverPartner
            };
        }

        /// <summary>
        /// Merges section data into configList. An empty list returns before the configuration is
        /// read, and a missing DatabaseContextProperties section, or one without contexts, leaves
        /// the list unchanged.
        /// </summary>
        internal static void FillContextColor(List<FilesConfiguration.DatabaseContextConfiguration> configList, System.Configuration.Configuration config)
        {
            if (configList == null)
            {
                throw new System.ArgumentException("configList");
            }
            if (config == null)
            {
                throw new System.ArgumentException("config");
            }
            if (configList.IsNullOrEmpty())
            {
                return;
            }
            PelsaVik.Core.CommonTypes.DatabaseContextConfig.ContextsSection section = ConfiguratorBase.GetContextsSection(config);
            if (section != null)
            {
                ConfiguratorBase.FillDatabaseContextConfigurationColor(configList, section);
            }
        }

        /// <summary>
        /// Walks the contexts of the section and updates the list entry with the same name,
        /// compared ordinally and ignoring case, so section context "PROD" updates entry "Prod".
        /// Section contexts without a matching entry are ignored, and entries without a matching
        /// context keep their defaults. SingleOrDefault throws InvalidOperationException when two
        /// entries share a name ignoring case.
        /// </summary>
        internal static void FillDatabaseContextConfigurationColor(List<FilesConfiguration.DatabaseContextConfiguration> configList, ContextsSection contextsSection)
        {
            FilesConfiguration.DatabaseContextConfiguration currentConfiguration = null;
            if (contextsSection == null)
            {
                throw new System.ArgumentException("contextsSection");
            }
            if (configList == null)
            {
                throw new System.ArgumentException("configList");
            }
            foreach (PelsaVik.Core.CommonTypes.DatabaseContextConfig.ContextConfigElement context in contextsSection.Contexts)
            {
                currentConfiguration = configList.SingleOrDefault(c => c.DatabaseContext.Equals(context.Name, StringComparison.OrdinalIgnoreCase));
                if (currentConfiguration != null)
                {
                    currentConfiguration.Color = ConfiguratorBase.GetContextColor(context);
                    currentConfiguration.IsActiveDirectoryAuthentication = context.IsActiveDirectoryAuthentication;
                    currentConfiguration.DatabaseDescription = context.DatabaseDescription;
                }
            }
        }


        /// <summary>
        /// Returns the login-screen settings (ElementConfig) of the service app.config. The result
        /// is null when the file check fails or when the DatabaseContextProperties section is
        /// missing or has no contexts.
        /// </summary>
        public PelsaVik.Core.CommonTypes.DatabaseContextConfig.ElementsConfig GetAppElementConfig()
        {
            string configFilePath = string.Format(@"{0}\{1}\bin\{2}", ConfigurationDirectoryPath, this._serviceDirectory, "app.config");
            if (FilesConfiguration.CheckConfigurationFile(configFilePath))
            {
                return GetApplicationElementConfiguration(configFilePath);
            }
            return null;
        }

        /// <summary>
        /// Opens the file as a standalone exe configuration. GetContextsSection requires at least
        /// one context, so a section that holds only element settings still yields null.
        /// </summary>
        private static PelsaVik.Core.CommonTypes.DatabaseContextConfig.ElementsConfig GetApplicationElementConfiguration(string configFilePath)
        {
            ExeConfigurationFileMap filemap = new ExeConfigurationFileMap();
            filemap.ExeConfigFilename = configFilePath;
            System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(filemap, ConfigurationUserLevel.None);
            if (config != null)
            {
                PelsaVik.Core.CommonTypes.DatabaseContextConfig.ContextsSection section = ConfiguratorBase.GetContextsSection(config);
                if (section != null)
                {
                    return section.ElementConfig;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the stored color of a section context and falls back to 16, the same fallback
        /// GetColorFromValues uses for registry values.
        /// </summary>
        private static int GetContextColor(PelsaVik.Core.CommonTypes.DatabaseContextConfig.ContextConfigElement context)
        {
            int colorValue = 16;
            if (context != null)
            {
                colorValue = context.ContextColor;
            }
            return colorValue;
        }

        /// <summary>
        /// Gets URL string by given value and host and port info.
        /// </summary>
        /// <param name="value">The URI value existed.</param>
        /// <param name="hostAndPortInfo">The host and port info.</param>
        /// <param name="securityMode">The security mode detrmines replaced port.</param>
        /// <returns></returns>
        public static string GetUrlWithNewHostAndPort(string value, string hostAndPortInfo, SecurityMode securityMode)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new System.ArgumentException("value");
            }
            if (string.IsNullOrEmpty(hostAndPortInfo))
            {
                throw new ArgumentNullException("hostAndPortInfo");
            }
            if (!Uri.IsWellFormedUriString(value, UriKind.Absolute))
            {
                throw new UriFormatException(value);
            }
            if (IsPortExceedsMaximum(hostAndPortInfo))
            {
                throw new UriFormatException(hostAndPortInfo);
            }
            string protocol = securityMode == SecurityMode.Transport ? ConfiguratorBase.cHTTPSProtocol : ConfiguratorBase.cHTTPProtocol;
            string[] hostAndPorts = hostAndPortInfo.Split(new char[] { ':' });
            int port = securityMode == SecurityMode.Transport ? ConfiguratorBase.cDefaultHttpsPortNumber : ConfiguratorBase.cDefaultHttpPortNumber;
            if (hostAndPorts.Length > 1)
            {
                // TryParse sets port to 0 when the text after ':' is not a number, so "srv:abc"
                // yields port 0 rather than the default. Only the part between the first and
                // second colon is used.
                int.TryParse(hostAndPorts[1], out port);
            }
            // The first UriBuilder only normalizes host and port. Those values are then copied
            // onto a builder parsed from value, so its path, query and fragment survive.
            UriBuilder hostPortInfo = new UriBuilder(protocol, hostAndPorts[0], port);
            UriBuilder newUri = new UriBuilder(value) { Scheme = protocol, Host = hostPortInfo.Host, Port = hostPortInfo.Port };
            return newUri.ToString();
        }

        /// <summary>
        /// True only when the text after the first ':' parses as an int above 65535. "srv:70000"
        /// gives true, while "srv:8080", "srv", "srv:abc" and a number too large for int all give
        /// false.
        /// </summary>
        public static bool IsPortExceedsMaximum(string hostAndPortInfo)
        {
            if (!string.IsNullOrEmpty(hostAndPortInfo))
            {
                string[] hostAndPorts = hostAndPortInfo.Split(new char[] { ':' });
                int port = 0;
                if (hostAndPorts.Length > 1)
                {
                    if (int.TryParse(hostAndPorts[1], out port))
                    {
                        return port > ConfiguratorBase.cMaxPortValue;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Turns the value names of the ConfigurationUtility key into candidate database context
        /// names and drops empty names. A name that starts with "ida" or "owin" (case-sensitive)
        /// passes the first test and is kept; any other name is kept unless it equals one of the
        /// listed setting names, ignoring case. The result is null, not an empty list, when the
        /// array is null or holds only empty names.
        /// AddDatabaseContextConfigurationFromDatabaseContextString later drops any kept name whose
        /// value is not a matching context string.
        /// </summary>
        internal static List<string> GetContextNames(string[] names)
        {
            if (names != null)
            {
                if (names.Any((key) => !string.IsNullOrEmpty(key)))
                {
                    return names.Where((key) => !string.IsNullOrEmpty(key))
                                .Where(k => (k.StartsWith("ida") || k.StartsWith("owin"))
                                    ||
                                     (!string.Equals(k, "Host", StringComparison.InvariantCultureIgnoreCase) &&
                                        !string.Equals(k, "Port", StringComparison.InvariantCultureIgnoreCase) &&
                                        !string.Equals(k, "SecurityMode", StringComparison.InvariantCultureIgnoreCase) &&
                                        !string.Equals(k, "SecurityAlgorithmSuite", StringComparison.InvariantCultureIgnoreCase) &&
                                        !string.Equals(k, "DatabaseOrder", StringComparison.InvariantCultureIgnoreCase) &&
                                        !string.Equals(k, "Language", StringComparison.InvariantCultureIgnoreCase) &&
                                        !string.Equals(k, "ActiveDirectoryAuthentication", StringComparison.InvariantCultureIgnoreCase) &&
                                        !string.Equals(k, "LoginMessage", StringComparison.InvariantCultureIgnoreCase) &&
                                        !string.Equals(k, "LoginMessageBold", StringComparison.InvariantCultureIgnoreCase) &&
                                        !string.Equals(k, "ShowBOSSUserCount", StringComparison.InvariantCultureIgnoreCase) &&
                                        !string.Equals(k, "AuthType", StringComparison.InvariantCultureIgnoreCase) &&
                                        !string.Equals(k, "ida:ClientId", StringComparison.InvariantCultureIgnoreCase) &&
                                        !string.Equals(k, "ida:TenantId", StringComparison.InvariantCultureIgnoreCase) &&
                                        !string.Equals(k, "ida:RedirectUri", StringComparison.InvariantCultureIgnoreCase) &&
                                        !string.Equals(k, "ida:AADInstance", StringComparison.InvariantCultureIgnoreCase) &&
                                        !string.Equals(k, "owin:AutomaticAppStartup", StringComparison.InvariantCultureIgnoreCase) &&
                                        !string.Equals(k, "owin:appStartup", StringComparison.InvariantCultureIgnoreCase) &&
                                        !string.Equals(k, "TimeTrackModule", StringComparison.InvariantCultureIgnoreCase))).ToList();
                }
            }
            return null;
        }

        /// <summary>
        /// Returns "host" or "host:port" built from the Host and Port values; Host "srv01" with
        /// Port "8080" gives "srv01:8080". A non-numeric Port is ignored. The result is null when
        /// the Host value is missing or names has no exact "Host" entry.
        /// </summary>
        public static string GetHostName(Microsoft.Win32.RegistryKey polyOptKey, string[] names)
        {
            ValidateArgumentsForRegistryKeysRead(polyOptKey, names);
            // data first holds the matched value name and is then replaced by the value itself.
            string data = names.SingleOrDefault(k => k == "Host");
            if (!string.IsNullOrEmpty(data))
            {
                object hostname = polyOptKey.GetValue(data);
                if (hostname != null)
                {
                    data = hostname.ToString();
                }
                else
                {
                    return null;
                }
                string portName = names.SingleOrDefault(k => k == "Port");
                if (!string.IsNullOrEmpty(portName))
                {
                    hostname = polyOptKey.GetValue(portName);
                    if (hostname != null)
                    {
                        portName = hostname.ToString();
                        int port = 0;
                        if (int.TryParse(portName, out port))
                        {
                            data = data + ':' + portName;
                        }
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Gets the site name.
        /// </summary>
        /// <returns>The site name or Default Web Site if not saved.</returns>
        public string GetSiteName()
        {
            // Reads WebSiteDescription under {root}\Install. An empty result or any exception
            // yields "Default Web Site".
            string siteName = cDefaultSiteName;
            try
            {
                siteName = RegistryConfiguration.GetStringValueFromInstallHive(string.Format(@"{0}\{1}", _applicationRegistryRoot, "Install"), "WebSiteDescription");
                if (string.IsNullOrEmpty(siteName))
                {
                    siteName = cDefaultSiteName;
                }
            }
            catch
            {
            }
            return siteName;
        }

        /// <summary>
        /// Opens {root}\ConfigurationUtility in the 32-bit HKLM view, writable on request. The
        /// result is null when the subkey does not exist; the caller owns the returned key and
        /// disposes it.
        /// </summary>
        public Microsoft.Win32.RegistryKey GetApplicationConfigurationUtilityRegistryKey(bool writable)
        {
            return Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32)
                   .OpenSubKey(string.Format(@"{0}\{1}", _applicationRegistryRoot, "ConfigurationUtility"), writable);
        }

        /// <summary>
        /// Reads SecurityMode as a number and casts it, matching the integer that
        /// WriteConfiguratinCommonRegistryKeys stores: "1" gives Transport and "2" gives Message. A
        /// missing or non-numeric value gives None, and a number outside the enum is cast
        /// unchanged.
        /// </summary>
        public static SecurityMode GetSecurityMode(Microsoft.Win32.RegistryKey polyOptKey, string[] names)
        {
            ValidateArgumentsForRegistryKeysRead(polyOptKey, names);
            SecurityMode securityMode = SecurityMode.None;
            string securityModeName = names.FirstOrDefault(k => k == "SecurityMode");
            if (!string.IsNullOrEmpty(securityModeName))
            {
                object securityModeObject = polyOptKey.GetValue(securityModeName);
                if (securityModeObject != null)
                {
                    string securityModeString = securityModeObject.ToString();
                    int securityModeNumeric = 0;
                    if (int.TryParse(securityModeString, out securityModeNumeric))
                    {
                        securityMode = (SecurityMode)securityModeNumeric;
                    }
                }
            }
            return securityMode;
        }

        /// <summary>
        /// Returns the suite named by the trimmed SecurityAlgorithmSuite value, which
        /// WriteConfiguratinCommonRegistryKeys stores through ToString. The result is Basic256 when
        /// the name or the value is absent.
        /// </summary>
        public static SecurityAlgorithmSuite GetSecurityAlgorithm(Microsoft.Win32.RegistryKey polyOptKey, string[] names)
        {
            ValidateArgumentsForRegistryKeysRead(polyOptKey, names);
            SecurityAlgorithmSuite algorithmSuite = SecurityAlgorithmSuite.Basic256;
            string algorithmSuiteName = names.FirstOrDefault(k => k == "SecurityAlgorithmSuite");
            if (!string.IsNullOrEmpty(algorithmSuiteName))
            {
                object algorithmSuiteObject = polyOptKey.GetValue(algorithmSuiteName);
                if (algorithmSuiteObject != null)
                {
                    algorithmSuite = FilesConfiguration.GetSecurityAlgorithmSuiteFromString(algorithmSuiteObject.ToString().Trim());
                }
            }
            return algorithmSuite;
        }

        /// <summary>
        /// Returns the ida:ClientId value as text, or null when names lacks that exact,
        /// case-sensitive name or the value is null. The five getters that follow use the same
        /// lookup for their own value names. The registry writers in this class delete the whole
        /// key and never write these ida and owin values, so those values are gone after either
        /// writer runs.
        /// </summary>
        public static string GetClientID(Microsoft.Win32.RegistryKey polyOptKey, string[] names)
        {
            string data = null;
            ValidateArgumentsForRegistryKeysRead(polyOptKey, names);
            string clientIdName = names.SingleOrDefault(k => k == "ida:ClientId");
            if (!string.IsNullOrEmpty(clientIdName))
            {
                object clientIdInfo = polyOptKey.GetValue(clientIdName);
                if (clientIdInfo != null)
                {
                    data = clientIdInfo.ToString();
                }
            }
            return data;
        }

        /// <summary>
        /// Same lookup, for ida:TenantId.
        /// </summary>
        public static string GetTenantID(Microsoft.Win32.RegistryKey polyOptKey, string[] names)
        {
            string data = null;
            ValidateArgumentsForRegistryKeysRead(polyOptKey, names);
            string tenantIdName = names.SingleOrDefault(k => k == "ida:TenantId");
            if (!string.IsNullOrEmpty(tenantIdName))
            {
                object tenantIdInfo = polyOptKey.GetValue(tenantIdName);
                if (tenantIdInfo != null)
                {
                    data = tenantIdInfo.ToString();
                }
            }
            return data;
        }

        /// <summary>
        /// Same lookup, for ida:RedirectUri, returned as the post-back URL.
        /// </summary>
        public static string GetPostBackUrl(Microsoft.Win32.RegistryKey polyOptKey, string[] names)
        {
            string data = null;
            ValidateArgumentsForRegistryKeysRead(polyOptKey, names);
            string postBackUrlName = names.SingleOrDefault(k => k == "ida:RedirectUri");
            if (!string.IsNullOrEmpty(postBackUrlName))
            {
                object postBackUrlInfo = polyOptKey.GetValue(postBackUrlName);
                if (postBackUrlInfo != null)
                {
                    data = postBackUrlInfo.ToString();
                }
            }
            return data;
        }

        /// <summary>
        /// Same lookup, for ida:AADInstance.
        /// </summary>
        public static string GetADInstance(Microsoft.Win32.RegistryKey polyOptKey, string[] names)
        {
            string data = null;
            ValidateArgumentsForRegistryKeysRead(polyOptKey, names);
            string adInstanceName = names.SingleOrDefault(k => k == "ida:AADInstance");
            if (!string.IsNullOrEmpty(adInstanceName))
            {
                object adInstanceInfo = polyOptKey.GetValue(adInstanceName);
                if (adInstanceInfo != null)
                {
                    data = adInstanceInfo.ToString();
                }
            }
            return data;
        }

        /// <summary>
        /// Same lookup, for owin:appStartup.
        /// </summary>
        public static string GetAppStartUp(Microsoft.Win32.RegistryKey polyOptKey, string[] names)
        {
            string data = null;
            ValidateArgumentsForRegistryKeysRead(polyOptKey, names);
            string appStartupName = names.SingleOrDefault(k => k == "owin:appStartup");
            if (!string.IsNullOrEmpty(appStartupName))
            {
                object appStartupInfo = polyOptKey.GetValue(appStartupName);
                if (appStartupInfo != null)
                {
                    data = appStartupInfo.ToString();
                }
            }
            return data;
        }

        /// <summary>
        /// Same lookup, for owin:AutomaticAppStartup.
        /// </summary>
        public static string GetAutomaticAppStartup(Microsoft.Win32.RegistryKey polyOptKey, string[] names)
        {
            string data = null;
            ValidateArgumentsForRegistryKeysRead(polyOptKey, names);
            string automaticAppStartupName = names.SingleOrDefault(k => k == "owin:AutomaticAppStartup");
            if (!string.IsNullOrEmpty(automaticAppStartupName))
            {
                object automaticAppStartupInfo = polyOptKey.GetValue(automaticAppStartupName);
                if (automaticAppStartupInfo != null)
                {
                    data = automaticAppStartupInfo.ToString();
                }
            }
            return data;
        }

        /// <summary>
        /// Returns the numeric AuthType and defaults to ApplicationAuthType.CertificateAuth when
        /// the name or the value is missing.
        /// </summary>
        public static int GetAuthType(Microsoft.Win32.RegistryKey polyOptKey, string[] names)
        {
            ValidateArgumentsForRegistryKeysRead(polyOptKey, names);
            int authTypeValue = (int)ApplicationAuthType.CertificateAuth;
            string authTypeName = names.FirstOrDefault(k => k == "AuthType");
            if (!string.IsNullOrEmpty(authTypeName))
            {
                object authTypeInfo = polyOptKey.GetValue(authTypeName);
                if (authTypeInfo != null)
                {
                    // TryParse leaves 0 in authTypeValue on failure, so text such as "abc"
                    // restores the default explicitly.
                    if (!int.TryParse(authTypeInfo.ToString().Trim(), out authTypeValue))
                    {
                        authTypeValue = (int)ApplicationAuthType.CertificateAuth;
                    }
                }
            }
            return authTypeValue;
        }

        /// <summary>
        /// Builds the login-screen settings from the registry and reads each value only when its
        /// exact name is present. Booleans go through bool.Parse, which accepts "True" or "False"
        /// in any case, the strings RegistryKey.SetValue stores for bool objects; any other text
        /// throws FormatException. Names that are absent leave the ElementsConfig defaults in
        /// place.
        /// </summary>
        public static PelsaVik.Core.CommonTypes.DatabaseContextConfig.ElementsConfig GetConfigurationElement(Microsoft.Win32.RegistryKey polyOptKey, string[] names)
        {
            ValidateArgumentsForRegistryKeysRead(polyOptKey, names);
            PelsaVik.Core.CommonTypes.DatabaseContextConfig.ElementsConfig elementConfig = new ElementsConfig();
            object data = null;
            if (!string.IsNullOrEmpty(names.FirstOrDefault(k => k == "LoginMessage")))
            {
                data = polyOptKey.GetValue("LoginMessage");
                if (data != null)
                {
                    // Text, Language and DatabaseOrder are trimmed, so surrounding spaces that
                    // were saved earlier are lost on read.
                    elementConfig.Text = data.ToString().Trim();
                }
            }
            if (!string.IsNullOrEmpty(names.FirstOrDefault(k => k == "LoginMessageBold")))
            {
                data = polyOptKey.GetValue("LoginMessageBold");
                if (data != null)
                {
                    elementConfig.Bold = bool.Parse(data.ToString().Trim());
                }
            }

            if (!string.IsNullOrEmpty(names.FirstOrDefault(k => k == "ShowBOSSUserCount")))
            {
                data = polyOptKey.GetValue("ShowBOSSUserCount");
                if (data != null)
                {
                    elementConfig.ShowUserCount = bool.Parse(data.ToString().Trim());
                }
            }

            if (!string.IsNullOrEmpty(names.FirstOrDefault(k => k == "TimeTrackModule")))
            {
                data = polyOptKey.GetValue("TimeTrackModule");
                if (data != null)
                {
                    elementConfig.TimeTrackModule = bool.Parse(data.ToString().Trim());
                }
            }

            if (!string.IsNullOrEmpty(names.FirstOrDefault(k => k == "ActiveDirectoryAuthentication")))
            {
                data = polyOptKey.GetValue("ActiveDirectoryAuthentication");
                if (data != null)
                {
                    elementConfig.ActiveDirectoryAuthentication = bool.Parse(data.ToString().Trim());
                }
            }

            if (!string.IsNullOrEmpty(names.FirstOrDefault(k => k == "BypassLogin")))
            {
                data = polyOptKey.GetValue("BypassLogin");
                if (data != null)
                {
                    elementConfig.BypassLogin = bool.Parse(data.ToString().Trim());
                }
            }

            if (!string.IsNullOrEmpty(names.FirstOrDefault(k => k == "Language")))
            {
                data = polyOptKey.GetValue("Language");
                if (data != null)
                {
                    elementConfig.Language = data.ToString().Trim();
                }
            }

            if (!string.IsNullOrEmpty(names.FirstOrDefault(k => k == "DatabaseOrder")))
            {
                data = polyOptKey.GetValue("DatabaseOrder");
                if (data != null)
                {
                    elementConfig.DatabaseOrder = data.ToString().Trim();
                }
            }
            return elementConfig;
        }

        /// <summary>
        /// names is checked before the key, so when both are null the exception names "names".
        /// </summary>
        private static void ValidateArgumentsForRegistryKeysRead(Microsoft.Win32.RegistryKey polyOptKey, string[] names)
        {
            if (names == null)
            {
                throw new ArgumentException("names");
            }
            if (polyOptKey == null)
            {
                throw new ArgumentException("polyOptKey");
            }
        }

        /// <summary>
        /// Builds one context per registry value whose name GetContextNames keeps and whose value
        /// parses as a context string. The result is null when there are no candidate names, and an
        /// empty list when there are candidates but none of their values parse.
        /// </summary>
        public static List<FilesConfiguration.DatabaseContextConfiguration> CreateConfigurationFromDatabaseContext(Microsoft.Win32.RegistryKey polyOptKey)
        {
            if (polyOptKey == null)
            {
                throw new System.ArgumentException("polyOptKey");
            }
            List<FilesConfiguration.DatabaseContextConfiguration> configuration = null;
            List<string> names = ConfiguratorBase.GetContextNames(polyOptKey.GetValueNames());
            if (!names.IsNullOrEmpty())
            {
                configuration = new List<FilesConfiguration.DatabaseContextConfiguration>(names.Count);
                foreach (string key in names)
                {
                    ConfiguratorBase.AddDatabaseContextConfigurationFromDatabaseContextString(configuration, polyOptKey.GetValue(key, string.Empty).ToString(), key);
                }
            }
            return configuration;
        }

        /// <summary>
        /// Parses a semicolon-separated context string. It appends an entry only when the string
        /// reaches at least the ConfigArrayIndexes.Color field and its DatabaseContext field equals
        /// the registry name exactly (case-sensitive); otherwise the value is skipped without
        /// error. The trailing fields for failover server, AD authentication and description are
        /// optional and become empty or false when missing. The values that
        /// SetValuesFromConfiguratinElement writes under the context names come back through here.
        /// </summary>
        internal static void AddDatabaseContextConfigurationFromDatabaseContextString(List<FilesConfiguration.DatabaseContextConfiguration> configuration, string value, string context)
        {
            if (configuration == null)
            {
                throw new System.ArgumentException("configuration");
            }
            if (string.IsNullOrEmpty(context))
            {
                throw new System.ArgumentException("context");
            }
            if (string.IsNullOrEmpty(value))
            {
                // Null becomes empty so that Split can run; the resulting single empty field then
                // faces the same length and name checks.
                value = string.Empty;
            }
            string[] values = value.Split(ConfiguratorBase.cValueSeparator);
            if (!ConfiguratorBase.IsValueArrayValid(values) || string.Compare(values[(int)ConfigArrayIndexes.DatabaseContext], context, false) != 0)
            {
                return;
            }
            configuration.Add
            (
                new FilesConfiguration.DatabaseContextConfiguration
                {
                    DatabaseContext = values[(int)ConfigArrayIndexes.DatabaseContext],
                    Server = values[(int)ConfigArrayIndexes.Server],
                    Database = values[(int)ConfigArrayIndexes.Database],
                    Color = ConfiguratorBase.GetColorFromValues(values),
                    IsTrustedConnection = ConfiguratorBase.GetTrustedConnectionFromValues(values),
                    FailoverServer = values.Length > (int)ConfigArrayIndexes.FailoverServer ? values[(int)ConfigArrayIndexes.FailoverServer] : string.Empty,
                    IsActiveDirectoryAuthentication = ConfiguratorBase.GetActiveDirectoryAuthentication(values),
                    DatabaseDescription = ConfiguratorBase.GetDatabaseDescription(values)
                }
            );
        }

        /// <summary>
        /// The description is the optional field at ConfigArrayIndexes.DatabaseDescription; a
        /// shorter array gives an empty string.
        /// </summary>
        private static string GetDatabaseDescription(string[] values)
        {
            string databaseDescription = string.Empty;
            if (ConfiguratorBase.IsValueArrayValid(values))
            {
                if (values.Length > (int)ConfigArrayIndexes.DatabaseDescription)
                {
                    databaseDescription = values[(int)ConfigArrayIndexes.DatabaseDescription];
                }
            }
            return databaseDescription;
        }

        /// <summary>
        /// Minimum shape of a context string: the Color field must exist, so an array whose length
        /// equals the Color index is too short.
        /// </summary>
        internal static bool IsValueArrayValid(string[] values)
        {
            return (values != null) && values.Any() && (values.Length > (int)ConfigArrayIndexes.Color);
        }

        /// <summary>
        /// Optional flag. bool.TryParse leaves false for missing or unparsable text such as "yes".
        /// </summary>
        private static bool GetActiveDirectoryAuthentication(string[] values)
        {
            bool isActiveDirectoryAuthentication = false;
            if (ConfiguratorBase.IsValueArrayValid(values))
            {
                if (values.Length > (int)ConfigArrayIndexes.IsActiveDirectoryAuthentication)
                {
                    bool.TryParse(values[(int)ConfigArrayIndexes.IsActiveDirectoryAuthentication], out isActiveDirectoryAuthentication);
                }
            }
            return isActiveDirectoryAuthentication;
        }

        /// <summary>
        /// Same rule for the integrated-security flag: only the text "True" or "False", in any
        /// case, is read, and anything else gives false.
        /// </summary>
        private static bool GetTrustedConnectionFromValues(string[] values)
        {
            bool isTrustedConnection = false;
            if (ConfiguratorBase.IsValueArrayValid(values))
            {
                if (values.Length > (int)ConfigArrayIndexes.IsTrustedConnection)
                {
                    bool.TryParse(values[(int)ConfigArrayIndexes.IsTrustedConnection], out isTrustedConnection);
                }
            }
            return isTrustedConnection;
        }

        /// <summary>
        /// Reads the Color field as a 1-based color number. Non-numeric text, or a number above the
        /// count of login colors, gives 16. With 20 login colors, "5" stays 5 and "20" stays 20,
        /// while "21" and "red" give 16; "-3" stays -3 because only the upper bound is checked.
        /// </summary>
        private static int GetColorFromValues(string[] values)
        {
            int colorValue = 16;
            if (ConfiguratorBase.IsValueArrayValid(values))
            {
                if (int.TryParse(values[(int)ConfigArrayIndexes.Color], out colorValue))
                {
                    if (colorValue > PelsaVik.Core.CommonTypes.DatabaseContextConfig.ContextProperty.GetLoginColors().Length)
                    {
                        colorValue = 16;
                    }
                }
                else
                {
                    return 16;
                }
            }
            return colorValue;
        }

        /// <summary>
        /// Reads the WebSitePort value from {root}\Install in the 32-bit HKLM view. A missing key
        /// or value keeps 80, and a number above 65535 is replaced by 80. Any exception, such as
        /// int.Parse failing on "abc", is swallowed, so the result is then still 80.
        /// </summary>
        public int GetWebSitePort()
        {
            int defaultWebSitePort = ConfiguratorBase.cDefaultHttpPortNumber;
            try
            {
                using (Microsoft.Win32.RegistryKey localKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                {
                    if (localKey != null)
                    {
                        using (Microsoft.Win32.RegistryKey subKey = localKey.OpenSubKey(string.Format(@"{0}\{1}", _applicationRegistryRoot, "Install")))
                        {
                            if (subKey != null)
                            {
                                string[] subKeyNames = subKey.GetValueNames();
                                if ((subKeyNames != null) && (subKeyNames.Any()))
                                {
                                    string keyWebSitePort = subKeyNames.SingleOrDefault(k => k == "WebSitePort");
                                    if (!string.IsNullOrEmpty(keyWebSitePort))
                                    {
                                        defaultWebSitePort = int.Parse(subKey.GetValue(keyWebSitePort).ToString());
                                        if (defaultWebSitePort > ConfiguratorBase.cMaxPortValue)
                                        {
                                            defaultWebSitePort = ConfiguratorBase.cDefaultHttpPortNumber;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return defaultWebSitePort;
        }

        /// <summary>
        /// Stores the list as one DatabaseOrder string value, e.g. ["Prod", "Test"] as "Prod;Test",
        /// after making sure the ConfigurationUtility key exists. A null or empty list returns
        /// false and writes nothing. Otherwise the result is true, even when the key could not be
        /// opened for writing.
        /// </summary>
        public bool WriteDatabaseDescriptionOrderKey(List<string> configuration)
        {
            if (!configuration.IsNullOrEmpty())
            {
                // Removes any DatabaseOrder subkey tree; the value of the same name is simply
                // overwritten by SetValue below.
                this.DeleteDatabaseDescriptionOrderKey();
                this.CreateConfigurationUtilityRootKey("ConfigurationUtility");
                using (Microsoft.Win32.RegistryKey polyOptKeyApplicationConfigurationUtility = GetApplicationConfigurationUtilityRegistryKey(true))
                {
                    if (polyOptKeyApplicationConfigurationUtility.IsNotNull())
                    {
                        polyOptKeyApplicationConfigurationUtility.SetValue("DatabaseOrder", string.Join(ConfiguratorBase.cValueSeparator.ToString(), configuration));
                    }
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes a DatabaseOrder subkey under ConfigurationUtility. Missing keys at any level
        /// cause no error, because null keys are skipped and throwOnMissingSubKey is false.
        /// </summary>
        private void DeleteDatabaseDescriptionOrderKey()
        {
            using (Microsoft.Win32.RegistryKey polyOptKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
            {
                if (polyOptKey.IsNotNull())
                {
                    using (Microsoft.Win32.RegistryKey applicationRootKey = polyOptKey.OpenSubKey(this._applicationRegistryRoot, true))
                    {
                        if (applicationRootKey.IsNotNull())
                        {
                            using (Microsoft.Win32.RegistryKey polyOptKeyApplicationConfigurationUtility = applicationRootKey.OpenSubKey("ConfigurationUtility", true))
                            {
                                if (polyOptKeyApplicationConfigurationUtility.IsNotNull())
                                {
                                    polyOptKeyApplicationConfigurationUtility.DeleteSubKeyTree("DatabaseOrder", false);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads DatabaseOrder back as a list, so "Prod;Test" gives ["Prod", "Test"]. The result is
        /// null when any key level, the value or its text is missing. The subkeys are opened
        /// writable, so even this read needs write access to the registry keys.
        /// </summary>
        public List<string> ReadDatabaseDescriptionOrderKey()
        {
            using (Microsoft.Win32.RegistryKey polyOptKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
            {
                if (polyOptKey.IsNotNull())
                {
                    using (Microsoft.Win32.RegistryKey applicationRootKey = polyOptKey.OpenSubKey(this._applicationRegistryRoot, true))
                    {
                        if (applicationRootKey.IsNotNull())
                        {
                            using (Microsoft.Win32.RegistryKey polyOptKeyApplicationConfigurationUtility = applicationRootKey.OpenSubKey("ConfigurationUtility", true))
                            {
                                if (polyOptKeyApplicationConfigurationUtility.IsNotNull())
                                {
                                    string[] names = polyOptKeyApplicationConfigurationUtility.GetValueNames();
                                    if (names.Length != 0)
                                    {
                                        if (names.Any(key => key == "DatabaseOrder"))
                                        {
                                            string databaseOrder = polyOptKeyApplicationConfigurationUtility.GetValue("DatabaseOrder").ToString();
                                            if (!databaseOrder.IsNullOrEmpty())
                                            {
                                                return databaseOrder.Split(cValueSeparator).ToList();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Rewrites the ConfigurationUtility key from scratch with host, port, security mode,
        /// algorithm suite, login settings and one value per context. portRegex splits iis:
        /// "srv01:8080" with a pattern matching ":8080" gives port 8080 and host "srv01". The
        /// result is false when the key cannot be opened after it was recreated.
        /// </summary>
        public bool WriteConfiguratinCommonRegistryKeys(List<FilesConfiguration.DatabaseContextConfiguration> configuration, string iis, SecurityMode securityMode, SecurityAlgorithmSuite algorithmSuite,
                                                        PelsaVik.Core.CommonTypes.DatabaseContextConfig.ElementsConfig configElement, Regex portRegex)
        {
            if (string.IsNullOrEmpty(iis))
            {
                throw new System.ArgumentException("iis");
            }
            if (portRegex == null)
            {
                throw new System.ArgumentException("portRegex");
            }
            // A string with no port match is rejected before any registry change is made.
            if (!portRegex.IsMatch(iis))
            {
                throw new System.ArgumentException("iis");
            }
            if (algorithmSuite == null)
            {
                throw new ArgumentNullException("algorithmSuite");
            }
            Match portFound = portRegex.Match(iis);
            // The match includes the colon, e.g. ":8080". Removing the colon leaves the digits for
            // int.Parse, which throws if the pattern matched anything else.
            int portActual = int.Parse(portFound.Value.Replace(":", string.Empty));
            // Removes every occurrence of the matched port text from iis, which leaves the host.
            string hostActual = iis.Replace(portFound.Value, string.Empty);
            // DatabaseOrder must be read before the key is deleted, or the saved order is lost. A
            // null order makes WriteDatabaseDescriptionOrderKey write nothing.
            List<string> databaseOrder = this.ReadDatabaseDescriptionOrderKey();
            this.DeleteConfigurationUtilityRootKey();
            this.CreateConfigurationUtilityRootKey("ConfigurationUtility");
            this.WriteDatabaseDescriptionOrderKey(databaseOrder);
            using (Microsoft.Win32.RegistryKey polyOptKeyApplicationConfigurationUtility = this.GetApplicationConfigurationUtilityRegistryKey(true))
            {
                if (polyOptKeyApplicationConfigurationUtility.IsNotNull())
                {
                    polyOptKeyApplicationConfigurationUtility.SetValue("Host", hostActual);
                    polyOptKeyApplicationConfigurationUtility.SetValue("Port", portActual.ToString());
                    // Stored as an int, which RegistryKey writes as a DWORD; GetSecurityMode
                    // parses it back from its text.
                    polyOptKeyApplicationConfigurationUtility.SetValue("SecurityMode", (int)securityMode);
                    polyOptKeyApplicationConfigurationUtility.SetValue("SecurityAlgorithmSuite", algorithmSuite.ToString());
                    SetValuesFromConfiguratinElement(configuration, configElement, polyOptKeyApplicationConfigurationUtility);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Passes null, so no SecurityMode value is written. The key is deleted first, so
        /// afterwards it holds no SecurityMode, Host, Port or suite values.
        /// </summary>
        public bool WriteConfiguratinElementToRegistry(List<FilesConfiguration.DatabaseContextConfiguration> configuration, PelsaVik.Core.CommonTypes.DatabaseContextConfig.ElementsConfig configElement)
        {
            return WriteConfiguratinElementToRegistry(configuration, configElement, null);
        }

        /// <summary>
        /// Recreates the ConfigurationUtility key from configElement and configuration and takes
        /// the order from configElement.DatabaseOrder, which must not be null because it is split
        /// directly. Host, Port and SecurityAlgorithmSuite are not written, so the delete removes
        /// their earlier values. SecurityMode is written only when a value is passed.
        /// </summary>
        protected bool WriteConfiguratinElementToRegistry(List<FilesConfiguration.DatabaseContextConfiguration> configuration, PelsaVik.Core.CommonTypes.DatabaseContextConfig.ElementsConfig configElement,
                                                            SecurityMode? securityMode)
        {
            if (configuration == null)
            {
                throw new System.ArgumentException("configuration");
            }
            if (configElement == null)
            {
                throw new System.ArgumentException("configElement");
            }
            this.DeleteConfigurationUtilityRootKey();
            this.CreateConfigurationUtilityRootKey("ConfigurationUtility");
            this.WriteDatabaseDescriptionOrderKey((configElement.DatabaseOrder.Split(ConfiguratorBase.cValueSeparator).ToList()));
            using (Microsoft.Win32.RegistryKey polyOptKeyApplicationConfigurationUtility = this.GetApplicationConfigurationUtilityRegistryKey(true))
            {
                ConfiguratorBase.SetValuesFromConfiguratinElement(configuration, configElement, polyOptKeyApplicationConfigurationUtility);
                if (securityMode != null)
                {
                    polyOptKeyApplicationConfigurationUtility.SetValue("SecurityMode", (int)securityMode);
                }
                return true;
            }
        }

        /// <summary>
        /// Writes the login settings, then one value per non-null context under its DatabaseContext
        /// name, e.g. value name "Prod" holding item.ToString(). Context names share the key with
        /// the setting names, which is why GetContextNames filters the setting names out on read.
        /// Booleans become the strings "True" and "False". Text and Language must not be null,
        /// since RegistryKey.SetValue rejects null. DatabaseOrder is not written here.
        /// </summary>
        private static void SetValuesFromConfiguratinElement(List<FilesConfiguration.DatabaseContextConfiguration> configuration, ElementsConfig configElement,
                                                             Microsoft.Win32.RegistryKey polyOptKey)
        {
            if (configElement != null)
            {
                polyOptKey.SetValue("LoginMessage", configElement.Text);
                polyOptKey.SetValue("LoginMessageBold", configElement.Bold);
                polyOptKey.SetValue("ShowBOSSUserCount", configElement.ShowUserCount);
                polyOptKey.SetValue("TimeTrackModule", configElement.TimeTrackModule);
                polyOptKey.SetValue("ActiveDirectoryAuthentication", configElement.ActiveDirectoryAuthentication);
                polyOptKey.SetValue("BypassLogin", configElement.BypassLogin);
                polyOptKey.SetValue("Language", configElement.Language);
            }
            foreach (FilesConfiguration.DatabaseContextConfiguration item in configuration)
            {
                if (item != null)
                {
                    polyOptKey.SetValue(item.DatabaseContext, item.ToString());
                }
            }
        }

        /// <summary>
        /// Removes ConfigurationUtility with all its values and subkeys, and does nothing when the
        /// application key or the subkey is missing.
        /// </summary>
        private void DeleteConfigurationUtilityRootKey()
        {
            using (Microsoft.Win32.RegistryKey polyOptKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
            {
                if (polyOptKey != null)
                {
                    using (Microsoft.Win32.RegistryKey applicationRootKey = polyOptKey.OpenSubKey(this._applicationRegistryRoot, true))
                    {
                        if (applicationRootKey != null)
                        {
                            applicationRootKey.DeleteSubKeyTree("ConfigurationUtility", false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Makes sure {root}\subKeyName exists and leaves an existing subkey untouched. When the
        /// application root key itself is missing, CreateSubKey builds the whole path, ending in
        /// ConfigurationUtility, in one call; every caller in this class passes that same name.
        /// </summary>
        private void CreateConfigurationUtilityRootKey(string subKeyName)
        {
            using (RegistryKey polyOptKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                if (polyOptKey != null)
                {
                    using (RegistryKey applicationRootKey = polyOptKey.OpenSubKey(this._applicationRegistryRoot, true))
                    {
                        if (applicationRootKey == null)
                        {
                            polyOptKey.CreateSubKey(string.Format(@"{0}\{1}", this._applicationRegistryRoot, "ConfigurationUtility"));
                        }
                        else
                        {
                            if (applicationRootKey != null)
                            {
                                if (!applicationRootKey.GetSubKeyNames().Any((s) => s == subKeyName))
                                {
                                    applicationRootKey.CreateSubKey(subKeyName);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the current security mode of secureServiceBinding in the ws2007HttpBinding section
        /// of the service web.config. Message and Basic256 are returned when the file, section or
        /// binding is missing. The suite is read only when the mode is Message; otherwise it stays
        /// Basic256.
        /// </summary>
        public SecurityMode GetWCFServiceSecurityMode(out SecurityAlgorithmSuite algorithmSuite)
        {
            algorithmSuite = SecurityAlgorithmSuite.Basic256;
            SecurityMode securityMode = SecurityMode.Message;
            string configFile = Path.Combine(Path.Combine(this.ConfigurationDirectoryPath, this._serviceDirectory), "web.config");
            if (FilesConfiguration.CheckConfigurationFile(configFile))
            {
                // WebConfigurationManager resolves the file by virtual path "/{service}" within
                // the IIS site named by GetSiteName, not by the physical path checked above.
                System.Configuration.Configuration webConfig = WebConfigurationManager.OpenWebConfiguration(Path.AltDirectorySeparatorChar + this._serviceDirectory, GetSiteName());
                if (webConfig != null)
                {
                    BindingsSection bindingSection = webConfig.GetSection(ConfiguratorBase.cSectionServiceModelBindings) as BindingsSection;
                    if (bindingSection != null && bindingSection.WS2007HttpBinding != null && bindingSection.WS2007HttpBinding.Bindings != null && bindingSection.WS2007HttpBinding.Bindings.Count > 0)
                    {
                        WS2007HttpBindingElement bindingElement = bindingSection.WS2007HttpBinding.Bindings[ConfiguratorBase.cBindingSecureService];
                        if (bindingElement != null)
                        {
                            securityMode = bindingElement.Security.Mode;
                            if (securityMode == SecurityMode.Message)
                            {
                                algorithmSuite = bindingElement.Security.Message.AlgorithmSuite;
                            }
                        }
                    }
                }
            }
            return securityMode;
        }

        /// <summary>
        /// Writes the context list into up to two app.config files and returns how many steps
        /// succeeded, from 0 to 3. With a reporting directory, that directory's app.config receives
        /// the connection strings and contexts, element settings untouched, and only then is its
        /// IIS authentication set; together these count as one step. The service app.config is
        /// saved with element settings, then reopened, and its contexts are rewritten and saved
        /// again without element settings; each of these saves counts as one step.
        /// </summary>
        public int UpdateServiceConfiguration(List<FilesConfiguration.DatabaseContextConfiguration> configuration, PelsaVik.Core.CommonTypes.DatabaseContextConfig.ElementsConfig configElement, string reportingServerDirectory)
        {
            int noOfChanges = 0;
            string configFilePath = string.Empty;
            if (!string.IsNullOrEmpty(reportingServerDirectory))
            {
                configFilePath = string.Format(@"{0}\{1}\bin\{2}", this.ConfigurationDirectoryPath, reportingServerDirectory, "app.config");
                // && short-circuits, so IIS authentication for the reporting app changes only
                // after its app.config was saved.
                if
                (
                    ConfiguratorBase.SaveConnectionStrings
                    (
                        configFilePath
                        ,
                        configuration
                        ,
                        null
                    )
                    && SetReportsAuthenticationMode(configElement, reportingServerDirectory)
                )
                {
                    noOfChanges++;
                }
            }
            configFilePath = string.Format(@"{0}\{1}\bin\{2}", this.ConfigurationDirectoryPath, this._serviceDirectory, "app.config");
            if
            (
                ConfiguratorBase.SaveConnectionStrings
                (
                    configFilePath
                    ,
                    configuration
                    ,
                    configElement
                )
            )
            {
                noOfChanges++;
            }
            // Reopening after the save reads the file as it was just written; a missing file
            // leaves the count unchanged.
            System.Configuration.Configuration config = GetMappedExeConfiguration(configFilePath);
            if (config != null)
            {
                FillDatabaseContextConfigurationIntoContextSection(config, configuration, null);
                config.Save(ConfigurationSaveMode.Modified, false);
                noOfChanges++;
            }
            return noOfChanges;
        }

        /// <summary>
        /// Replaces the contexts in the DatabaseContextProperties section of an opened
        /// configuration. GetContextsSection returns null for a section with no contexts, so such a
        /// section is left unchanged rather than filled.
        /// </summary>
        internal static void FillDatabaseContextConfigurationIntoContextSection(System.Configuration.Configuration config, List<FilesConfiguration.DatabaseContextConfiguration> configuration, PelsaVik.Core.CommonTypes.DatabaseContextConfig.ElementsConfig elementConfig)
        {
            if (config == null)
            {
                throw new System.ArgumentException("config");
            }
            PelsaVik.Core.CommonTypes.DatabaseContextConfig.ContextsSection section = ConfiguratorBase.GetContextsSection(config);
            if (section != null)
            {
                ConfiguratorBase.FillDatabaseContextConfigurationIntoContextSection(section, configuration, elementConfig);
            }
        }

        /// <summary>
        /// Returns the DatabaseContextProperties section only when it exists and holds at least one
        /// context. A protected section is decrypted in memory so its values can be read; if the
        /// configuration is saved afterwards, the section is written without protection.
        /// </summary>
        private static PelsaVik.Core.CommonTypes.DatabaseContextConfig.ContextsSection GetContextsSection(System.Configuration.Configuration config)
        {
            if (config == null)
            {
                throw new System.ArgumentException("config");
            }
            PelsaVik.Core.CommonTypes.DatabaseContextConfig.ContextsSection section = config.GetSection("DatabaseContextProperties") as PelsaVik.Core.CommonTypes.DatabaseContextConfig.ContextsSection;
            if (section != null && section.Contexts.Count > 0)
            {
                if (section.SectionInformation.IsProtected)
                {
                    section.SectionInformation.UnprotectSection();
                }
                return section;
            }
            return null;
        }

        /// <summary>
        /// Clears all contexts, then adds one per item with trimmed name, color, AD flag and
        /// description, so a null list leaves the section empty. Element settings are copied when
        /// given. BypassLogin is stored only together with AD authentication, so AD false with
        /// bypass true saves bypass false. A blank DatabaseOrder is rebuilt from the trimmed
        /// context names: items "Prod " and "Test" give "Prod;Test", and a null list gives an empty
        /// string.
        /// </summary>
        internal static void FillDatabaseContextConfigurationIntoContextSection(ContextsSection contextsSection, List<FilesConfiguration.DatabaseContextConfiguration> configuration, PelsaVik.Core.CommonTypes.DatabaseContextConfig.ElementsConfig elementConfig)
        {
            if (contextsSection == null)
            {
                throw new System.ArgumentException("contextsSection");
            }
            contextsSection.Contexts.Clear();
            if (configuration != null)
            {
                foreach (FilesConfiguration.DatabaseContextConfiguration item in configuration)
                {
                    contextsSection.Contexts.Add(new PelsaVik.Core.CommonTypes.DatabaseContextConfig.ContextConfigElement
                    {
                        Name = item.DatabaseContext.Trim(),
                        ContextColor = item.Color,
                        IsActiveDirectoryAuthentication = item.IsActiveDirectoryAuthentication,
                        DatabaseDescription = item.DatabaseDescription
                    }
                    );
                }
            }
            if (elementConfig != null)
            {
                contextsSection.ElementConfig.Text = elementConfig.Text;
                contextsSection.ElementConfig.Bold = elementConfig.Bold;
                contextsSection.ElementConfig.ShowUserCount = elementConfig.ShowUserCount;
                contextsSection.ElementConfig.TimeTrackModule = elementConfig.TimeTrackModule;
                contextsSection.ElementConfig.ActiveDirectoryAuthentication = elementConfig.ActiveDirectoryAuthentication;
                contextsSection.ElementConfig.BypassLogin = elementConfig.ActiveDirectoryAuthentication && elementConfig.BypassLogin;
                contextsSection.ElementConfig.Language = elementConfig.Language;
                contextsSection.ElementConfig.DatabaseOrder = !string.IsNullOrWhiteSpace(elementConfig.DatabaseOrder) ? elementConfig.DatabaseOrder : (string.Join(ConfiguratorBase.cValueSeparator.ToString(),
                                                                                                                        (configuration?.Select(s => s.DatabaseContext.Trim())) ?? new List<string>(0)));
            }
        }

        /// <summary>
        /// Opens the file as an exe configuration, or returns null when
        /// FilesConfiguration.CheckConfigurationFile rejects it. For an empty path, the
        /// ArgumentException message is the path text itself.
        /// </summary>
        private static System.Configuration.Configuration GetMappedExeConfiguration(string configFilePath)
        {
            if (string.IsNullOrEmpty(configFilePath))
            {
                throw new System.ArgumentException(configFilePath);
            }
            if (FilesConfiguration.CheckConfigurationFile(configFilePath))
            {
                ExeConfigurationFileMap filemap = new ExeConfigurationFileMap();
                filemap.ExeConfigFilename = configFilePath;
                return ConfigurationManager.OpenMappedExeConfiguration(filemap, ConfigurationUserLevel.None);
            }
            return null;
        }

        /// <summary>
        /// Writes the contexts, plus the element settings when given, into the section. It then
        /// replaces all connection strings with ones built from the list and saves only the
        /// modified sections. The result is false only when the file cannot be opened. The
        /// connection strings are decrypted before the rewrite, so they are saved without
        /// protection.
        /// </summary>
        public static bool SaveConnectionStrings(string configFilePath, List<FilesConfiguration.DatabaseContextConfiguration> configuration,
                                                 PelsaVik.Core.CommonTypes.DatabaseContextConfig.ElementsConfig elementConfig)
        {
            bool operationResult = false;
            System.Configuration.Configuration config = GetMappedExeConfiguration(configFilePath);
            if (config != null)
            {
                ConfiguratorBase.FillDatabaseContextConfigurationIntoContextSection(config, configuration, elementConfig);
                if (config.ConnectionStrings.SectionInformation.IsProtected)
                {
                    config.ConnectionStrings.SectionInformation.UnprotectSection();
                }
                ConfiguratorBase.AddConnectionStringsIntoConfiguration(configuration, config.ConnectionStrings);
                config.Save(ConfigurationSaveMode.Modified, false);
                operationResult = true;
            }
            return operationResult;
        }

        /// <summary>
        /// Sets only ElementConfig.DatabaseOrder, with null becoming empty. The file is saved and
        /// true returned even when the section is missing or empty and nothing changed.
        /// </summary>
        protected static bool SaveDataBaseOrder(string configFilePath, string databaseOrder)
        {
            bool operationResult = false;
            System.Configuration.Configuration config = GetMappedExeConfiguration(configFilePath);
            if (config != null)
            {
                PelsaVik.Core.CommonTypes.DatabaseContextConfig.ContextsSection section = ConfiguratorBase.GetContextsSection(config);
                if (section != null)
                {
                    section.ElementConfig.DatabaseOrder = databaseOrder ?? string.Empty;
                }
                config.Save(ConfigurationSaveMode.Modified, false);
                operationResult = true;
            }
            return operationResult;
        }

        /// <summary>
        /// Removes every connection string already in this file's section, including those of other
        /// providers. It then adds one per item, named after its trimmed DatabaseContext, with the
        /// System.Data.SqlClient provider. GetSqlConnectionStringBuilder produces each string, so
        /// it carries only server, database, integrated security and failover partner.
        /// </summary>
        internal static void AddConnectionStringsIntoConfiguration(List<FilesConfiguration.DatabaseContextConfiguration> configuration, System.Configuration.ConnectionStringsSection connectionStringsSection)
        {
            if (connectionStringsSection == null)
            {
                throw new System.ArgumentException("connectionStringsSection");
            }
            connectionStringsSection.ConnectionStrings.Clear();
            if (configuration != null)
            {
                System.Data.SqlClient.SqlConnectionStringBuilder builder = null;
                foreach (FilesConfiguration.DatabaseContextConfiguration item in configuration)
                {
                    builder = ConfiguratorBase.GetSqlConnectionStringBuilder(item);
                    connectionStringsSection.ConnectionStrings.Add(new System.Configuration.ConnectionStringSettings(item.DatabaseContext.Trim(), builder.ToString(), ConfiguratorBase.cProviderName));
                }
            }
        }

        /// <summary>
        /// Throws ConfigurationErrorsException when two items share a name ignoring case; each
        /// other item's trimmed name is compared with the current item's untrimmed name. For
        /// ["Prod", "prod "], checking "Prod" finds "prod ", which trims to "prod", and throws. The
        /// result is false for a null or empty list and true when there are no duplicates.
        /// </summary>
        protected static bool ValidateDatabaseContextConfiguration(List<FilesConfiguration.DatabaseContextConfiguration> configuration)
        {
            bool testResult = false;
            if (!configuration.IsNullOrEmpty())
            {
                foreach (FilesConfiguration.DatabaseContextConfiguration config in configuration)
                {
                    if (configuration.Any(s => !s.Equals(config) && s.DatabaseContext.Trim().Equals(config.DatabaseContext, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        throw new System.Configuration.ConfigurationErrorsException(string.Format(PelsaVik.Core.Util.Configuration.Properties.Resources.IDS_DUPLICATE_ERROR_MESSAGE, config.DatabaseContext.Trim()));
                    }
                }
                testResult = true;
            }
            return testResult;
        }

        /// <summary>
        /// Returns InstallPath from {root}\Install, or an empty string when the read throws.
        /// </summary>
        public string GetInstallPath()
        {
            string installPath = string.Empty;
            try
            {
                installPath = RegistryConfiguration.GetStringValueFromInstallHive(string.Format(@"{0}\{1}", _applicationRegistryRoot, "Install"), "InstallPath");
            }
            catch
            {
            }
            return installPath;
        }

        /// <summary>
        /// Applies one security mode to the service web.config, covering binding, service behavior,
        /// metadata endpoint and hosting environment, then saves the modified sections once. An
        /// empty serviceBehaviors or serviceName makes its helper throw before the save, so the
        /// earlier in-memory changes are not written. The file is opened by virtual path in the
        /// given site, or in "Default Web Site" when no site is given.
        /// </summary>
        public bool SetWCFServiceSecurityMode(SecurityMode securityMode, SecurityAlgorithmSuite algorithmSuite, string siteName, string serviceBehaviors, string serviceName)
        {
            bool result = false;
            string configFile = Path.Combine(Path.Combine(this.ConfigurationDirectoryPath, this._serviceDirectory), "web.config");
            FilesConfiguration.CheckConfigurationFile(configFile);
            if (String.IsNullOrEmpty(siteName))
            {
                siteName = cDefaultSiteName;
            }
            System.Configuration.Configuration webConfig = WebConfigurationManager.OpenWebConfiguration(Path.AltDirectorySeparatorChar + this._serviceDirectory, siteName);
            if (webConfig != null)
            {
                ConfigureServiceBinding(securityMode, algorithmSuite, webConfig);
                ConfigureServiceBehavior(securityMode, serviceBehaviors, webConfig);
                ConfigureServiceEndPoint(securityMode, serviceName, webConfig);
                ConfigureServiceHostingEnvironment(webConfig);
                webConfig.Save(ConfigurationSaveMode.Modified, false);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Shortcut overload that targets the service application directory.
        /// </summary>
        protected void SwitchAuthenticationMode(ElementsConfig configElement, SecurityMode securityMode, bool isOwinTypeAuth)
        {
            SwitchAuthenticationMode(configElement, securityMode, this._serviceDirectory, isOwinTypeAuth);
        }

        /// <summary>
        /// Sets the reporting application in applicationHost.config at "{site}/{app}" to anonymous
        /// access with Windows authentication off and commits the change. It then turns off
        /// impersonation and sets the authentication mode to None in the application's web.config.
        /// Nothing changes and the result is false when configElement is null or the name is blank;
        /// otherwise the result is true once the IIS changes are committed. Only the presence of
        /// the element matters, not its values.
        /// </summary>
        protected bool SetReportsAuthenticationMode(ElementsConfig configElement, string reportingServiceAppName)
        {
            bool result = false;
            if ((configElement != null) && (!string.IsNullOrWhiteSpace(reportingServiceAppName)))
            {
                using (ServerManager serverManager = new ServerManager())
                {
                    Microsoft.Web.Administration.Configuration config = serverManager.GetApplicationHostConfiguration();
                    if (config != null)
                    {
                        string path = string.Format(@"{0}/{1}", this.GetSiteName(), reportingServiceAppName);
                        Microsoft.Web.Administration.OverrideMode mode = Microsoft.Web.Administration.OverrideMode.Allow;
                        Microsoft.Web.Administration.ConfigurationSection section = config.GetSection("system.webServer/security/authentication/anonymousAuthentication", path);
                        if (section != null)
                        {
                            // Allow lets the application's own configuration override this section
                            // at that location.
                            section.OverrideMode = mode;
                            section["enabled"] = true;
                        }
                        Microsoft.Web.Administration.ConfigurationSection windowsSection = config.GetSection("system.webServer/security/authentication/windowsAuthentication", path);
                        if (windowsSection != null)
                        {
                            windowsSection["enabled"] = false;
                            windowsSection.OverrideMode = mode;
                        }
                    }
                    serverManager.CommitChanges();
                    result = true;
                }
                if (result == true)
                {
                    string configFile = Path.Combine(Path.Combine(this.ConfigurationDirectoryPath, reportingServiceAppName), "web.config");
                    FilesConfiguration.CheckConfigurationFile(configFile);
                    System.Configuration.Configuration webConfig = WebConfigurationManager.OpenWebConfiguration(Path.AltDirectorySeparatorChar + reportingServiceAppName, GetSiteName());
                    if (webConfig != null)
                    {
                        IdentitySection identitySection = webConfig.GetSection("system.web/identity") as IdentitySection;
                        AuthenticationSection authSections = webConfig.GetSection("system.web/authentication") as AuthenticationSection;
                        if (identitySection != null)
                        {
                            identitySection.Impersonate = false;
                        }
                        if (authSections != null)
                        {
                            authSections.Mode = System.Web.Configuration.AuthenticationMode.None;
                        }
                        webConfig.Save();
                        result = true;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Matches IIS and ASP.NET authentication to configElement.ActiveDirectoryAuthentication
        /// for one application. AD on: anonymous off, Windows on, impersonation on, ASP.NET mode
        /// Windows. AD off: anonymous on, Windows off, no impersonation, mode Forms. An OWIN setup
        /// forces mode None in both cases. Cookies and forms authentication require SSL only under
        /// Transport. Nothing changes when configElement is null.
        /// </summary>
        protected void SwitchAuthenticationMode(ElementsConfig configElement, SecurityMode securityMode, string applicationName, bool isOwinTypeAuth)
        {
            if (configElement != null)
            {
                using (ServerManager serverManager = new ServerManager())
                {
                    Microsoft.Web.Administration.Configuration config = serverManager.GetApplicationHostConfiguration();
                    if (config != null)
                    {
                        string path = string.Format(@"{0}/{1}", this.GetSiteName(), applicationName);
                        Microsoft.Web.Administration.OverrideMode mode = Microsoft.Web.Administration.OverrideMode.Allow;
                        Microsoft.Web.Administration.ConfigurationSection section = config.GetSection("system.webServer/security/authentication/anonymousAuthentication", path);
                        if (section != null)
                        {
                            section.OverrideMode = mode;
                            section["enabled"] = !configElement.ActiveDirectoryAuthentication;
                        }
                        Microsoft.Web.Administration.ConfigurationSection windowsSection = config.GetSection("system.webServer/security/authentication/windowsAuthentication", path);
                        if (windowsSection != null)
                        {
                            windowsSection.OverrideMode = mode;
                            windowsSection["enabled"] = configElement.ActiveDirectoryAuthentication;
                        }
                    }
                    serverManager.CommitChanges();
                }

                string configFile = Path.Combine(Path.Combine(this.ConfigurationDirectoryPath, applicationName), "web.config");
                FilesConfiguration.CheckConfigurationFile(configFile);
                System.Configuration.Configuration webConfig = WebConfigurationManager.OpenWebConfiguration(Path.AltDirectorySeparatorChar + applicationName, GetSiteName());
                if (webConfig != null)
                {
                    IdentitySection identitySection = webConfig.GetSection("system.web/identity") as IdentitySection;
                    AuthenticationSection authSections = webConfig.GetSection("system.web/authentication") as AuthenticationSection;
                    HttpCookiesSection httpCookiesSection = webConfig.GetSection("system.web/httpCookies") as HttpCookiesSection;
                    httpCookiesSection.RequireSSL = securityMode == SecurityMode.Transport;
                    identitySection.LockItem = false;
                    if (identitySection != null)
                    {
                        identitySection.Impersonate = configElement.ActiveDirectoryAuthentication;
                    }
                    if (authSections != null)
                    {
                        authSections.LockItem = false;
                        authSections.Mode = (isOwinTypeAuth) ? System.Web.Configuration.AuthenticationMode.None : (configElement.ActiveDirectoryAuthentication) ? System.Web.Configuration.AuthenticationMode.Windows : System.Web.Configuration.AuthenticationMode.Forms;
                        authSections.Forms.RequireSSL = securityMode == SecurityMode.Transport;
                    }
                    webConfig.Save();
                }
            }
        }

        /// <summary>
        /// Applies the mode to secureServiceBinding and prefers ws2007HttpBinding; wsHttpBinding is
        /// considered only when the ws2007 collection is empty. Read-only elements are skipped.
        /// negotiateServiceCredential is passed as null, so the service side keeps its current
        /// setting.
        /// </summary>
        internal static void ConfigureServiceBinding(SecurityMode securityMode, SecurityAlgorithmSuite algorithmSuite, System.Configuration.Configuration configuredWebConfig)
        {
            if (configuredWebConfig == null)
            {
                throw new System.ArgumentException("configuredWebConfig");
            }
            System.ServiceModel.Configuration.BindingsSection bindingSection = configuredWebConfig.GetSection(ConfiguratorBase.cSectionServiceModelBindings) as System.ServiceModel.Configuration.BindingsSection;
            if (bindingSection != null && bindingSection.WS2007HttpBinding != null && bindingSection.WS2007HttpBinding.Bindings != null && bindingSection.WS2007HttpBinding.Bindings.Count > 0)
            {
                WS2007HttpBindingElement bindingElement = bindingSection.WS2007HttpBinding.Bindings[ConfiguratorBase.cBindingSecureService];
                if (bindingElement != null && !bindingElement.IsReadOnly())
                {
                    ConfiguratorBase.SetServiceOrClientSecurityBinding(securityMode, algorithmSuite, bindingElement, null);
                }
            }
            else if (bindingSection != null && bindingSection.WSHttpBinding != null && bindingSection.WSHttpBinding.Bindings != null && bindingSection.WSHttpBinding.Bindings.Count > 0)
            {
                WSHttpBindingElement bindingElement = bindingSection.WSHttpBinding.Bindings[ConfiguratorBase.cBindingSecureService];
                if (bindingElement != null && !bindingElement.IsReadOnly())
                {
                    ConfiguratorBase.SetServiceOrClientSecurityBinding(securityMode, algorithmSuite, bindingElement, null);
                }
            }
        }

        /// <summary>
        /// Updates the named service behavior for the mode: metadata over HTTP or over HTTPS, plus
        /// the Windows anonymous-logon credential. Nothing changes when the section, the behavior
        /// or a writable element is missing.
        /// </summary>
        internal static void ConfigureServiceBehavior(SecurityMode securityMode, string serviceBehaviors, System.Configuration.Configuration configuredWebConfig)
        {
            if (configuredWebConfig == null)
            {
                throw new System.ArgumentException("configuredWebConfig");
            }
            if (string.IsNullOrEmpty(serviceBehaviors))
            {
                throw new System.ArgumentException("serviceBehaviors");
            }
            System.ServiceModel.Configuration.BehaviorsSection behaviorSection = configuredWebConfig.GetSection(ConfiguratorBase.cSectionServiceModelBehaviors) as System.ServiceModel.Configuration.BehaviorsSection;
            if (behaviorSection != null && behaviorSection.ServiceBehaviors != null && behaviorSection.ServiceBehaviors.Count > 0)
            {
                ServiceBehaviorElement innerBehavior = behaviorSection.ServiceBehaviors[serviceBehaviors];
                if (innerBehavior != null && !innerBehavior.IsReadOnly())
                {
                    ConfiguratorBase.SetServiceBehaviorHttpGet(securityMode, innerBehavior);
                    ConfiguratorBase.SetServiceBehaviorAllowAnonymousLogons(securityMode, innerBehavior);
                }
            }
        }

        /// <summary>
        /// Transport enables only HTTPS metadata GET; every other mode enables only HTTP GET. The
        /// result is false when the behavior has no serviceMetadata element or that element is
        /// read-only; ConfigureServiceBehavior ignores this result.
        /// </summary>
        internal static bool SetServiceBehaviorHttpGet(SecurityMode securityMode, ServiceBehaviorElement behavior)
        {
            if (behavior == null)
            {
                throw new System.ArgumentException("behavior");
            }
            ServiceMetadataPublishingElement publishingElement = behavior[typeof(ServiceMetadataPublishingElement)] as ServiceMetadataPublishingElement;
            if (publishingElement != null && !publishingElement.IsReadOnly())
            {
                if (securityMode == SecurityMode.Transport)
                {
                    publishingElement.HttpGetEnabled = false;
                    publishingElement.HttpsGetEnabled = true;
                }
                else
                {
                    publishingElement.HttpGetEnabled = true;
                    publishingElement.HttpsGetEnabled = false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// In Message mode, makes sure a serviceCredentials element exists with Windows anonymous
        /// logons allowed, creating it if needed. In any other mode, removes serviceCredentials if
        /// present. SetClientAllowedImpersonationLevel applies the same rule on the client side.
        /// </summary>
        internal static void SetServiceBehaviorAllowAnonymousLogons(SecurityMode securityMode, ServiceBehaviorElement behavior)
        {
            if (behavior == null)
            {
                throw new System.ArgumentException("behavior");
            }
            ServiceCredentialsElement credentialElement = behavior[typeof(ServiceCredentialsElement)] as ServiceCredentialsElement;
            if (credentialElement != null)
            {
                if (securityMode != SecurityMode.Message)
                {
                    behavior.Remove(credentialElement);
                }
                else
                {
                    credentialElement.WindowsAuthentication.AllowAnonymousLogons = true;
                }
            }
            else
            {
                if (securityMode == SecurityMode.Message)
                {
                    credentialElement = new ServiceCredentialsElement();
                    credentialElement.WindowsAuthentication.AllowAnonymousLogons = true;
                    behavior.Add(credentialElement);
                }
            }
        }

        /// <summary>
        /// Rebinds the metadata endpoints of the named service to match the mode; the service must
        /// exist and be writable.
        /// </summary>
        internal static void ConfigureServiceEndPoint(SecurityMode securityMode, string serviceName, System.Configuration.Configuration updateWebConfig)
        {
            if (updateWebConfig == null)
            {
                throw new System.ArgumentException("updateWebConfig");
            }
            if (string.IsNullOrEmpty(serviceName))
            {
                throw new System.ArgumentException("serviceName");
            }
            ServicesSection serviceSection = updateWebConfig.GetSection(ConfiguratorBase.cSectionServiceModelServices) as ServicesSection;
            if (serviceSection != null && serviceSection.Services != null && serviceSection.Services.Count > 0)
            {
                ServiceElement serviceElement = serviceSection.Services[serviceName];
                if (serviceElement != null && !serviceElement.IsReadOnly())
                {
                    ConfiguratorBase.SetServiceEndPoints(securityMode, serviceElement);
                }
            }
        }

        /// <summary>
        /// Sets multipleSiteBindingsEnabled regardless of mode, which lets the WCF service answer
        /// on more than one IIS binding of the site.
        /// </summary>
        private static void ConfigureServiceHostingEnvironment(System.Configuration.Configuration updateWebConfig)
        {
            if (updateWebConfig == null)
            {
                throw new System.ArgumentException("updateWebConfig");
            }
            ServiceHostingEnvironmentSection serviceEnvironmentSection = updateWebConfig.GetSection(ConfiguratorBase.cSectionServiceModelServiceHostingEnvironment) as ServiceHostingEnvironmentSection;
            if (serviceEnvironmentSection != null)
            {
                serviceEnvironmentSection.MultipleSiteBindingsEnabled = true;
            }
        }

        /// <summary>
        /// Changes only endpoints whose contract is IMetadataExchange (ignoring case): Transport
        /// uses mexHttpsBinding and every other mode uses mexHttpBinding. Read-only endpoints are
        /// left alone.
        /// </summary>
        internal static void SetServiceEndPoints(SecurityMode securityMode, ServiceElement serviceElement)
        {
            if (serviceElement == null)
            {
                throw new System.ArgumentException("serviceElement");
            }
            if (serviceElement.Endpoints != null && serviceElement.Endpoints.Count > 0)
            {
                foreach (ServiceEndpointElement endPoint in serviceElement.Endpoints)
                {
                    if (endPoint.Contract.Equals("IMetadataExchange", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!endPoint.IsReadOnly())
                        {
                            if (securityMode == SecurityMode.Transport)
                            {
                                endPoint.Binding = "mexHttpsBinding";
                            }
                            else
                            {
                                endPoint.Binding = "mexHttpBinding";
                            }
                        }
                    }
                }
            }
        }

        public bool SetClientSecurityMode(SecurityMode securityMode, SecurityAlgorithmSuite algorithmSuite, string directoryClickOnceVersion, string fileConfigDeploy, string clientBindingName, string clientBehaviorName)
        {
            bool result = false;
            string clientConfigFileName = Path.Combine(Path.Combine(this.ConfigurationDirectoryPath, string.Format(directoryClickOnceVersion, this.GetAssemblyVersionDirectoryPath())), fileConfigDeploy);
            if (FilesConfiguration.CheckConfigurationFile(clientConfigFileName))
            {
                ExeConfigurationFileMap filemap = new ExeConfigurationFileMap();
                filemap.ExeConfigFilename = clientConfigFileName;
                System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(filemap, ConfigurationUserLevel.None);
                if (config != null)
                {
                    ConfigureClientBinding(securityMode, algorithmSuite, clientBindingName, config);
                    ConfigureClientBehavior(securityMode, clientBehaviorName, config);
                    config.Save(ConfigurationSaveMode.Modified, false);
                    result = ConfiguratorBase.ExtendedProtectionPolicyRemove(clientConfigFileName);
                }
            }
            return result;
        }

        /// <summary>
        /// Looks up the named endpoint behavior and sets its client credentials for the mode; a
        /// missing or read-only behavior is skipped.
        /// </summary>
        internal static void ConfigureClientBehavior(SecurityMode securityMode, string clientBehaviorName, System.Configuration.Configuration updateClientConfig)
        {
            if (updateClientConfig == null)
            {
                throw new System.ArgumentException("updateClientConfig");
            }
            if (string.IsNullOrEmpty(clientBehaviorName))
            {
                throw new System.ArgumentException("clientBehaviorName");
            }
            System.ServiceModel.Configuration.BehaviorsSection behaviorSection = updateClientConfig.GetSection(ConfiguratorBase.cSectionServiceModelBehaviors) as System.ServiceModel.Configuration.BehaviorsSection;
            if (behaviorSection != null && behaviorSection.ServiceBehaviors != null && behaviorSection.EndpointBehaviors.Count > 0)
            {
                EndpointBehaviorElement innerBehavior = behaviorSection.EndpointBehaviors[clientBehaviorName];
                if (innerBehavior != null && !innerBehavior.IsReadOnly())
                {
                    ConfiguratorBase.SetClientAllowedImpersonationLevel(securityMode, innerBehavior);
                }
            }
        }

        /// <summary>
        /// Client counterpart of SetServiceBehaviorAllowAnonymousLogons. Message mode makes sure
        /// clientCredentials exists with Windows AllowedImpersonationLevel set to Anonymous; other
        /// modes remove clientCredentials.
        /// </summary>
        internal static void SetClientAllowedImpersonationLevel(SecurityMode securityMode, EndpointBehaviorElement behavior)
        {
            if (behavior == null)
            {
                throw new System.ArgumentException("behavior");
            }
            ClientCredentialsElement credentialElement = behavior[typeof(ClientCredentialsElement)] as ClientCredentialsElement;
            if (credentialElement != null)
            {
                if (securityMode != SecurityMode.Message)
                {
                    behavior.Remove(credentialElement);
                }
                else
                {
                    credentialElement.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Anonymous;
                }
            }
            else
            {
                if (securityMode == SecurityMode.Message)
                {
                    credentialElement = new ClientCredentialsElement();
                    credentialElement.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Anonymous;
                    behavior.Add(credentialElement);
                }
            }
        }

        /// <summary>
        /// Chooses a binding the same way as ConfigureServiceBinding, but by the given binding
        /// name, and forces negotiateServiceCredential to true for Message mode. Bindings with
        /// read-only security are skipped.
        /// </summary>
        internal static void ConfigureClientBinding(SecurityMode securityMode, SecurityAlgorithmSuite algorithmSuite, string clientBindingName, System.Configuration.Configuration updateClientConfig)
        {
            if (updateClientConfig == null)
            {
                throw new System.ArgumentException("updateClientConfig");
            }
            if (string.IsNullOrEmpty(clientBindingName))
            {
                throw new System.ArgumentException("clientBindingName");
            }
            System.ServiceModel.Configuration.BindingsSection bindingSection = updateClientConfig.GetSection(ConfiguratorBase.cSectionServiceModelBindings) as System.ServiceModel.Configuration.BindingsSection;
            if (bindingSection != null && bindingSection.WS2007HttpBinding != null && bindingSection.WS2007HttpBinding.Bindings != null && bindingSection.WS2007HttpBinding.Bindings.Count > 0)
            {
                WS2007HttpBindingElement bindingElement = bindingSection.WS2007HttpBinding.Bindings[clientBindingName];
                if (bindingElement != null && !bindingElement.Security.IsReadOnly())
                {
                    ConfiguratorBase.SetServiceOrClientSecurityBinding(securityMode, algorithmSuite, bindingElement, true);
                }
            }
            else if (bindingSection != null && bindingSection.WSHttpBinding != null && bindingSection.WSHttpBinding.Bindings != null && bindingSection.WSHttpBinding.Bindings.Count > 0)
            {
                WSHttpBindingElement bindingElement = bindingSection.WSHttpBinding.Bindings[clientBindingName];
                if (bindingElement != null && !bindingElement.Security.IsReadOnly())
                {
                    ConfiguratorBase.SetServiceOrClientSecurityBinding(securityMode, algorithmSuite, bindingElement, true);
                }
            }
        }

        /// <summary>
        /// First resets the message client credential to None, then sets the mode. Message mode
        /// also sets the algorithm suite, Windows client credentials and, when given, credential
        /// negotiation. Transport sets the HTTP client credential to None. For example, Message
        /// with Basic256 and true gives mode Message, suite Basic256, credential Windows and
        /// negotiation on. Other modes get only the mode and the None message credential.
        /// </summary>
        internal static void SetServiceOrClientSecurityBinding(SecurityMode securityMode, SecurityAlgorithmSuite algorithmSuite, WSHttpBindingElement binding, bool? negotiateServiceCredential)
        {
            if (binding == null)
            {
                throw new System.ArgumentException("binding");
            }
            if (!binding.Security.IsReadOnly())
            {
                binding.Security.Message.ClientCredentialType = MessageCredentialType.None;
                binding.Security.Mode = securityMode;
                if (securityMode == SecurityMode.Message && !binding.Security.Message.IsReadOnly())
                {
                    binding.Security.Message.AlgorithmSuite = algorithmSuite;
                    binding.Security.Message.ClientCredentialType = MessageCredentialType.Windows;
                    if (negotiateServiceCredential.HasValue)
                    {
                        binding.Security.Message.NegotiateServiceCredential = negotiateServiceCredential.Value;
                    }
                }
                else if (securityMode == SecurityMode.Transport && !binding.Security.Transport.IsReadOnly())
                {
                    binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                }
            }
        }

        /// <summary>
        /// Same steps, for ws2007HttpBinding elements.
        /// </summary>
        internal static void SetServiceOrClientSecurityBinding(SecurityMode securityMode, SecurityAlgorithmSuite algorithmSuite, WS2007HttpBindingElement binding, bool? negotiateServiceCredential)
        {
            if (binding == null)
            {
                throw new System.ArgumentException("binding");
            }
            if (!binding.Security.IsReadOnly())
            {
                binding.Security.Message.ClientCredentialType = MessageCredentialType.None;
                binding.Security.Mode = securityMode;
                if (securityMode == SecurityMode.Message && !binding.Security.Message.IsReadOnly())
                {
                    binding.Security.Message.AlgorithmSuite = algorithmSuite;
                    binding.Security.Message.ClientCredentialType = MessageCredentialType.Windows;
                    if (negotiateServiceCredential.HasValue)
                    {
                        binding.Security.Message.NegotiateServiceCredential = negotiateServiceCredential.Value;
                    }
                }
                else if (securityMode == SecurityMode.Transport && !binding.Security.Transport.IsReadOnly())
                {
                    binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                }
            }
        }

        /// <summary>
        /// Post-processes a saved config file as text with two regular expressions. The first
        /// handles a transport element with clientCredentialType, proxyCredentialType and an empty
        /// realm whose only child is extendedProtectionPolicy with policyEnforcement="Never"; it
        /// becomes a self-closing transport element that keeps both credential types. The second
        /// removes a transport element without attributes whose only child is that same policy
        /// element. The result is true even when nothing matched, and false on any exception.
        /// WriteLine appends a line break on every run.
        /// </summary>
        internal static bool ExtendedProtectionPolicyRemove(string configFile)
        {
            FilesConfiguration.CheckConfigurationFile(configFile);
            bool operationResult = true;
            try
            {
                string fileData;
                using (StreamReader reader = new StreamReader(File.OpenRead(configFile)))
                {
                    fileData = reader.ReadToEnd();
                }
                Regex regexOne = new Regex(@"<transport\s+clientCredentialType=""(\w+)""\s+proxyCredentialType=""(\w+)""\s+realm="""">\s*<extendedProtectionPolicy\s+policyEnforcement=""Never""\s*/>\s*</transport>");
                // Groups 1 and 2 carry the client and proxy credential types, e.g. "None" and
                // "None", into the self-closing element.
                fileData = regexOne.Replace(fileData, delegate (Match m) { return string.Format(@"<transport clientCredentialType=""{0}"" proxyCredentialType=""{1}"" realm="""" />", m.Groups[1], m.Groups[2]); });
                Regex regexTwo = new Regex(@"<transport>\s*<extendedProtectionPolicy\s+policyEnforcement=""Never""\s*/>\s*</transport>");
                fileData = regexTwo.Replace(fileData, delegate { return string.Empty; });
                using (StreamWriter writer = new StreamWriter(configFile, false))
                {
                    writer.WriteLine(fileData);
                }
            }
            catch
            {
                operationResult = false;
            }
            return operationResult;
        }

        /// <summary>
        /// Loads {root}\{ClickOnce root}\{fileApplication} with whitespace preserved, because XML
        /// signature digests cover the exact text, and reports whether its signature verifies.
        /// </summary>
        public bool IsClickOnceApplicationDeploymentManifestSigned(string fileApplication)
        {
            string clientAppFileName = Path.Combine(Path.Combine(this.ConfigurationDirectoryPath, this._clickOnceRootDirectory), fileApplication);
            FilesConfiguration.CheckConfigurationFile(clientAppFileName);
            XmlDocument clickOnceDoc = new XmlDocument { PreserveWhitespace = true };
            clickOnceDoc.Load(clientAppFileName);
            return ConfiguratorBase.CheckXmlSignature(clickOnceDoc);
        }

        /// <summary>
        /// Verifies the first XML-DSig Signature element found anywhere in the document. The result
        /// is false when there is no signature, the node is not an element, or a
        /// CryptographicException occurs; other exceptions propagate. The parameterless
        /// CheckSignature uses the key in the signature's KeyInfo, and SHA-256 signatures resolve
        /// through the registrations made in the constructor.
        /// </summary>
        internal static bool CheckXmlSignature(XmlDocument clickOnceApplicationDeploymentManifestXMLDocument)
        {
            if (clickOnceApplicationDeploymentManifestXMLDocument == null)
            {
                throw new System.ArgumentException("clickOnceApplicationDeploymentManifestXMLDocument");
            }
            XmlNodeList signatureNodes = clickOnceApplicationDeploymentManifestXMLDocument.GetElementsByTagName("Signature", System.Security.Cryptography.Xml.SignedXml.XmlDsigNamespaceUrl);
            if (signatureNodes == null || signatureNodes.Count == 0)
            {
                return false;
            }
            XmlElement signatureElement = signatureNodes[0] as XmlElement;
            if (signatureElement == null)
            {
                return false;
            }
            try
            {
                System.Security.Cryptography.Xml.SignedXml signedXml = new System.Security.Cryptography.Xml.SignedXml(clickOnceApplicationDeploymentManifestXMLDocument);
                signedXml.LoadXml(signatureElement);
                return signedXml.CheckSignature();
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        #endregion --- Constructors ---

        #region Method public

        /// <summary>
        /// Reverse of CreateDatabaseContextConfiguration: only server, database, integrated
        /// security and failover partner go into the connection string, while color, AD flag and
        /// description live in the context section instead.
        /// </summary>
        public static System.Data.SqlClient.SqlConnectionStringBuilder GetSqlConnectionStringBuilder(FilesConfiguration.DatabaseContextConfiguration proActConfig)
        {
            if (proActConfig == null)
            {
                throw new System.ArgumentException("proActConfig");
            }
            return new System.Data.SqlClient.SqlConnectionStringBuilder
            {
                DataSource = proActConfig.Server,
                InitialCatalog = proActConfig.Database,
                IntegratedSecurity = proActConfig.IsTrustedConnection,
                FailoverPartner = proActConfig.FailoverServer
            };
        }

        /// <summary>
        /// Replaces IIS address in configuration file with given Host ans Port info.
        /// </summary>
        /// <param name="configFilePath">The file configuration path for replacement.</param>
        /// <param name="hostAndPortInfo">The host-port info.</param>
        /// <param name="securityMode">The security transfer mode also indication port number to replace.</param>
        /// <returns>Fasle if no file found or no replacement found,otherwise true.</returns>
        public static bool ReplaceIISAddressInoApplicationConfig(string configFilePath, string hostAndPortInfo, SecurityMode securityMode)
        {
            // Finds the single element named deploymentProvider, in any namespace, and rewrites
            // its codebase URL through GetUrlWithNewHostAndPort. The result is false for empty
            // host info, a failed file check, or a missing or blank codebase. SingleOrDefault
            // throws when the document has two deploymentProvider elements.
            bool operationResult = false;
            if (!string.IsNullOrEmpty(hostAndPortInfo))
            {
                if (FilesConfiguration.CheckConfigurationFile(configFilePath))
                {
                    XDocument xmlDocument = XDocument.Load(configFilePath);
                    XAttribute addressAttribute = ((xmlDocument.DescendantNodes().Where(n => n.NodeType == System.Xml.XmlNodeType.Element).SingleOrDefault(n => (n as XElement).Name.LocalName.CompareTo("deploymentProvider") == 0) as XElement)?.Attributes())
                                                                                        ?.SingleOrDefault(a => a.Name.LocalName.CompareTo("codebase") == 0);
                    if (addressAttribute != null && !string.IsNullOrEmpty(addressAttribute.Value.Trim()))
                    {
                        addressAttribute.Value = ConfiguratorBase.GetUrlWithNewHostAndPort(addressAttribute.Value, hostAndPortInfo, securityMode);
                        xmlDocument.Save(configFilePath);
                        operationResult = true;
                    }
                }
            }
            return operationResult;
        }

        /// <summary>
        /// Replaces IIS address in configuration file with given Host ans Port info.
        /// </summary>
        /// <param name="directoryClickOnceVersion">The program version directory name to be used.</param>
        /// <param name="fileConfigDeploy">The configuration file name.</param>
        /// <param name="hostAndPortInfo">The host and port information</param>
        /// <param name="securityMode">The security transfer mode also indication port number to replace.</param>
        /// <returns>False if no file wasn't found or couldn't be replaced in otherwise true.</returns>
        public bool ReplaceIISAddressInConfigDelpoy(string directoryClickOnceVersion, string fileConfigDeploy, string hostAndPortInfo, SecurityMode securityMode)
        {
            // Rewrites the address of the only endpoint element in the versioned client config,
            // building the path as SetClientSecurityMode does. With zero endpoint elements, or
            // more than one, nothing changes and the result is false.
            if (string.IsNullOrEmpty(directoryClickOnceVersion))
            {
                throw new System.ArgumentException("directoryClickOnceVersion");
            }
            if (string.IsNullOrEmpty(fileConfigDeploy))
            {
                throw new System.ArgumentException("fileConfigDeploy");
            }
            bool operationResult = false;
            string filePath = Path.Combine(Path.Combine(this.ConfigurationDirectoryPath, string.Format(directoryClickOnceVersion, this.GetAssemblyVersionDirectoryPath())), fileConfigDeploy);
            if (FilesConfiguration.CheckConfigurationFile(filePath))
            {
                XDocument configDeploy = XDocument.Load(filePath);
                List<XNode> endpoints = configDeploy.DescendantNodes().Where(n => n.NodeType == System.Xml.XmlNodeType.Element).Where(n => (n as XElement).Name.LocalName.CompareTo("endpoint") == 0).ToList();
                XAttribute endpointAddress = endpoints.Count != 1 ? null : ((endpoints[0] as XElement).Attributes())
                                                            .SingleOrDefault(a => a.Name.LocalName.CompareTo("address") == 0);
                if (endpointAddress != null && !string.IsNullOrEmpty(endpointAddress.Value.Trim()))
                {
                    endpointAddress.Value = ConfiguratorBase.GetUrlWithNewHostAndPort(endpointAddress.Value, hostAndPortInfo, securityMode);
                    configDeploy.Save(filePath);
                    operationResult = true;
                }
            }
            return operationResult;
        }

        /// <summary>
        /// Replaces IIS address in configuration service reporting file under the client directory with given Host ans Port info.
        /// </summary>
        /// <param name="directoryClickOnceVersion">The program version directory name to be used.</param>
        /// <param name="fileConfigDeploy">The configuration file name.</param>
        /// <param name="hostAndPortInfo">The host and port information</param>
        /// <param name="securityMode">The security transfer mode also indication port number to replace.</param>
        /// <returns>False if the file wasn't found, otherwise true.</returns>
        protected bool ReplaceIISAddressInReportConfig(string directoryClickOnceVersion, string fileConfigDeploy, string hostAndPortInfo, SecurityMode securityMode)
        {
            // Finds the first setting element that has any attribute equal to
            // cPLReportingServiceValue and rewrites the URL in its first child element, such as
            // its value element. The file is saved and true returned whenever the file exists,
            // whether or not a setting matched.
            if (string.IsNullOrEmpty(directoryClickOnceVersion))
            {
                throw new System.ArgumentException("directoryClickOnceVersion");
            }
            if (string.IsNullOrEmpty(fileConfigDeploy))
            {
                throw new System.ArgumentException("fileConfigDeploy");
            }
            bool operationResult = false;
            string filePath = Path.Combine(Path.Combine(this.ConfigurationDirectoryPath, string.Format(directoryClickOnceVersion, this.GetAssemblyVersionDirectoryPath())), fileConfigDeploy);
            if (FilesConfiguration.CheckConfigurationFile(filePath))
            {
                XDocument configDeploy = XDocument.Load(filePath);
                XElement settingElement = (from n in configDeploy.DescendantNodes().Where(n => n.NodeType == System.Xml.XmlNodeType.Element).Cast<XElement>()
                                           where n.Name.LocalName.Equals(cNodeReportingServiceSetting)
                                           &&
                                           (from c in n.Attributes()
                                            where c.Value == cPLReportingServiceValue
                                            select c).Any()
                                           select n).FirstOrDefault();
                if (settingElement != null)
                {
                    // XDocument.Load drops insignificant whitespace by default, so the first node
                    // is normally the child element rather than a text node.
                    if (settingElement.FirstNode != null)
                    {
                        XElement valueElement = settingElement.FirstNode as XElement;
                        if (valueElement != null && !string.IsNullOrEmpty(valueElement.Value))
                        {
                            valueElement.Value = ConfiguratorBase.GetUrlWithNewHostAndPort(valueElement.Value, hostAndPortInfo, securityMode);
                        }
                    }
                }
                configDeploy.Save(filePath);
                operationResult = true;
            }
            return operationResult;
        }

        public static string GetIPAndPortString(string url)
        {
            string readyURL = string.Empty;
            if (!string.IsNullOrEmpty(url) && Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                Uri tempUrl = new Uri(url);
                if (!tempUrl.Authority.StartsWith("www"))
                {
                    string host = tempUrl.OriginalString.Substring(tempUrl.OriginalString.IndexOf(tempUrl.Host, StringComparison.OrdinalIgnoreCase), tempUrl.Host.Length);
                    readyURL = string.Format("{0}:{1}", host, tempUrl.Port);
                }
                else
                {
                    readyURL = string.Format("{0}:{1}", tempUrl.Host, tempUrl.Port);
                }
            }
            return readyURL;
        }

        /// <summary>
        /// Update source linkage for the boot strapper.
        /// </summary>
        /// <param name="iis">The IP and Port information.</param>
        /// <param name="securityMode">The client-server communication security mode.</param>
        /// <returns>False if no file found or otherwise true.</returns>
        public bool UpdateBootstrapper(string iis, SecurityMode securityMode)
        {
            if (string.IsNullOrEmpty(iis))
            {
                throw new System.ArgumentException("iis");
            }
            bool operationResult = false;
            string bootFilePath = Path.Combine(Path.Combine(this.ConfigurationDirectoryPath, this.ClickOnceRootDirectory), "setup.exe");
            operationResult = UpdateBootstrapper(iis, securityMode, operationResult, bootFilePath);
            if (operationResult)
            {
                bootFilePath = Path.Combine(Path.Combine(this.ConfigurationDirectoryPath, this.ClickOnceRootDirectoryTest), "setup.exe");
                operationResult = UpdateBootstrapper(iis, securityMode, operationResult, bootFilePath);
            }
            return operationResult;
        }

        /// <summary>
        /// Starts bootFilePath without waiting for it to exit and returns whether it started. When
        /// the file is missing, the incoming operationResult passes through unchanged, so a missing
        /// _Test copy keeps the true from the first run.
        /// </summary>
        private bool UpdateBootstrapper(string iis, SecurityMode securityMode, bool operationResult, string bootFilePath)
        {
            if (File.Exists(bootFilePath))
            {
                string arguments = string.Format("-url=http://{0}/{1}", iis, this._clickOnceRootDirectory);
                if (securityMode == SecurityMode.Transport)
                {
                    arguments = string.Format("-url=https://{0}/{1}", iis, this._clickOnceRootDirectory);
                }
                ProcessStartInfo start = new ProcessStartInfo(bootFilePath, arguments);
                start.UseShellExecute = true;
                using (Process p = new Process())
                {
                    p.StartInfo = start;
                    operationResult = p.Start();
                }
            }
            return operationResult;
        }

        /// <summary>
        /// Sign aplication manifest file and application file for the installation application.
        /// </summary>
        /// <param name="fileApplication">The original application file name.</param>
        /// <param name="directoryClickOnceVersion">The directory version to look up the application manifest file.</param>
        /// <param name="fileApplicationManifest">The original appliaction manifest name.</param>
        /// <param name="clickOnceRootDirectory">clientApp directry name</param>
        /// <returns>False if signature process was unseccessful otherwise true.</returns>
        public bool SignApplicationManifest(string fileApplication, string directoryClickOnceVersion, string fileApplicationManifest, string clickOnceRootDirectory)
        {
            // Checks the names, builds the path of the deployment manifest under the given
            // ClickOnce directory and the path of the application manifest in the versioned
            // directory, then signs both. Exceptions, including those from the argument checks,
            // reach the caller unchanged.
            bool signResult = true;
            try
            {
                if (string.IsNullOrEmpty(fileApplication))
                {
                    throw new System.ArgumentException("fileApplication");
                }
                if (string.IsNullOrEmpty(fileApplicationManifest))
                {
                    throw new System.ArgumentException("fileApplicationManifest");
                }
                if (string.IsNullOrEmpty(clickOnceRootDirectory))
                {
                    throw new System.ArgumentException("clickOnceRootDirectory");
                }
                string applicationFilePath = Path.Combine(Path.Combine(this.ConfigurationDirectoryPath, clickOnceRootDirectory), fileApplication);
                FilesConfiguration.CheckConfigurationFile(applicationFilePath);
                string applicationManifestFilePath = Path.Combine(Path.Combine(this.ConfigurationDirectoryPath, string.Format(directoryClickOnceVersion, this.GetAssemblyVersionDirectoryPath())), fileApplicationManifest);
                FilesConfiguration.CheckConfigurationFile(applicationManifestFilePath);
                signResult = SignApplicationManifest(directoryClickOnceVersion, signResult, applicationFilePath, applicationManifestFilePath);
            }
            catch
            {
                throw;
            }
            return signResult;
        }

        /// <summary>
        /// Installs the signing certificates if needed, then signs both manifests with the embedded
        /// tools. The tools and the PFX are written to random file names relative to the current
        /// directory, because Path.GetRandomFileName returns a bare name. Each certmgr and mage
        /// step runs only if the previous one succeeded, and the return value comes from the last
        /// step run. The finally block deletes the temporary files and the tools even when a step
        /// throws.
        /// </summary>
        private bool SignApplicationManifest(string directoryClickOnceVersion, bool signResult, string applicationFilePath, string applicationManifestFilePath)
        {
            // A certificate counts as present only when its store in LocalMachine holds exactly
            // one time-valid match for the thumbprint.
            bool hasIntermediateCertificate = ConfiguratorBase.IsCertificateExistsInStore(StoreName.CertificateAuthority, StoreLocation.LocalMachine, "B69E752BBE88B4458200A7C0F4F5B3CCE6F35B47");
            bool hasRootCertificate = ConfiguratorBase.IsCertificateExistsInStore(StoreName.Root, StoreLocation.LocalMachine, "AFE5D244A8D1194230FF479FE2F897BBCD7A8CB4");
            // certmgr.exe is extracted only when at least one certificate must be added.
            ConfiguratorBase.PrepareMageAndCertmgr("mage.exe", "certmgr.exe", (!hasIntermediateCertificate || !hasRootCertificate));
            string pfxCertTempFile = Path.GetRandomFileName();
            string trustedRootTempFile = Path.GetRandomFileName();
            string interTempFile1 = Path.GetRandomFileName();
            string interTempFile2 = Path.GetRandomFileName();
            try
            {
                // The PFX resource is always written; the root and intermediate certificates are
                // written only when their store lacks them.
                File.WriteAllBytes(pfxCertTempFile, Resources.PelsaVik);
                if (!hasRootCertificate)
                {
                    File.WriteAllBytes(trustedRootTempFile, Resources.TrustedRoot);
                }

                if (!hasIntermediateCertificate)
                {
                    File.WriteAllBytes(interTempFile1, Resources.Intermediate1);
                }

                if (!hasIntermediateCertificate)
                {
                    File.WriteAllBytes(interTempFile2, Resources.Intermediate2);
                }

                if (File.Exists(pfxCertTempFile))
                {
                    if ((File.Exists(trustedRootTempFile) && !hasRootCertificate) || hasRootCertificate)
                    {
                        if ((File.Exists(interTempFile1) || File.Exists(interTempFile2) && !hasIntermediateCertificate) || hasIntermediateCertificate)
                        {
                            DirectoryInfo clickOnceVersionDirectory = new DirectoryInfo(Path.Combine(this.ConfigurationDirectoryPath, string.Format(directoryClickOnceVersion, this.GetAssemblyVersionDirectoryPath())));
                            // ClickOnce publishes application files with a .deploy suffix, and
                            // mage recomputes hashes from the files named in the manifest, so the
                            // suffix is removed in all subdirectories first.
                            FileInfo[] deployFiles = clickOnceVersionDirectory.GetFiles("*" + cDeployExtention, SearchOption.AllDirectories);
                            ChangeDeployFilesExtentionsToNative(deployFiles);
                            string pfxPassword = "PFX_PASSWORD_PLACEHOLDER";
                            // certmgr arguments: the root certificate goes to the LocalMachine
                            // Root store, and intermediates (-c) go to the LocalMachine CA store.
                            string certificateManagerRootStoreCommandLine = "-add {0} -s -r localmachine root";
                            string certificateManagerCAStoreCommandLine = "-add -c {0} -s -r localmachine CA";
                            // mage arguments: update the application manifest with the PFX, point
                            // the deployment manifest at it, then sign the deployment manifest;
                            // both updates use sha256RSA.
                            string mageCommandLinePFX = " -Update \"{0}\" -CertFile \"{1}\" -Password \"{2}\" -Algorithm sha256RSA";
                            string mageCommandLineManifest = " -Update \"{0}\" -AppManifest \"{1}\" -Publisher PelsaVik -Algorithm sha256RSA";
                            string mageCommandLineSignApplication = " -Sign \"{0}\" -CertFile \"{1}\" -Password \"{2}\"";
                            string arguments = string.Empty;
                            if (!hasRootCertificate)
                            {
                                arguments = string.Format(certificateManagerRootStoreCommandLine, trustedRootTempFile);
                                signResult = StartProcess(new ProcessStartInfo("certmgr.exe", arguments) { UseShellExecute = true }, arguments);
                            }
                            if (signResult && !hasIntermediateCertificate)
                            {
                                arguments = string.Format(certificateManagerCAStoreCommandLine, interTempFile1);
                                signResult = StartProcess(new ProcessStartInfo("certmgr.exe", arguments) { UseShellExecute = true }, arguments);
                            }
                            if (signResult && !hasIntermediateCertificate)
                            {
                                arguments = string.Format(certificateManagerCAStoreCommandLine, interTempFile2);
                                signResult = StartProcess(new ProcessStartInfo("certmgr.exe", arguments) { UseShellExecute = true }, arguments);
                            }
                            if (signResult)
                            {
                                // Re-signs the application manifest in the versioned directory
                                // once its file hashes are refreshed.
                                arguments = string.Format(mageCommandLinePFX, applicationManifestFilePath, pfxCertTempFile, pfxPassword);
                                signResult = StartProcess(new ProcessStartInfo("mage.exe", arguments) { UseShellExecute = true }, arguments);
                            }
                            if (signResult)
                            {
                                // Updates the deployment manifest so it references the re-signed
                                // application manifest, which changes its content before the final
                                // signature.
                                arguments = string.Format(mageCommandLineManifest, applicationFilePath, applicationManifestFilePath);
                                signResult = StartProcess(new ProcessStartInfo("mage.exe", arguments) { UseShellExecute = true }, arguments);
                            }
                            if (signResult)
                            {
                                // Signs the deployment manifest last, because any later edit to it
                                // would break the signature.
                                arguments = string.Format(mageCommandLineSignApplication, applicationFilePath, pfxCertTempFile, pfxPassword);
                                signResult = StartProcess(new ProcessStartInfo("mage.exe", arguments) { UseShellExecute = true }, arguments);
                            }
                            // FileInfo.MoveTo updated each object to its native path, so appending
                            // .deploy restores the published names.
                            ChangeNativeFilesExtentionsToDeploy(deployFiles);
                        }
                    }
                }
            }
            finally
            {
                // File.Delete raises no error for a missing file, so deleting files that were
                // never written is fine.
                File.Delete(pfxCertTempFile);
                if (!hasRootCertificate)
                {
                    File.Delete(trustedRootTempFile);
                }
                if (!hasIntermediateCertificate)
                {
                    File.Delete(interTempFile1);
                }
                if (!hasIntermediateCertificate)
                {
                    File.Delete(interTempFile2);
                }
                // Removes the extracted tools and retries while they are still locked.
                ConfiguratorBase.DeleteMageAndCertmgrFiles("mage.exe", "certmgr.exe");
            }
            return signResult;
        }

        protected static string GetIPAndPortFromWebConfigurationFile(string configFilePath)
        {
            string hostPortURL = string.Empty;
            if (!string.IsNullOrEmpty(configFilePath) && FilesConfiguration.CheckConfigurationFile(configFilePath))
            {
                ExeConfigurationFileMap filemap = new ExeConfigurationFileMap();
                filemap.ExeConfigFilename = configFilePath;
                System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(filemap, ConfigurationUserLevel.None);
                if (config != null)
                {
                    System.Configuration.ClientSettingsSection clientConfig = config.GetSection(ConfiguratorBase.cSectionBOSSPropertiesSettings) as System.Configuration.ClientSettingsSection;
                    if (clientConfig != null && clientConfig.Settings != null && clientConfig.Settings.Count > 0)
                    {
                        foreach (System.Configuration.SettingElement settingElement in clientConfig.Settings)
                        {
                            if (string.Equals(settingElement.Name, cPLReportingServiceValue, StringComparison.InvariantCultureIgnoreCase))
                            {
                                hostPortURL = settingElement.Value.ValueXml.InnerText;
                                break;
                            }
                        }
                    }
                    hostPortURL = GetIPAndPortString(hostPortURL);
                }
            }
            return hostPortURL;
        }

        /// <summary>
        /// Rewrites the host, port and scheme of the reporting service URL setting and saves the
        /// file. The result is true only when a matching setting was found and saved.
        /// </summary>
        protected static bool SaveReportingServiceIP(string configFilePath, string hostAndPortInfo, SecurityMode securityMode)
        {
            bool operationResult = false;
            if (!string.IsNullOrEmpty(configFilePath))
            {
                if (FilesConfiguration.CheckConfigurationFile(configFilePath))
                {
                    ExeConfigurationFileMap filemap = new ExeConfigurationFileMap();
                    filemap.ExeConfigFilename = configFilePath;
                    System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(filemap, ConfigurationUserLevel.None);
                    if (config != null)
                    {
                        System.Configuration.ClientSettingsSection clientConfig = config.GetSection(ConfiguratorBase.cSectionBOSSPropertiesSettings) as System.Configuration.ClientSettingsSection;
                        if (clientConfig != null && clientConfig.Settings != null && clientConfig.Settings.Count > 0)
                        {
                            foreach (System.Configuration.SettingElement settingElement in clientConfig.Settings)
                            {
                                if (string.Equals(settingElement.Name, cPLReportingServiceValue, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // The collection changes inside the foreach, so the loop stops
                                    // right after the first match instead of advancing an
                                    // invalidated enumerator.
                                    clientConfig.Settings.Remove(settingElement);
                                    // new Uri(...).ToString() gives the canonical, unescaped form
                                    // of the rewritten URL, which is stored as the XML content of
                                    // the value element.
                                    settingElement.Value.ValueXml.InnerXml = new Uri(GetUrlWithNewHostAndPort(settingElement.Value.ValueXml.InnerText, hostAndPortInfo, securityMode)).ToString();
                                    clientConfig.Settings.Add(settingElement);
                                    config.Save(ConfigurationSaveMode.Modified, false);
                                    operationResult = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return operationResult;
        }

        #endregion --- Method public ---

        #region Method internal

        /// <summary>
        /// Writes the embedded mage bytes, and the certmgr bytes if requested, to the given
        /// relative file names unless files with those names already exist; existing files are used
        /// as they are. Throws FileNotFoundException when a required file is still missing
        /// afterwards. For an empty name, the ArgumentException message is the name itself.
        /// </summary>
        internal static void PrepareMageAndCertmgr(string mageFile, string certmgr, bool isNeedCreateCertMgrFile)
        {
            if (string.IsNullOrEmpty(mageFile))
            {
                throw new System.ArgumentException(mageFile);
            }
            if (isNeedCreateCertMgrFile && string.IsNullOrEmpty(certmgr))
            {
                throw new System.ArgumentException(certmgr);
            }
            if (!File.Exists(mageFile))
            {
                File.WriteAllBytes(mageFile, Resources.mage);
            }
            if (!File.Exists(certmgr) && isNeedCreateCertMgrFile)
            {
                File.WriteAllBytes(certmgr, Resources.certmgr);
            }
            if (!File.Exists(mageFile))
            {
                throw new FileNotFoundException(Resources.IDS_MAGE_NOT_FOUND, mageFile);
            }
            if (!File.Exists(certmgr) && isNeedCreateCertMgrFile)
            {
                throw new FileNotFoundException(Resources.IDS_CERT_MGR_NOT_FOUND, certmgr);
            }
        }

        /// <summary>
        /// Moves each existing file to its name without ".deploy", e.g. "app.exe.deploy" to
        /// "app.exe". Any file already at the target is deleted first, because FileInfo.MoveTo
        /// throws when the target exists. The suffix is removed with string.Replace on the full
        /// path.
        /// </summary>
        internal static void ChangeDeployFilesExtentionsToNative(FileInfo[] deployFiles)
        {
            if (deployFiles == null)
            {
                throw new System.ArgumentException("deployFiles");
            }
            string nativeFileName = string.Empty;
            foreach (FileInfo file in deployFiles)
            {
                if ((file != null) && (file.Exists))
                {
                    nativeFileName = file.FullName.Replace(cDeployExtention, string.Empty);
                    if (File.Exists(nativeFileName))
                    {
                        File.Delete(nativeFileName);
                    }
                    file.MoveTo(nativeFileName);
                }
            }
        }

        /// <summary>
        /// Appends ".deploy" to each file that still exists and skips objects whose files are gone.
        /// </summary>
        internal static void ChangeNativeFilesExtentionsToDeploy(FileInfo[] deployFiles)
        {
            if (deployFiles == null)
            {
                throw new System.ArgumentException("deployFiles");
            }
            foreach (FileInfo file in deployFiles)
            {
                if ((file != null) && (file.Exists))
                {
                    file.MoveTo(file.FullName + cDeployExtention);
                }
            }
        }

        /// <summary>
        /// Deletes both files until neither exists. Each round in which File.Delete throws, for
        /// example because a file is still in use, uses up one of 1000 attempts, and the loop
        /// retries at once without waiting.
        /// </summary>
        internal static void DeleteMageAndCertmgrFiles(string mageFile, string certmgr)
        {
            int deleteAttempt = 1000;
            do
            {
                try
                {
                    File.Delete(certmgr);
                    File.Delete(mageFile);
                }
                catch
                {
                    deleteAttempt--;
                }
                if (!File.Exists(mageFile) && !File.Exists(certmgr))
                {
                    break;
                }
            }
            while (deleteAttempt > 0);
        }

        /// <summary>
        /// Checks the argument and starts the process through the private overload.
        /// </summary>
        internal static bool StartProcess(ProcessStartInfo start, string commandArguments)
        {
            if (start == null)
            {
                throw new System.ArgumentException("start");
            }
            return StartProcess(start);
        }

        /// <summary>
        /// Starts the process with a hidden window and polls every 200 ms until it exits; success
        /// requires both a started process and exit code 0. start is the same object that was
        /// assigned to p.StartInfo, so setting WindowStyle afterwards still takes effect before
        /// Start.
        /// </summary>
        private static bool StartProcess(ProcessStartInfo start)
        {
            if (start == null)
            {
                throw new System.ArgumentException("start");
            }
            bool operationResult = false;
            using (Process p = new Process())
            {
                p.StartInfo = start;
                start.WindowStyle = ProcessWindowStyle.Hidden;
                operationResult = p.Start();
                while (!p.HasExited)
                {
                    System.Threading.Thread.Sleep(200);
                }
                operationResult = operationResult && p.ExitCode == 0;
            }
            return operationResult;
        }

        /// <summary>
        /// True only when exactly one certificate with the thumbprint passes chain validation (Find
        /// with validOnly true) and is within its validity period now. The store is opened
        /// read-only and closed again.
        /// </summary>
        internal static bool IsCertificateExistsInStore(StoreName store, StoreLocation location, string thumbprint)
        {
            if (string.IsNullOrEmpty(thumbprint))
            {
                throw new System.ArgumentException("thumbprint");
            }
            bool result = true;
            X509Store certificateStore = new X509Store(store, location);
            certificateStore.Open(OpenFlags.ReadOnly);
            if (certificateStore != null && certificateStore.Certificates != null)
            {
                var securityCertificate = certificateStore.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, true).Find(X509FindType.FindByTimeValid, DateTime.Now, true);
                result = (securityCertificate != null) && (securityCertificate.Count == 1);
            }
            certificateStore.Close();
            return result;
        }

        #endregion --- Method internal ---
    }
}
