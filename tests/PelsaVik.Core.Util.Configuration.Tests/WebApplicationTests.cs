/*
 * Tests the web-application side of ConfiguratorBase: switching IIS and web.config authentication,
 * and UpdateServiceConfiguration with a reporting directory. Each test writes a web.config from
 * cWebConfig under a uniquely named application folder. It then calls HostWebApplications, so that
 * configuration lookups resolve inside the Deployment. It checks web.config attributes through
 * Attribute and IIS settings through IisAuthentication, which reads applicationHost.config from
 * the current directory that Deployment set.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using PelsaVik.Core.CommonTypes.DatabaseContextConfig;
using Xunit;

namespace PelsaVik.Core.Util.Configuration.Tests
{
    public class WebApplicationTests
    {
        /// <summary>
        /// {0} fills the authentication mode and {1} the impersonate flag. Both requireSSL
        /// attributes start as false.
        /// </summary>
        private const string cWebConfig = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <system.web>
    <authentication mode=""{0}"">
      <forms requireSSL=""false"" />
    </authentication>
    <identity impersonate=""{1}"" />
    <httpCookies requireSSL=""false"" />
  </system.web>
</configuration>";

        /// <summary>
        /// The attribute of the first element of that name in the file, lower case; null where there is none
        /// </summary>
        private static string Attribute(string file, string element, string attribute)
        {
            XElement found = XDocument.Load(file).Descendants(element).FirstOrDefault();
            // Lower-casing makes "True" and "true" compare equal.
            return found == null || found.Attribute(attribute) == null ? null : found.Attribute(attribute).Value.ToLowerInvariant();
        }

        private static string IisAuthentication(string application, string section)
        {
            // Single throws unless exactly one location matches "Default Web Site/" plus the
            // application name and exactly one section lies under it. The enabled value is
            // returned without lower-casing.
            return XDocument.Load("applicationHost.config").Root.Elements("location").Single(l => (string)l.Attribute("path") == "Default Web Site/" + application)
                .Descendants(section).Single().Attribute("enabled").Value;
        }

        [Fact]
        public void SwitchAuthenticationMode_SetsIisAndWebConfigForActiveDirectoryOrOwin()
        {
            using (Deployment deployment = new Deployment())
            {
                // A fresh name per run keeps this application's location entry apart from any
                // other.
                string application = "App" + Guid.NewGuid().ToString("N");
                string webConfig = deployment.Write(Path.Combine(application, "web.config"), string.Format(cWebConfig, "Forms", "false"));
                deployment.HostWebApplications();

                // Active Directory with Transport: anonymous off, Windows on, mode windows, and
                // SSL required for forms and cookies.
                deployment.Configurator.SwitchAuthentication(new ElementsConfig { ActiveDirectoryAuthentication = true }, SecurityMode.Transport, application, false);

                Assert.Equal("false", IisAuthentication(application, "anonymousAuthentication"));
                Assert.Equal("true", IisAuthentication(application, "windowsAuthentication"));
                Assert.Equal("windows", Attribute(webConfig, "authentication", "mode"));
                Assert.Equal("true", Attribute(webConfig, "forms", "requireSSL"));
                Assert.Equal("true", Attribute(webConfig, "httpCookies", "requireSSL"));

                // OWIN with no security turns anonymous on and Windows off and sets mode none.
                // NotEqual "true" accepts a missing attribute as well as "false".
                deployment.Configurator.SwitchAuthentication(new ElementsConfig(), SecurityMode.None, application, true);

                Assert.Equal("true", IisAuthentication(application, "anonymousAuthentication"));
                Assert.Equal("false", IisAuthentication(application, "windowsAuthentication"));
                Assert.Equal("none", Attribute(webConfig, "authentication", "mode"));
                Assert.NotEqual("true", Attribute(webConfig, "identity", "impersonate"));
                Assert.NotEqual("true", Attribute(webConfig, "httpCookies", "requireSSL"));
            }
        }

        [Fact]
        public void UpdateServiceConfiguration_WithReportingDirectory_SavesReportingServiceAndOpensItAnonymously()
        {
            using (Deployment deployment = new Deployment())
            {
                string reporting = "Reporting" + Guid.NewGuid().ToString("N");
                string reportingAppConfig = deployment.Write(Path.Combine(reporting, "bin", "app.config"), Deployment.cServiceAppConfig);
                string webConfig = deployment.Write(Path.Combine(reporting, "web.config"), string.Format(cWebConfig, "Windows", "true"));
                deployment.HostWebApplications();
                var contexts = deployment.Configurator.GetConfigurationList();
                // Dropping the second context, Test, leaves only Production to write.
                contexts.RemoveAt(1);

                Assert.Equal(3, deployment.Configurator.UpdateServiceConfiguration(contexts, deployment.Configurator.GetAppElementConfig(), reporting));

                // The reporting app.config began as a copy of the service one with five connection
                // strings, and afterwards it must hold Production alone.
                Assert.Equal("Production", XDocument.Load(reportingAppConfig).Descendants("connectionStrings").Elements("add").Single().Attribute("name").Value);
                // The reporting site ends up anonymous even though its web.config started with
                // Windows mode and impersonation on.
                Assert.Equal("true", IisAuthentication(reporting, "anonymousAuthentication"));
                Assert.Equal("false", IisAuthentication(reporting, "windowsAuthentication"));
                Assert.Equal("none", Attribute(webConfig, "authentication", "mode"));
                Assert.NotEqual("true", Attribute(webConfig, "identity", "impersonate"));
            }
        }
    }
}
