/*
 * Tests FilesConfiguration and the static helpers of ConfiguratorBase that deal with paths, file
 * checks, WCF algorithm suites, colour indexes and SQL connection strings. The path and file
 * checks run inside a Deployment so that they see its folder layout. The suite, colour and builder
 * tests need no files.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel.Security;
using Xunit;

namespace PelsaVik.Core.Util.Configuration.Tests
{
    public class FilesConfigurationTests
    {
        [Fact]
        public void Constructor_NormalizesDeploymentPath()
        {
            using (Deployment deployment = new Deployment())
            {
                // Root was handed to the configurator with a trailing separator; the stored path
                // has none.
                Assert.Equal(deployment.Root, deployment.Configurator.ConfigurationDirectoryPath);
                // Doubled trailing separators are trimmed as well. Assert.Throws matches the exact
                // type, so an empty path must raise ArgumentNullException and not a plain
                // ArgumentException.
                Assert.Equal("/srv/pelsavik", ConfiguratorBase.GetNormailzedPath("/srv/pelsavik//"));
                Assert.Throws<System.ArgumentNullException>(() => ConfiguratorBase.GetNormailzedPath(string.Empty));
                // The expected result is a version with underscores in place of dots.
                Assert.Equal("1_0_0_0", deployment.Configurator.GetAssemblyVersionDirectoryPath());
            }
        }

        [Fact]
        public void IsPathValid_NamesWhatIsMissingOrReadOnly()
        {
            using (Deployment deployment = new Deployment())
            {
                string message;
                Assert.True(deployment.Configurator.IsPathValid(out message));
                // On success the message is empty rather than null.
                Assert.Equal(string.Empty, message);

                // A read-only app.config makes the check fail, and the message names that file.
                File.SetAttributes(deployment.ServiceAppConfig, FileAttributes.ReadOnly);
                Assert.False(deployment.Configurator.IsPathValid(out message));
                Assert.StartsWith("Die angegebene Datei kann nicht geschrieben werden (" + deployment.ServiceAppConfig, message);
                // Normal is set back so that the following checks see a writable file and Dispose
                // can delete the folder.
                File.SetAttributes(deployment.ServiceAppConfig, FileAttributes.Normal);

                string[] directories = Directory.GetDirectories(deployment.Root);
                string missing = Path.Combine(deployment.Root, "missing.config");
                // One missing file among the listed ones is enough to fail, and the message
                // contains that file's path.
                Assert.False(FilesConfiguration.IsPathValid(out message, deployment.Root, directories, 2, new List<string> { deployment.ServiceAppConfig, missing }));
                Assert.Contains(missing, message);
                // An empty file list fails too, with the file-not-found message.
                Assert.False(FilesConfiguration.IsPathValid(out message, deployment.Root, directories, 2, new List<string>()));
                Assert.StartsWith("Die angegebene Datei konnte nicht gefunden werden.", message);
                // Two directories exist (ClientApp and Service), so requiring 3 fails.
                Assert.False(FilesConfiguration.IsPathValid(out message, deployment.Root, directories, 3, new List<string> { deployment.ServiceAppConfig }));
                Assert.StartsWith("Die angegebenen Verzeichnisse konnten nicht gefunden werden.", message);
                // A root that does not exist fails with the directory-not-found text.
                Assert.False(FilesConfiguration.IsPathValid(out message, missing, directories, 2, new List<string> { deployment.ServiceAppConfig }));
                Assert.Contains("Das angegebene Verzeichnis konnte nicht gefunden werden.", message);
            }
        }

        [Fact]
        public void SecurityAlgorithmSuites_AreFoundByNameWithBasic256ForUnknownNames()
        {
            SecurityAlgorithmSuite[] suites = FilesConfiguration.GetEncryptionTypes();

            // Distinct counts the array's different instances; all 16 must differ.
            Assert.Equal(16, suites.Distinct().Count());
            Assert.Same(SecurityAlgorithmSuite.Basic128, FilesConfiguration.GetSecurityAlgorithmSuiteFromString(SecurityAlgorithmSuite.Basic128.ToString()));
            Assert.Same(SecurityAlgorithmSuite.TripleDes, FilesConfiguration.GetSecurityAlgorithmSuiteFromString(SecurityAlgorithmSuite.TripleDes.ToString()));
            // Assert.Same requires the exact static instance. An unknown name and null both fall
            // back to Basic256.
            Assert.Same(SecurityAlgorithmSuite.Basic256, FilesConfiguration.GetSecurityAlgorithmSuiteFromString("NoSuchSuite"));
            Assert.Same(SecurityAlgorithmSuite.Basic256, FilesConfiguration.GetSecurityAlgorithmSuiteFromString(null));
        }

        [Fact]
        public void GetColorIndex_MapsStoredColourToTableWithDefaultLast()
        {
            // The stored colour is one-based and the index is zero-based: 3 gives 2 and 16 gives
            // 15. Out-of-range values, 0 and 17, also give 15, the last entry.
            Assert.Equal(2, ConfiguratorBase.GetColorIndex(3));
            Assert.Equal(15, ConfiguratorBase.GetColorIndex(16));
            Assert.Equal(15, ConfiguratorBase.GetColorIndex(0));
            Assert.Equal(15, ConfiguratorBase.GetColorIndex(17));
        }

        [Fact]
        public void GetSqlConnectionStringBuilder_BuildsConnectionOfContext()
        {
            var builder = ConfiguratorBase.GetSqlConnectionStringBuilder(new FilesConfiguration.DatabaseContextConfiguration
            {
                Server = "sql1", Database = "Prod", IsTrustedConnection = true, FailoverServer = "sql2"
            });

            // The expected text holds the same settings as the Production entry in
            // cServiceAppConfig, but with Failover Partner before Initial Catalog, so the
            // comparison depends on the builder's key order.
            Assert.Equal("Data Source=sql1;Failover Partner=sql2;Initial Catalog=Prod;Integrated Security=True", builder.ConnectionString);
        }
    }
}
