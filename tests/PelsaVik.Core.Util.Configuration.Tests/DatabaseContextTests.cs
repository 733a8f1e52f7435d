/*
 * Tests for the database contexts and login screen settings kept in the service app.config. They
 * cover reading them, saving them back, validating context names, and the errors raised when the
 * file is read-only or missing. Every test except the validation one works on a fresh Deployment
 * folder.
 */
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Xunit;

namespace PelsaVik.Core.Util.Configuration.Tests
{
    public class DatabaseContextTests
    {
        [Fact]
        public void GetConfigurationList_ReadsSqlClientContextsWithTheirProperties()
        {
            using (Deployment deployment = new Deployment())
            {
                var contexts = deployment.Configurator.GetConfigurationList();

                // Contexts come back in file order. ToString joins the fields with semicolons,
                // from name, server and database through to the description. Unset values show as
                // 0, False or empty, as in the Test entry.
                Assert.Equal(new[] { "Production", "Test" }, contexts.Select(c => c.DatabaseContext));
                Assert.Equal("Production;sql1;Prod;3;True;sql2;True;Live data", contexts[0].ToString());
                Assert.Equal("Test;sql1;Test;0;False;;False;", contexts[1].ToString());
            }
        }

        [Fact]
        public void GetAppElementConfig_ReadsLoginScreenSettings()
        {
            using (Deployment deployment = new Deployment())
            {
                var element = deployment.Configurator.GetAppElementConfig();

                Assert.Equal("Willkommen", element.Text);
                Assert.True(element.Bold);
                Assert.False(element.ShowUserCount);
                Assert.Equal("de", element.Language);
                // DatabaseOrder holds the context names joined by semicolons.
                Assert.Equal("Production;Test", element.DatabaseOrder);
            }
        }

        [Fact]
        public void UpdateServiceConfiguration_SavesContextsAndConnectionStrings()
        {
            using (Deployment deployment = new Deployment())
            {
                var contexts = deployment.Configurator.GetConfigurationList();
                contexts[1].Color = 5;
                contexts[1].DatabaseDescription = "Testdaten";
                contexts.Add(new FilesConfiguration.DatabaseContextConfiguration { DatabaseContext = "Archive", Server = "sql4", Database = "Arch", IsTrustedConnection = true });

                // Validation passes for three distinct names, and the update reports 2 for this
                // list. Reading the file back gives the same three contexts, including the edited
                // Test and the new Archive.
                Assert.True(TestConfigurator.Validate(contexts));
                Assert.Equal(2, deployment.Configurator.UpdateServiceConfiguration(contexts, deployment.Configurator.GetAppElementConfig(), null));
                Assert.Equal(contexts.Select(c => c.ToString()), deployment.Configurator.GetConfigurationList().Select(c => c.ToString()));

                // Saving only the order changes DatabaseOrder but leaves the login text and all
                // contexts as they were.
                Assert.True(TestConfigurator.SaveOrder(deployment.ServiceAppConfig, "Test;Archive;Production"));
                Assert.Equal("Test;Archive;Production", deployment.Configurator.GetAppElementConfig().DatabaseOrder);
                Assert.Equal("Willkommen", deployment.Configurator.GetAppElementConfig().Text);
                Assert.Equal(contexts.Select(c => c.ToString()), deployment.Configurator.GetConfigurationList().Select(c => c.ToString()));
            }
        }

        [Fact]
        public void ValidateDatabaseContextConfiguration_RejectsDuplicateNamesAndAcceptsNoEmptyList()
        {
            var contexts = new List<FilesConfiguration.DatabaseContextConfiguration>
            {
                new FilesConfiguration.DatabaseContextConfiguration { DatabaseContext = "Production" },
                new FilesConfiguration.DatabaseContextConfiguration { DatabaseContext = "production " }
            };

            // Production and production with a trailing space count as duplicates, so the name
            // check ignores case and that space, and its message names the context. An empty list
            // is rejected with false, not with an exception.
            var error = Assert.Throws<ConfigurationErrorsException>(() => TestConfigurator.Validate(contexts));
            Assert.Contains("Production", error.Message);
            Assert.False(TestConfigurator.Validate(new List<FilesConfiguration.DatabaseContextConfiguration>()));
        }

        [Fact]
        public void ConfigurationFile_MissingOrReadOnly_Throws()
        {
            using (Deployment deployment = new Deployment())
            {
                File.SetAttributes(deployment.ServiceAppConfig, FileAttributes.ReadOnly);
                // A read-only file makes even a plain read fail, with an IOException whose message
                // carries the asserted text.
                var readOnly = Assert.Throws<IOException>(() => deployment.Configurator.GetConfigurationList());
                Assert.Contains("kann nicht geschrieben werden", readOnly.Message);

                File.SetAttributes(deployment.ServiceAppConfig, FileAttributes.Normal);
                File.Delete(deployment.ServiceAppConfig);
                // A missing file gives FileNotFoundException both when reading the login settings
                // and when saving connection strings, even with null for the other arguments.
                Assert.Throws<FileNotFoundException>(() => deployment.Configurator.GetAppElementConfig());
                Assert.Throws<FileNotFoundException>(() => ConfiguratorBase.SaveConnectionStrings(deployment.ServiceAppConfig, null, null));
            }
        }
    }
}
