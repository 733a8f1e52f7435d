/*
 * Tests the registry side of ConfiguratorBase against the per-test key that Deployment provides
 * under the 32-bit LocalMachine view. Contexts come from GetConfigurationList on the deployment's
 * app.config. They are written with WriteConfiguratinCommonRegistryKeys or
 * WriteConfiguratinElementToRegistry. They are read back through
 * GetApplicationConfigurationUtilityRegistryKey and the static readers, which take the key
 * together with its value names. Other tests cover the Install subkey behind the site name,
 * install path and port, and the Uninstall key that WriteDisplayVersion requires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PelsaVik.Core.CommonTypes.DatabaseContextConfig;
using Xunit;

namespace PelsaVik.Core.Util.Configuration.Tests
{
    public class RegistryTests
    {
        [Fact]
        public void WriteConfiguratinCommonRegistryKeys_WritesServerContextsAndKeepsDatabaseOrder()
        {
            using (Deployment deployment = new Deployment())
            {
                ConfiguratorBase configurator = deployment.Configurator;
                var contexts = configurator.GetConfigurationList();
                // The order written here, Test before Production, differs from the Production;Test
                // order in the element config. The read at the end of this test shows that writing
                // the common keys leaves it unchanged.
                Assert.True(configurator.WriteDatabaseDescriptionOrderKey(new List<string> { "Test", "Production" }));

                // cPatternIPort splits "appserver:8443" into a Host value "appserver" and a Port
                // value "8443", which is stored as a string.
                Assert.True(configurator.WriteConfiguratinCommonRegistryKeys(contexts, "appserver:8443", SecurityMode.Transport, SecurityAlgorithmSuite.Basic128,
                    configurator.GetAppElementConfig(), new Regex(ConfiguratorBase.cPatternIPort)));

                using (RegistryKey key = configurator.GetApplicationConfigurationUtilityRegistryKey(false))
                {
                    Assert.Equal("appserver", key.GetValue("Host"));
                    Assert.Equal("8443", key.GetValue("Port"));
                    Assert.Equal(SecurityAlgorithmSuite.Basic128.ToString(), key.GetValue("SecurityAlgorithmSuite"));
                    Assert.Equal("Willkommen", key.GetValue("LoginMessage"));
                    // Each context is stored under its own name as one semicolon-joined value. For
                    // Production the value carries server sql1, database Prod, colour 3, failover
                    // sql2 and the description, with two flags between them.
                    Assert.Equal("Production;sql1;Prod;3;True;sql2;True;Live data", key.GetValue("Production"));
                }
                Assert.Equal(new[] { "Test", "Production" }, configurator.ReadDatabaseDescriptionOrderKey());
                // An empty order list is refused and the call returns false.
                Assert.False(configurator.WriteDatabaseDescriptionOrderKey(new List<string>()));
                // A host with no port together with a null element config makes the call throw
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => configurator.WriteConfiguratinCommonRegistryKeys(contexts, "appserver", SecurityMode.None, SecurityAlgorithmSuite.Basic128,
                    null, new Regex(ConfiguratorBase.cPatternIPort)));
            }
        }

        [Fact]
        public void WriteConfiguratinElementToRegistry_WritesContextsLoginSettingsOrderAndSecurityMode()
        {
            using (Deployment deployment = new Deployment())
            {
                TestConfigurator configurator = deployment.Configurator;
                var contexts = configurator.GetConfigurationList();
                ElementsConfig element = configurator.GetAppElementConfig();
                // The chained assignment sets all four flags to true before the write.
                element.ShowUserCount = element.TimeTrackModule = element.ActiveDirectoryAuthentication = element.BypassLogin = true;
                Assert.True(configurator.WriteConfiguratinElementToRegistry(contexts, element));
                using (RegistryKey key = configurator.GetApplicationConfigurationUtilityRegistryKey(false))
                {
                    // Both sides are sorted because registry value names come back in no
                    // guaranteed order.
                    Assert.Equal(contexts.Select(c => c.ToString()).OrderBy(c => c),
                        ConfiguratorBase.CreateConfigurationFromDatabaseContext(key).Select(c => c.ToString()).OrderBy(c => c));
                    ElementsConfig read = ConfiguratorBase.GetConfigurationElement(key, key.GetValueNames());
                    Assert.Equal("Willkommen", read.Text);
                    Assert.True(read.Bold);
                    Assert.True(read.ShowUserCount && read.TimeTrackModule && read.ActiveDirectoryAuthentication && read.BypassLogin);
                    Assert.Equal("de", read.Language);
                }
                // This write takes the order from the element config's databaseOrder,
                // Production;Test.
                Assert.Equal(new[] { "Production", "Test" }, configurator.ReadDatabaseDescriptionOrderKey());

                // Rewriting with Message mode stores that mode, and the context count stays at
                // two, so a second write does not duplicate contexts.
                Assert.True(configurator.WriteElementToRegistry(contexts, element, SecurityMode.Message));
                using (RegistryKey key = configurator.GetApplicationConfigurationUtilityRegistryKey(false))
                {
                    Assert.Equal(SecurityMode.Message, ConfiguratorBase.GetSecurityMode(key, key.GetValueNames()));
                    Assert.Equal(2, ConfiguratorBase.CreateConfigurationFromDatabaseContext(key).Count);
                }
            }
        }

        [Fact]
        public void ReadingTheKey_ReturnsWrittenValuesAndSkipsMalformedContexts()
        {
            using (Deployment deployment = new Deployment())
            {
                ConfiguratorBase configurator = deployment.Configurator;
                var contexts = configurator.GetConfigurationList();
                configurator.WriteConfiguratinCommonRegistryKeys(contexts, "appserver:8080", SecurityMode.Message, SecurityAlgorithmSuite.TripleDes,
                    configurator.GetAppElementConfig(), new Regex(ConfiguratorBase.cPatternIPort));
                // true is passed here because the test writes values through this key; the reads
                // elsewhere pass false.
                using (RegistryKey key = configurator.GetApplicationConfigurationUtilityRegistryKey(true))
                {
                    // Three malformed context values. "Short" has only three fields and "Renamed"
                    // names a different context in its first field; neither comes back. "NoColor"
                    // has colour 99, outside the colour table.
                    key.SetValue("Short", "Short;sql1;Db");
                    key.SetValue("Renamed", "Other;sql1;Db;2");
                    key.SetValue("NoColor", "NoColor;sql1;Db;99;True");
                    key.SetValue("ida:ClientId", "client-1");
                    key.SetValue("ida:TenantId", "tenant-1");
                    key.SetValue("ida:RedirectUri", "https://appserver/signin");
                    key.SetValue("ida:AADInstance", "https://login.example/{0}");
                    key.SetValue("owin:appStartup", "PelsaVik.Startup");
                    key.SetValue("owin:AutomaticAppStartup", "true");
                    // The ShowBOSSUserCount value is what sets ShowUserCount when it is read.
                    key.SetValue("ShowBOSSUserCount", "True");
                    // "en" replaces the "de" that came from the element config.
                    key.SetValue("Language", "en");
                }

                using (RegistryKey key = configurator.GetApplicationConfigurationUtilityRegistryKey(false))
                {
                    string[] names = key.GetValueNames();
                    // Host and Port are joined back into "appserver:8080".
                    Assert.Equal("appserver:8080", ConfiguratorBase.GetHostName(key, names));
                    Assert.Equal(SecurityMode.Message, ConfiguratorBase.GetSecurityMode(key, names));
                    Assert.Equal(SecurityAlgorithmSuite.TripleDes, ConfiguratorBase.GetSecurityAlgorithm(key, names));
                    Assert.Equal("client-1", ConfiguratorBase.GetClientID(key, names));
                    Assert.Equal("tenant-1", ConfiguratorBase.GetTenantID(key, names));
                    Assert.Equal("https://appserver/signin", ConfiguratorBase.GetPostBackUrl(key, names));
                    Assert.Equal("https://login.example/{0}", ConfiguratorBase.GetADInstance(key, names));
                    Assert.Equal("PelsaVik.Startup", ConfiguratorBase.GetAppStartUp(key, names));
                    Assert.Equal("true", ConfiguratorBase.GetAutomaticAppStartup(key, names));
                    // With Message mode and the ida and owin values set above, the test expects
                    // CertificateAuth.
                    Assert.Equal((int)ApplicationAuthType.CertificateAuth, ConfiguratorBase.GetAuthType(key, names));

                    ElementsConfig element = ConfiguratorBase.GetConfigurationElement(key, names);
                    Assert.Equal("Willkommen", element.Text);
                    Assert.True(element.Bold);
                    Assert.True(element.ShowUserCount);
                    Assert.Equal("en", element.Language);

                    // Sorting by name puts NoColor before Production and Test. NoColor reads back
                    // with colour 16, an empty failover, False in the seventh field and an empty
                    // description, while the two real contexts round-trip unchanged.
                    var read = ConfiguratorBase.CreateConfigurationFromDatabaseContext(key).OrderBy(c => c.DatabaseContext).ToList();
                    Assert.Equal(new[] { "NoColor;sql1;Db;16;True;;False;" }.Concat(contexts.Select(c => c.ToString())), read.Select(c => c.ToString()));
                    // A null key is rejected with ArgumentException.
                    Assert.Throws<ArgumentException>(() => ConfiguratorBase.GetHostName(null, names));
                }
            }
        }

        [Fact]
        public void InstallHive_ReadsSiteInstallPathAndPortWithDefaults()
        {
            using (Deployment deployment = new Deployment())
            {
                ConfiguratorBase configurator = deployment.Configurator;
                // With no Install subkey, the defaults are cDefaultSiteName and port 80.
                Assert.Equal(ConfiguratorBase.cDefaultSiteName, configurator.GetSiteName());
                Assert.Equal(80, configurator.GetWebSitePort());
                using (RegistryKey install = deployment.CreateKey("Install"))
                {
                    install.SetValue("InstallPath", "/opt/pelsavik");
                    // 70000 lies above the TCP port range of 0 to 65535, and the test still
                    // expects 80. Without WebSiteDescription the site name also stays at its
                    // default.
                    install.SetValue("WebSitePort", "70000");
                }
                Assert.Equal(ConfiguratorBase.cDefaultSiteName, configurator.GetSiteName());
                Assert.Equal(80, configurator.GetWebSitePort());
                // CreateKey reopens the existing key, so InstallPath from the first block remains
                // and only the port and description change.
                using (RegistryKey install = deployment.CreateKey("Install"))
                {
                    install.SetValue("WebSiteDescription", "PelsaVik Site");
                    install.SetValue("WebSitePort", "8080");
                }

                Assert.Equal("PelsaVik Site", configurator.GetSiteName());
                Assert.Equal("/opt/pelsavik", configurator.GetInstallPath());
                Assert.Equal(8080, configurator.GetWebSitePort());
                // Registry value names ignore case, so "installpath" finds InstallPath. This
                // reader takes the full subkey path.
                Assert.Equal("/opt/pelsavik", RegistryConfiguration.GetStringValueFromInstallHive(deployment.RegistryRoot + @"\Install", "installpath"));
                // A null value name throws ArgumentException.
                Assert.Throws<ArgumentException>(() => RegistryConfiguration.GetStringValueFromInstallHive(deployment.RegistryRoot, null));
            }
        }

        [Fact]
        public void WriteDisplayVersion_SetsVersionOfAnInstalledProductOnly()
        {
            using (Deployment deployment = new Deployment())
            {
                // The "B" format wraps the guid in braces.
                string guid = Guid.NewGuid().ToString("B");
                // No Uninstall key exists for the new guid yet, so the write is refused.
                Assert.False(deployment.Configurator.WriteDisplayVersion(guid, "2.1.0"));
                string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + guid;
                // The Uninstall key is created in the same 32-bit view, not under RegistryRoot,
                // and its handle is closed at once.
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(uninstall).Close();

                Assert.True(deployment.Configurator.WriteDisplayVersion(guid, "2.1.0"));
                // A guid with no Uninstall key still returns false after another product's key
                // exists.
                Assert.False(deployment.Configurator.WriteDisplayVersion("no-guid", "2.1.0"));
                Assert.Equal("2.1.0", RegistryConfiguration.GetStringValueFromInstallHive(uninstall, "DisplayVersion"));
            }
        }
    }
}
