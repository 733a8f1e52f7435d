// Stand-in for mage.exe of the Windows SDK, which can't be had here. It does what ConfiguratorBase asks of it:
//   -Update <manifest> -CertFile <pfx> -Password <pw> -Algorithm sha256RSA   signs the manifest in place
//   -Sign <file> -CertFile <pfx> -Password <pw>                              signs the file in place
//   -Update <deployment manifest> -AppManifest <manifest> -Publisher <name>  records the publisher and the
//                                                                            application manifest's size and digest
// A signature is enveloped XML, RSA with SHA-256, with the certificate in KeyInfo. Exits non-zero when it fails.
using System;
using System.Collections.Generic;
using System.Deployment.Internal.CodeSigning;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace PelsaVik.Stubs.Mage
{
    public static class Program
    {
        private const string cNamespaceAsmV2 = "urn:schemas-microsoft-com:asm.v2";

        private const string cSignatureMethodRsaSha256 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

        private const string cDigestMethodSha256 = "http://www.w3.org/2001/04/xmlenc#sha256";

        public static int Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i].TrimStart('-')] = args[i + 1];
            }
            string file;
            if (!options.TryGetValue("Update", out file) && !options.TryGetValue("Sign", out file))
            {
                Console.Error.WriteLine("Usage: mage -Update|-Sign <file> [-AppManifest <manifest> -Publisher <name>] [-CertFile <pfx> -Password <password>]");
                return 1;
            }
            try
            {
                XmlDocument document = new XmlDocument { PreserveWhitespace = true };
                document.Load(file);
                foreach (XmlNode signature in document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).Cast<XmlNode>().ToList())
                {
                    signature.ParentNode.RemoveChild(signature);
                }
                if (options.ContainsKey("AppManifest"))
                {
                    RecordApplicationManifest(document, options["AppManifest"], options.ContainsKey("Publisher") ? options["Publisher"] : null);
                }
                if (options.ContainsKey("CertFile"))
                {
                    Sign(document, new X509Certificate2(options["CertFile"], options.ContainsKey("Password") ? options["Password"] : null));
                }
                document.Save(file);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        private static void RecordApplicationManifest(XmlDocument deploymentManifest, string applicationManifest, string publisher)
        {
            XmlElement description = deploymentManifest.GetElementsByTagName("description").Cast<XmlElement>().FirstOrDefault();
            if (description != null && publisher != null)
            {
                description.SetAttribute("publisher", cNamespaceAsmV2, publisher);
            }
            XmlElement dependentAssembly = deploymentManifest.GetElementsByTagName("dependentAssembly").Cast<XmlElement>().First();
            XmlElement digestMethod = dependentAssembly.GetElementsByTagName("DigestMethod", SignedXml.XmlDsigNamespaceUrl).Cast<XmlElement>().First();
            XmlElement digestValue = dependentAssembly.GetElementsByTagName("DigestValue", SignedXml.XmlDsigNamespaceUrl).Cast<XmlElement>().First();
            byte[] manifest = File.ReadAllBytes(applicationManifest);
            dependentAssembly.SetAttribute("size", manifest.Length.ToString());
            digestMethod.SetAttribute("Algorithm", cDigestMethodSha256);
            using (SHA256 sha256 = SHA256.Create())
            {
                digestValue.InnerText = Convert.ToBase64String(sha256.ComputeHash(manifest));
            }
        }

        private static void Sign(XmlDocument document, X509Certificate2 certificate)
        {
            CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), cSignatureMethodRsaSha256);
            SignedXml signedXml = new SignedXml(document) { SigningKey = certificate.PrivateKey };
            // This stub reads the -Algorithm argument into options but never uses it, so it always
            // signs with RSA and SHA-256, whereas mage.exe uses -Algorithm to choose between
            // sha256RSA and sha1RSA.
            signedXml.SignedInfo.SignatureMethod = cSignatureMethodRsaSha256;
            Reference reference = new Reference(string.Empty) { DigestMethod = cDigestMethodSha256 };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.KeyInfo = keyInfo;
            signedXml.ComputeSignature();
            // The stub appends only a plain enveloped XML signature with the certificate in
            // KeyInfo, whereas mage.exe also writes a publisherIdentity element and an
            // Authenticode signature inside the KeyInfo of a ClickOnce manifest.
            document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
        }
    }
}
