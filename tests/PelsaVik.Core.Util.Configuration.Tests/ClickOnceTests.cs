/*
 * Tests for re-signing a ClickOnce deployment and for giving its bootstrappers a new install URL.
 * The signing tests lay out an application manifest, its .deploy payload and a deployment manifest
 * under ClientApp. They then check that both manifests end up signed and that the deployment
 * manifest records the application manifest's SHA-256 digest. They also check that neither success
 * nor failure leaves tools or files behind in the working directory. The bootstrapper test copies
 * setup.exe from the test output into both ClickOnce root folders and reads back the URL each was
 * started with.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace PelsaVik.Core.Util.Configuration.Tests
{
    public class ClickOnceTests
    {
        private const string cVersionDirectory = @"ClientApp\Application Files\PelsaVik_{0}";

        /// <summary>
        /// The dependent assembly's size of 8 matches the payload written as the .deploy file, the
        /// eight ASCII characters of PelsaVik.
        /// </summary>
        private const string cApplicationManifest = @"<?xml version=""1.0"" encoding=""utf-8""?>
<asmv1:assembly manifestVersion=""1.0"" xmlns:asmv1=""urn:schemas-microsoft-com:asm.v1"" xmlns=""urn:schemas-microsoft-com:asm.v2"">
  <asmv1:assemblyIdentity name=""PelsaVik.exe"" version=""1.0.0.0"" type=""win32"" />
  <dependency>
    <dependentAssembly dependencyType=""install"" codebase=""PelsaVik.exe"" size=""8"">
      <assemblyIdentity name=""PelsaVik"" version=""1.0.0.0"" />
    </dependentAssembly>
  </dependency>
</asmv1:assembly>";

        /// <summary>
        /// The digest value is empty and the description has no publisher; signing has to fill in
        /// both, as the first test checks.
        /// </summary>
        private const string cDeploymentManifest = @"<?xml version=""1.0"" encoding=""utf-8""?>
<asmv1:assembly manifestVersion=""1.0"" xmlns:asmv1=""urn:schemas-microsoft-com:asm.v1"" xmlns=""urn:schemas-microsoft-com:asm.v2"" xmlns:dsig=""http://www.w3.org/2000/09/xmldsig#"">
  <assemblyIdentity name=""PelsaVik.application"" version=""1.0.0.0"" />
  <description xmlns=""urn:schemas-microsoft-com:asm.v1"" />
  <deployment install=""true"">
    <deploymentProvider codebase=""http://appserver/ClientApp/PelsaVik.application"" />
  </deployment>
  <dependency>
    <dependentAssembly dependencyType=""install"" codebase=""Application Files\PelsaVik_1_0_0_0\PelsaVik.exe.manifest"" size=""0"">
      <assemblyIdentity name=""PelsaVik.exe"" version=""1.0.0.0"" type=""win32"" />
      <hash>
        <dsig:DigestMethod Algorithm=""http://www.w3.org/2000/09/xmldsig#sha1"" />
        <dsig:DigestValue />
      </hash>
    </dependentAssembly>
  </dependency>
</asmv1:assembly>";

        [Fact]
        public void SignApplicationManifest_SignsBothManifestsAndCleansUp()
        {
            using (Deployment deployment = new Deployment())
            {
                TestConfigurator configurator = deployment.Configurator;
                string version = Path.Combine("ClientApp", "Application Files", "PelsaVik_" + configurator.GetAssemblyVersionDirectoryPath());
                string manifest = deployment.Write(Path.Combine(version, "PelsaVik.exe.manifest"), cApplicationManifest);
                string deployFile = deployment.Write(Path.Combine(version, "PelsaVik.exe.deploy"), "PelsaVik");
                string application = deployment.Write(Path.Combine("ClientApp", "PelsaVik.application"), cDeploymentManifest);
                // A freshly written deployment manifest carries no signature, so the check starts
                // out false.
                Assert.False(configurator.IsClickOnceApplicationDeploymentManifestSigned("PelsaVik.application"));

                Assert.True(configurator.SignApplicationManifest("PelsaVik.application", cVersionDirectory, "PelsaVik.exe.manifest", "ClientApp"));

                Assert.True(configurator.IsClickOnceApplicationDeploymentManifestSigned("PelsaVik.application"));
                // PreserveWhitespace keeps the whitespace text nodes the signature was computed
                // over; loading without it would change the signed content and verification would
                // fail.
                XmlDocument signedManifest = new XmlDocument { PreserveWhitespace = true };
                signedManifest.Load(manifest);
                Assert.True(ConfiguratorBase.CheckXmlSignature(signedManifest));
                XDocument deploymentManifest = XDocument.Load(application);
                Assert.Equal("PelsaVik", deploymentManifest.Descendants().Single(e => e.Name.LocalName == "description").Attribute(XName.Get("publisher", "urn:schemas-microsoft-com:asm.v2")).Value);
                using (SHA256 sha256 = SHA256.Create())
                {
                    // The recorded digest must equal the Base64 of the SHA-256 of the final
                    // manifest bytes, so it was taken after the application manifest was signed.
                    Assert.Equal(Convert.ToBase64String(sha256.ComputeHash(File.ReadAllBytes(manifest))), deploymentManifest.Descendants().Single(e => e.Name.LocalName == "DigestValue" && e.Parent.Name.LocalName == "hash").Value);
                }
                // The .deploy payload must still exist and no PelsaVik.exe may remain beside it,
                // and neither mage.exe nor certmgr.exe may be left in the working directory.
                Assert.True(File.Exists(deployFile));
                Assert.False(File.Exists(Path.Combine(deployment.Root, version, "PelsaVik.exe")));
                Assert.False(File.Exists("mage.exe"));
                Assert.False(File.Exists("certmgr.exe"));

                // Changing only the host in the deployment provider makes the signature check
                // fail, so the signature covers that address.
                File.WriteAllText(application, File.ReadAllText(application).Replace("appserver", "otherhost"));
                Assert.False(configurator.IsClickOnceApplicationDeploymentManifestSigned("PelsaVik.application"));
            }
        }

        [Fact]
        public void SignApplicationManifest_FailsWhenMageFailsAndLeavesNoKeyFileBehind()
        {
            using (Deployment deployment = new Deployment())
            {
                TestConfigurator configurator = deployment.Configurator;
                string version = Path.Combine("ClientApp", "Application Files", "PelsaVik_" + configurator.GetAssemblyVersionDirectoryPath());
                string manifest = deployment.Write(Path.Combine(version, "PelsaVik.exe.manifest"), string.Empty);
                deployment.Write(Path.Combine("ClientApp", "PelsaVik.application"), cDeploymentManifest);
                // The working directory's file list is taken before signing so that both failure
                // paths can be compared against it; equality shows no key or tool file was left
                // behind.
                string[] workingDirectory = Directory.GetFiles(Directory.GetCurrentDirectory());

                // An empty application manifest makes signing return false instead of throwing.
                Assert.False(configurator.SignApplicationManifest("PelsaVik.application", cVersionDirectory, "PelsaVik.exe.manifest", "ClientApp"));
                Assert.Equal(workingDirectory, Directory.GetFiles(Directory.GetCurrentDirectory()));

                File.WriteAllText(manifest, cApplicationManifest);
                deployment.Write(Path.Combine(version, "PelsaVik.exe.deploy"), "PelsaVik");
                // A folder named PelsaVik.exe in the version folder blocks that name. This time
                // signing throws an IOException or a subclass of it, and the working directory
                // must still come out unchanged.
                Directory.CreateDirectory(Path.Combine(deployment.Root, version, "PelsaVik.exe"));
                Assert.ThrowsAny<IOException>(() => configurator.SignApplicationManifest("PelsaVik.application", cVersionDirectory, "PelsaVik.exe.manifest", "ClientApp"));
                Assert.Equal(workingDirectory, Directory.GetFiles(Directory.GetCurrentDirectory()));
            }
        }

        /// <summary>
        /// The install URL that the setup.exe stand-in in that folder recorded; it runs on its own, so this waits for it
        /// </summary>
        private static string RecordedUrl(string directory)
        {
            // Polls up to 100 times at 200 ms, about 20 seconds. It then waits another 200 ms so
            // the file is fully written before it is read. If the file never appears, ReadAllText
            // throws FileNotFoundException.
            string file = Path.Combine(directory, "setup.url");
            for (int i = 0; i < 100 && !File.Exists(file); i++)
            {
                Thread.Sleep(200);
            }
            Thread.Sleep(200);
            return File.ReadAllText(file);
        }

        [Fact]
        public void UpdateBootstrapper_GivesBothBootstrappersTheInstallUrl()
        {
            using (Deployment deployment = new Deployment())
            {
                TestConfigurator configurator = deployment.Configurator;
                // With no setup.exe in either ClickOnce folder there is nothing to update, so the
                // call returns false.
                Assert.False(configurator.UpdateBootstrapper("newhost:8443", SecurityMode.Transport));

                string setup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.exe");
                foreach (string directory in new[] { configurator.ClickOnceRootDirectory, configurator.ClickOnceRootDirectoryTest })
                {
                    Directory.CreateDirectory(Path.Combine(deployment.Root, directory));
                    File.Copy(setup, Path.Combine(deployment.Root, directory, "setup.exe"));
                }

                Assert.True(configurator.UpdateBootstrapper("newhost:8443", SecurityMode.Transport));

                // Transport makes the URL https, and the test folder ClientApp_Test is given the
                // same ClientApp URL as the main folder.
                Assert.Equal("https://newhost:8443/ClientApp", RecordedUrl(Path.Combine(deployment.Root, "ClientApp")));
                Assert.Equal("https://newhost:8443/ClientApp", RecordedUrl(Path.Combine(deployment.Root, "ClientApp_Test")));
            }
        }
    }
}
