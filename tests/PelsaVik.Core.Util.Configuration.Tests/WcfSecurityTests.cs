/*
 * Tests ConfiguratorBase's WCF configuration helpers against a small system.serviceModel file
 * written into a Deployment and opened through ConfigurationManager. Each test takes behavior,
 * endpoint or binding elements from the opened Configuration and runs a helper with one security
 * mode and then another. It checks those same element objects afterwards, so the helpers must
 * change the loaded configuration in place. The last test rewrites a raw XML fragment on disk
 * instead.
 */
using System.Configuration;
using System.IO;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Security;
using Xunit;

namespace PelsaVik.Core.Util.Configuration.Tests
{
    /// <summary>
    /// The parts of the WCF security mode jobs that Mono runs, on a configuration with a wsHttpBinding
    /// </summary>
    public class WcfSecurityTests
    {
        /// <summary>
        /// The starting state: metadata over plain HTTP GET, client impersonation at
        /// Identification, and a binding with Message security and Windows credentials. The service
        /// has two endpoints, the main one and a mex endpoint second.
        /// </summary>
        private const string cServiceModel = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <system.serviceModel>
    <behaviors>
      <serviceBehaviors>
        <behavior name=""ServiceBehavior"">
          <serviceMetadata httpGetEnabled=""true"" />
        </behavior>
      </serviceBehaviors>
      <endpointBehaviors>
        <behavior name=""ClientBehavior"">
          <clientCredentials>
            <windows allowedImpersonationLevel=""Identification"" />
          </clientCredentials>
        </behavior>
      </endpointBehaviors>
    </behaviors>
    <bindings>
      <wsHttpBinding>
        <binding name=""secureServiceBinding"">
          <security mode=""Message"">
            <message clientCredentialType=""Windows"" />
          </security>
        </binding>
      </wsHttpBinding>
    </bindings>
    <services>
      <service name=""PelsaVik.Service"" behaviorConfiguration=""ServiceBehavior"">
        <endpoint address="""" binding=""wsHttpBinding"" bindingConfiguration=""secureServiceBinding"" contract=""PelsaVik.IService"" />
        <endpoint address=""mex"" binding=""mexHttpBinding"" contract=""IMetadataExchange"" />
      </service>
    </services>
  </system.serviceModel>
</configuration>";

        /// <summary>
        /// Each call writes service.config again, overwriting it. ConfigurationUserLevel.None loads
        /// only the mapped file, with no user-level files.
        /// </summary>
        private static System.Configuration.Configuration Open(Deployment deployment)
        {
            string file = deployment.Write("service.config", cServiceModel);
            return ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = file }, ConfigurationUserLevel.None);
        }

        [Fact]
        public void ServiceBehaviorAndMexEndpoint_FollowSecurityMode()
        {
            using (Deployment deployment = new Deployment())
            {
                var config = Open(deployment);
                var behavior = ((BehaviorsSection)config.GetSection("system.serviceModel/behaviors")).ServiceBehaviors["ServiceBehavior"];
                // Index 1 is the mex endpoint, because it is second in the file.
                var mex = ((ServicesSection)config.GetSection("system.serviceModel/services")).Services["PelsaVik.Service"].Endpoints[1];

                ConfiguratorBase.ConfigureServiceBehavior(SecurityMode.Message, "ServiceBehavior", config);
                ConfiguratorBase.ConfigureServiceEndPoint(SecurityMode.Message, "PelsaVik.Service", config);

                // Message mode adds a service credentials element that allows anonymous Windows
                // logons, and the mex endpoint stays on plain HTTP.
                Assert.True(((ServiceCredentialsElement)behavior[typeof(ServiceCredentialsElement)]).WindowsAuthentication.AllowAnonymousLogons);
                Assert.Equal("mexHttpBinding", mex.Binding);

                ConfiguratorBase.ConfigureServiceBehavior(SecurityMode.Transport, "ServiceBehavior", config);
                ConfiguratorBase.ConfigureServiceEndPoint(SecurityMode.Transport, "PelsaVik.Service", config);

                // After Transport, metadata moves from HTTP GET to HTTPS GET, the credentials
                // element is removed and the mex endpoint uses mexHttpsBinding.
                var metadata = (ServiceMetadataPublishingElement)behavior[typeof(ServiceMetadataPublishingElement)];
                Assert.False(metadata.HttpGetEnabled);
                Assert.True(metadata.HttpsGetEnabled);
                Assert.Null(behavior[typeof(ServiceCredentialsElement)]);
                Assert.Equal("mexHttpsBinding", mex.Binding);
            }
        }

        [Fact]
        public void WSHttpBindingSecurity_FollowsSecurityMode()
        {
            using (Deployment deployment = new Deployment())
            {
                var binding = ((BindingsSection)Open(deployment).GetSection("system.serviceModel/bindings")).WSHttpBinding.Bindings["secureServiceBinding"];

                // With Transport, both the transport and message client credential types are
                // expected to become None.
                ConfiguratorBase.SetServiceOrClientSecurityBinding(SecurityMode.Transport, SecurityAlgorithmSuite.Basic128, binding, null);

                Assert.Equal(SecurityMode.Transport, binding.Security.Mode);
                Assert.Equal(HttpClientCredentialType.None, binding.Security.Transport.ClientCredentialType);
                Assert.Equal(MessageCredentialType.None, binding.Security.Message.ClientCredentialType);

                // The last argument, false here, is what NegotiateServiceCredential is checked
                // against below.
                ConfiguratorBase.SetServiceOrClientSecurityBinding(SecurityMode.Message, SecurityAlgorithmSuite.TripleDes, binding, false);

                Assert.Equal(SecurityMode.Message, binding.Security.Mode);
                // The suite passed in must be stored as the same instance.
                Assert.Same(SecurityAlgorithmSuite.TripleDes, binding.Security.Message.AlgorithmSuite);
                Assert.Equal(MessageCredentialType.Windows, binding.Security.Message.ClientCredentialType);
                Assert.False(binding.Security.Message.NegotiateServiceCredential);
            }
        }

        [Fact]
        public void ClientBehavior_AllowsAnonymousImpersonationForMessageSecurityOnly()
        {
            using (Deployment deployment = new Deployment())
            {
                var config = Open(deployment);
                var behavior = ((BehaviorsSection)config.GetSection("system.serviceModel/behaviors")).EndpointBehaviors["ClientBehavior"];

                ConfiguratorBase.ConfigureClientBehavior(SecurityMode.Message, "ClientBehavior", config);
                // Message mode lowers the impersonation level from Identification to Anonymous.
                Assert.Equal(TokenImpersonationLevel.Anonymous, ((ClientCredentialsElement)behavior[typeof(ClientCredentialsElement)]).Windows.AllowedImpersonationLevel);

                ConfiguratorBase.ConfigureClientBehavior(SecurityMode.Transport, "ClientBehavior", config);
                // Transport mode removes the client credentials element altogether.
                Assert.Null(behavior[typeof(ClientCredentialsElement)]);
            }
        }

        [Fact]
        public void ExtendedProtectionPolicyRemove_DropsNeverPolicies()
        {
            using (Deployment deployment = new Deployment())
            {
                // The fragment is not a full configuration file. It holds one transport element
                // with attributes and one bare transport element, each with a Never policy.
                string file = deployment.Write("client.config", @"<security mode=""Transport"">
  <transport clientCredentialType=""Windows"" proxyCredentialType=""None"" realm="""">
    <extendedProtectionPolicy policyEnforcement=""Never"" />
  </transport>
  <transport>
    <extendedProtectionPolicy policyEnforcement=""Never"" />
  </transport>
</security>");

                // true is expected when the file was changed.
                Assert.True(ConfiguratorBase.ExtendedProtectionPolicyRemove(file));

                string text = File.ReadAllText(file);
                // The attributed transport must remain as a self-closed element. The bare one must
                // not be left as an open tag.
                Assert.Contains(@"<transport clientCredentialType=""Windows"" proxyCredentialType=""None"" realm="""" />", text);
                Assert.DoesNotContain("extendedProtectionPolicy", text);
                Assert.DoesNotContain("<transport>", text);
            }
        }
    }
}
