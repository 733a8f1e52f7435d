/*
 * Configures a deployment folder from the command line. A ConfiguratorBase subclass ties the
 * folder to its ClickOnce and service directories and a registry path, and Main uses it in a fixed
 * order. The folder is validated first. Then the database contexts are read from the service
 * app.config and written to the registry together with the server address and login settings. They
 * are read back from the registry and printed. Last, the ClickOnce application file is pointed at
 * the given host and port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PelsaVik.Core.Util.Configuration;

namespace PelsaVik.Configuration.Example
{
    /// <summary>
    /// A configurator of the deployment folder shipped beside this example
    /// </summary>
    public class ExampleConfigurator : ConfiguratorBase
    {
        public ExampleConfigurator(string path)
            : base(path, "ClientApp", "Service", @"SOFTWARE\PelsaVik")
        {
        }

        public string ApplicationFile
        {
            get
            {
                // Combines the deployment folder, then the ClickOnce root directory, then the file
                // name. For example, a folder /srv/Deployment with root ClientApp gives
                // /srv/Deployment/ClientApp/PelsaVik.application.
                return Path.Combine(Path.Combine(ConfigurationDirectoryPath, ClickOnceRootDirectory), "PelsaVik.application");
            }
        }

        public override bool SaveConfiguration()
        {
            // Writes back the contexts and login settings just as they were read from the files,
            // and succeeds only when the update reports a count above zero.
            return UpdateServiceConfiguration(GetConfigurationList(), GetAppElementConfig(), null) > 0;
        }

        public override bool IsPathValid(out string message)
        {
            // Besides the two subdirectories, the check is handed the two files that must exist:
            // the service's config under its bin folder and the ClickOnce application file.
            return FilesConfiguration.IsPathValid(out message, ConfigurationDirectoryPath, new[] { ClickOnceRootDirectory, ServiceDirectory }, 2,
                new List<string> { Path.Combine(ConfigurationDirectoryPath, ServiceDirectory, "bin", FilesConfiguration.cFileAppConfig), ApplicationFile });
        }

        public override bool WriteDisplayVersion(string guid, string version)
        {
            return RegistryConfiguration.WriteDisplayVersion(guid, version);
        }
    }

    public static class Program
    {
        /// <summary>
        /// Usage: PelsaVik.Configuration.Example.exe host:port [deployment folder]
        /// </summary>
        public static int Main(string[] args)
        {
            // Without arguments, the server defaults to localhost:8080 and the folder to
            // Deployment beside the executable.
            string hostAndPort = args.Length > 0 ? args[0] : "localhost:8080";
            string deployment = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Deployment");
            ExampleConfigurator configurator = new ExampleConfigurator(deployment);
            string message;
            // Validation comes before anything is written, so a bad folder exits with code 1 and
            // leaves the registry and the files untouched.
            if (!configurator.IsPathValid(out message))
            {
                Console.Error.WriteLine(message);
                return 1;
            }

            var contexts = configurator.GetConfigurationList();
            foreach (var context in contexts)
            {
                Console.WriteLine("Context read from app.config:  " + context);
            }

            // Writes the contexts just printed and the login settings to the registry along with
            // the host and port; the reads that follow show what was stored.
            configurator.WriteConfiguratinCommonRegistryKeys(contexts, hostAndPort, SecurityMode.None, SecurityAlgorithmSuite.Basic256,
                configurator.GetAppElementConfig(), new Regex(ConfiguratorBase.cPatternIPort));
            using (RegistryKey key = configurator.GetApplicationConfigurationUtilityRegistryKey(false))
            {
                string[] names = key.GetValueNames();
                Console.WriteLine("Server read from registry:     " + ConfiguratorBase.GetHostName(key, names));
                Console.WriteLine("Login message from registry:   " + ConfiguratorBase.GetConfigurationElement(key, names).Text);
                foreach (var context in ConfiguratorBase.CreateConfigurationFromDatabaseContext(key))
                {
                    Console.WriteLine("Context read from registry:    " + context);
                }
            }

            // With SecurityMode.None the new deployment provider URL uses http, and the next line
            // reads back the host and port just written.
            ConfiguratorBase.ReplaceIISAddressInoApplicationConfig(configurator.ApplicationFile, hostAndPort, SecurityMode.None);
            Console.WriteLine("ClickOnce deployment provider: " + FilesConfiguration.GetIPAndPortFromConfigurationFile(configurator.ApplicationFile));
            return 0;
        }
    }
}
