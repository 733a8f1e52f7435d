/*
 * Tests for rewriting server addresses. They cover building a URL with a new host and port, and
 * parsing host and port back out of a URL. They also cover pointing the ClickOnce deployment
 * manifest, the client endpoint and the reporting setting of a deployed client config at a new
 * server. The two XML constants are minimal files of those kinds, each holding old addresses on
 * oldhost.
 */
using System;
using System.IO;
using System.ServiceModel;
using Xunit;

namespace PelsaVik.Core.Util.Configuration.Tests
{
    public class AddressTests
    {
        private const string cApplication = @"<?xml version=""1.0"" encoding=""utf-8""?>
<asmv1:assembly xmlns:asmv1=""urn:schemas-microsoft-com:asm.v1"" xmlns=""urn:schemas-microsoft-com:asm.v2"">
  <deployment install=""true"">
    <deploymentProvider codebase=""http://oldhost/ClientApp/PelsaVik.application"" />
  </deployment>
</asmv1:assembly>";

        /// <summary>
        /// Holds exactly one client endpoint and one reporting URL; the several-endpoints case
        /// further down is built by adding a second endpoint to this text.
        /// </summary>
        private const string cClientConfig = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <sectionGroup name=""applicationSettings"" type=""System.Configuration.ApplicationSettingsGroup, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"">
      <section name=""PelsaVik.Boss.Properties.Settings"" type=""System.Configuration.ClientSettingsSection, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"" />
    </sectionGroup>
  </configSections>
  <system.serviceModel>
    <client>
      <endpoint address=""http://oldhost/Service/Service.svc"" binding=""wsHttpBinding"" contract=""IService"" name=""Service"" />
    </client>
  </system.serviceModel>
  <applicationSettings>
    <PelsaVik.Boss.Properties.Settings>
      <setting name=""PelsaVikReportingService"" serializeAs=""String"">
        <value>http://oldhost/Reporting/Service.svc</value>
      </setting>
    </PelsaVik.Boss.Properties.Settings>
  </applicationSettings>
</configuration>";

        [Fact]
        public void GetUrlWithNewHostAndPort_SetsHostPortAndSchemeOfSecurityMode()
        {
            // The scheme follows the security mode, not the old URL: Transport gives https and
            // None gives http. When no port is given, the default port of the new scheme is
            // written out explicitly, so the old 8443 or 8080 is dropped rather than kept.
            Assert.Equal("https://newhost:8443/ClientApp/PelsaVik.application",
                ConfiguratorBase.GetUrlWithNewHostAndPort("http://oldhost/ClientApp/PelsaVik.application", "newhost:8443", SecurityMode.Transport));
            Assert.Equal("http://newhost:80/ClientApp/", ConfiguratorBase.GetUrlWithNewHostAndPort("https://oldhost:8443/ClientApp/", "newhost", SecurityMode.None));
            Assert.Equal("https://newhost:443/ClientApp/", ConfiguratorBase.GetUrlWithNewHostAndPort("http://oldhost:8080/ClientApp/", "newhost", SecurityMode.Transport));
        }

        [Fact]
        public void GetUrlWithNewHostAndPort_RejectsPortPastMaximumAndRelativeUrl()
        {
            // Only ports above 65535 count as too large, and a missing port does not. A URL built
            // with such a port, or from a relative URL, fails with UriFormatException.
            Assert.True(ConfiguratorBase.IsPortExceedsMaximum("newhost:65536"));
            Assert.False(ConfiguratorBase.IsPortExceedsMaximum("newhost:65535"));
            Assert.False(ConfiguratorBase.IsPortExceedsMaximum("newhost"));
            Assert.Throws<UriFormatException>(() => ConfiguratorBase.GetUrlWithNewHostAndPort("http://oldhost/", "newhost:65536", SecurityMode.None));
            Assert.Throws<UriFormatException>(() => ConfiguratorBase.GetUrlWithNewHostAndPort("ClientApp/PelsaVik.application", "newhost", SecurityMode.None));
        }

        [Fact]
        public void GetIPAndPortString_KeepsHostAsWrittenAndAddsDefaultPort()
        {
            // The host keeps its case, an https URL without a port gets 443, and a relative path
            // yields an empty string rather than an exception.
            Assert.Equal("NewHost:8080", ConfiguratorBase.GetIPAndPortString("http://NewHost:8080/ClientApp"));
            Assert.Equal("www.example.org:443", ConfiguratorBase.GetIPAndPortString("https://www.example.org/ClientApp"));
            Assert.Equal(string.Empty, ConfiguratorBase.GetIPAndPortString("ClientApp"));
        }

        [Fact]
        public void ReplaceIISAddress_PointsClickOnceAndClientFilesAtNewServer()
        {
            using (Deployment deployment = new Deployment())
            {
                TestConfigurator configurator = deployment.Configurator;
                string application = deployment.Write(Path.Combine("ClientApp", "PelsaVik.application"), cApplication);
                string clientConfig = deployment.Write(Path.Combine("ClientApp", "Application Files", "PelsaVik_" + configurator.GetAssemblyVersionDirectoryPath(), "PelsaVik.exe.config.deploy"), cClientConfig);
                // Names the same version folder as the file written above, with {0} where the
                // version part goes and backslashes as separators.
                const string cVersionDirectory = @"ClientApp\Application Files\PelsaVik_{0}";

                // Each rewrite is checked by reading the address back: first the deployment
                // provider, then the single client endpoint, then the reporting setting.
                Assert.True(ConfiguratorBase.ReplaceIISAddressInoApplicationConfig(application, "newhost:8080", SecurityMode.None));
                Assert.Equal("newhost:8080", FilesConfiguration.GetIPAndPortFromConfigurationFile(application));

                Assert.True(configurator.ReplaceIISAddressInConfigDelpoy(cVersionDirectory, "PelsaVik.exe.config.deploy", "newhost:8443", SecurityMode.Transport));
                Assert.Equal("newhost:8443", FilesConfiguration.GetIPAndPortFromConfigurationFile(clientConfig, FilesConfiguration.cNodeEndpoint, FilesConfiguration.cAttributeAddress));

                Assert.True(configurator.ReplaceInReportConfig(cVersionDirectory, "PelsaVik.exe.config.deploy", "reports:81", SecurityMode.None));
                Assert.Equal("reports:81", TestConfigurator.ReportingAddress(clientConfig));

                // Saving the reporting address keeps the URL path and switches the scheme to https
                // for Transport. It leaves the endpoint written earlier, with its https and 8443,
                // as it was.
                Assert.True(TestConfigurator.SaveReportingAddress(clientConfig, "reports2:8443", SecurityMode.Transport));
                Assert.Equal("reports2:8443", TestConfigurator.ReportingAddress(clientConfig));
                Assert.Contains("<value>https://reports2:8443/Reporting/Service.svc</value>", File.ReadAllText(clientConfig));
                Assert.Contains("https://newhost:8443/Service/Service.svc", File.ReadAllText(clientConfig));

                string severalEndpoints = cClientConfig.Replace("</client>", @"<endpoint address=""http://otherhost/Service/Other.svc"" binding=""wsHttpBinding"" contract=""IOther"" name=""Other"" />
    </client>");
                File.WriteAllText(clientConfig, severalEndpoints);
                // With two endpoints the reader still returns the first one, with http's default
                // port 80 filled in. The rewrite refuses, though: it returns false and leaves the
                // file unchanged byte for byte.
                Assert.Equal("oldhost:80", FilesConfiguration.GetIPAndPortFromConfigurationFile(clientConfig, FilesConfiguration.cNodeEndpoint, FilesConfiguration.cAttributeAddress));
                Assert.False(configurator.ReplaceIISAddressInConfigDelpoy(cVersionDirectory, "PelsaVik.exe.config.deploy", "newhost:8443", SecurityMode.Transport));
                Assert.Equal(severalEndpoints, File.ReadAllText(clientConfig));
                File.WriteAllText(clientConfig, "<configuration />");
                // A config with no endpoint at all is refused the same way.
                Assert.False(configurator.ReplaceIISAddressInConfigDelpoy(cVersionDirectory, "PelsaVik.exe.config.deploy", "newhost:8443", SecurityMode.Transport));
            }
        }
    }
}
