/*
 * Builds a throwaway deployment for each test: a temporary folder holding Service/bin/app.config
 * and an empty ClientApp folder, a fresh registry path under the 32-bit LocalMachine view, and a
 * TestConfigurator aimed at both. TestConfigurator derives from ConfiguratorBase and forwards to
 * its protected members, so the tests can call them directly. Deployment also moves the process's
 * current directory into the folder. On request it sets the AppDomain data an ASP.NET host would
 * set. Dispose clears that data, restores the directory and deletes the folder. The assembly
 * attribute turns off xUnit's parallel runs, because every Deployment changes process-wide state
 * such as the current directory and AppDomain data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using Microsoft.Win32;
using PelsaVik.Core.CommonTypes.DatabaseContextConfig;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelsaVik.Core.Util.Configuration.Tests
{
    /// <summary>
    /// The library's caller: a configurator as the product derives it, with its protected members opened to the tests
    /// </summary>
    internal sealed class TestConfigurator : ConfiguratorBase
    {
        /// <summary>
        /// The fixed names "ClientApp" and "Service" match the ClientApp folder and the Service
        /// folder that Deployment creates under the root.
        /// </summary>
        public TestConfigurator(string path, string applicationRegistryRoot)
            : base(path, "ClientApp", "Service", applicationRegistryRoot)
        {
        }

        public override bool SaveConfiguration()
        {
            // The null third argument gives no reporting directory, unlike the WebApplicationTests
            // call that passes one; success means the call reports a count above zero.
            return UpdateServiceConfiguration(GetConfigurationList(), GetAppElementConfig(), null) > 0;
        }

        public override bool IsPathValid(out string message)
        {
            // The 2 is checked against the root's subdirectory list. A Deployment has exactly two,
            // ClientApp and Service, and FilesConfigurationTests show that asking for 3 fails. The
            // listed file is the app.config that Deployment writes.
            return FilesConfiguration.IsPathValid(out message, ConfigurationDirectoryPath, Directory.GetDirectories(ConfigurationDirectoryPath), 2,
                new List<string> { Path.Combine(ConfigurationDirectoryPath, "Service", "bin", "app.config") });
        }

        public override bool WriteDisplayVersion(string guid, string version)
        {
            // RegistryTests show that this returns false unless an Uninstall key for the guid
            // exists.
            return RegistryConfiguration.WriteDisplayVersion(guid, version);
        }

        /// <summary>
        /// This and the forwarders below only rename protected members of ConfiguratorBase. The
        /// static ones need no configurator instance.
        /// </summary>
        public static bool Validate(List<FilesConfiguration.DatabaseContextConfiguration> configuration)
        {
            return ValidateDatabaseContextConfiguration(configuration);
        }

        public static bool SaveOrder(string configFilePath, string databaseOrder)
        {
            return SaveDataBaseOrder(configFilePath, databaseOrder);
        }

        public static string ReportingAddress(string configFilePath)
        {
            return GetIPAndPortFromWebConfigurationFile(configFilePath);
        }

        public static bool SaveReportingAddress(string configFilePath, string hostAndPortInfo, SecurityMode securityMode)
        {
            return SaveReportingServiceIP(configFilePath, hostAndPortInfo, securityMode);
        }

        public bool ReplaceInReportConfig(string directoryClickOnceVersion, string file, string hostAndPortInfo, SecurityMode securityMode)
        {
            return ReplaceIISAddressInReportConfig(directoryClickOnceVersion, file, hostAndPortInfo, securityMode);
        }

        public bool WriteElementToRegistry(List<FilesConfiguration.DatabaseContextConfiguration> configuration, ElementsConfig configElement, SecurityMode securityMode)
        {
            // Only the overload that takes a SecurityMode goes through this wrapper; RegistryTests
            // call the two-argument form on the configurator directly.
            return WriteConfiguratinElementToRegistry(configuration, configElement, securityMode);
        }

        public void SwitchAuthentication(ElementsConfig configElement, SecurityMode securityMode, string applicationName, bool isOwinTypeAuth)
        {
            SwitchAuthenticationMode(configElement, securityMode, applicationName, isOwinTypeAuth);
        }
    }

    /// <summary>
    /// A deployment folder in the temporary directory with the service's app.config, and a registry root of its own
    /// </summary>
    internal sealed class Deployment : IDisposable
    {
        /// <summary>
        /// RegistryTests find exactly two contexts written from this file, Production and Test, in
        /// that order. The LocalSqlServer, Broken and Other entries are present but do not come
        /// back as contexts. The Production context entry adds its colour 3, the Active Directory
        /// flag and the description. The elementConfig supplies the login text, bold flag, language
        /// and database order that the tests read back.
        /// </summary>
        public const string cServiceAppConfig = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <section name=""DatabaseContextProperties"" type=""PelsaVik.Core.CommonTypes.DatabaseContextConfig.ContextsSection, PelsaVik.Core.CommonTypes"" />
  </configSections>
  <connectionStrings>
    <clear />
    <add name=""Production"" connectionString=""Data Source=sql1;Initial Catalog=Prod;Integrated Security=True;Failover Partner=sql2"" providerName=""System.Data.SqlClient"" />
    <add name=""Test"" connectionString=""Data Source=sql1;Initial Catalog=Test"" providerName=""System.Data.SqlClient"" />
    <add name=""LocalSqlServer"" connectionString=""Data Source=.;Initial Catalog=aspnetdb"" providerName=""System.Data.SqlClient"" />
    <add name=""Broken"" connectionString=""No Such Keyword=1"" providerName=""System.Data.SqlClient"" />
    <add name=""Other"" connectionString=""Data Source=sql3"" providerName=""System.Data.OleDb"" />
  </connectionStrings>
  <DatabaseContextProperties>
    <contexts>
      <add name=""Production"" contextColor=""3"" isActiveDirectoryAuthentication=""true"" databaseDescription=""Live data"" />
    </contexts>
    <elementConfig text=""Willkommen"" bold=""true"" language=""de"" databaseOrder=""Production;Test"" />
  </DatabaseContextProperties>
</configuration>";

        /// <summary>
        /// Root must be set before Write, which combines paths with it. The current directory is
        /// saved before it is changed, so Dispose can restore it.
        /// </summary>
        public Deployment()
        {
            // A new Guid per Deployment gives each test its own folder, so no test sees another's
            // files.
            Root = Path.Combine(Path.GetTempPath(), "pelsavik-" + Guid.NewGuid().ToString("N"));
            // The same relative path serves CreateKey and the configurator's registry root, so
            // keys written by either are found by the other.
            RegistryRoot = @"SOFTWARE\PelsaVikTests\" + Guid.NewGuid().ToString("N");
            ServiceAppConfig = Write(Path.Combine("Service", "bin", "app.config"), cServiceAppConfig);
            Directory.CreateDirectory(Path.Combine(Root, "ClientApp"));
            // Root is passed with a trailing separator. FilesConfigurationTests expect
            // ConfigurationDirectoryPath to equal Root without it.
            Configurator = new TestConfigurator(Root + Path.DirectorySeparatorChar, RegistryRoot);
            _previousDirectory = Environment.CurrentDirectory;
            // IisAuthentication in WebApplicationTests loads applicationHost.config by a relative
            // name, so it resolves inside this folder.
            Environment.CurrentDirectory = Root;
        }

        private readonly string _previousDirectory;

        public string Root { get; private set; }

        public string RegistryRoot { get; private set; }

        public string ServiceAppConfig { get; private set; }

        public TestConfigurator Configurator { get; private set; }

        /// <summary>
        /// Missing parent folders are created and an existing file is overwritten. The returned
        /// value is the full path under Root.
        /// </summary>
        public string Write(string relativePath, string text)
        {
            string path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public RegistryKey CreateKey(string subKey)
        {
            // CreateSubKey also opens a key that already exists, so calling this twice for
            // "Install" adds values to the same key. The caller owns the returned key and disposes
            // it.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(RegistryRoot + @"\" + subKey);
        }

        /// <summary>
        /// The ASP.NET host's part, which IIS does on Windows: the deployment folder is the site's root, so that
        /// WebConfigurationManager.OpenWebConfiguration finds application/web.config. The library names the application
        /// Path.AltDirectorySeparatorChar + application, which is '\' under MONO_IOMAP, so the root is given that way.
        /// With hosted false the host's part is undone, so that other tests read plain configuration files again.
        /// </summary>
        public void HostWebApplications(bool hosted = true)
        {
            AppDomain.CurrentDomain.SetData(".appPath", hosted ? Configurator.ConfigurationDirectoryPath + Path.DirectorySeparatorChar : null);
            AppDomain.CurrentDomain.SetData(".appVPath", hosted ? Path.AltDirectorySeparatorChar.ToString() : null);
            AppDomain.CurrentDomain.SetData(".:!MonoAspNetHostedApp!:.", hosted ? "yes" : null);
        }

        public void Dispose()
        {
            // Hosting data is cleared first and the current directory is moved back before Root is
            // deleted, so the process is not left inside a removed folder.
            HostWebApplications(false);
            Environment.CurrentDirectory = _previousDirectory;
            Directory.Delete(Root, true);
        }
    }
}
