// Stand-in for certmgr.exe of the Windows SDK, which can't be had here (Mono's own certmgr takes other arguments).
// It does what ConfiguratorBase asks of it: "-add <file> -s -r localmachine root" and
// "-add -c <file> -s -r localmachine CA" add the certificate in that file to the local machine's Root or
// CertificateAuthority store.
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace PelsaVik.Stubs.CertificateManager
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string file = args.Where(a => !a.StartsWith("-")).FirstOrDefault();
            if (file == null || args.Length < 2 || !args.Contains("-add"))
            {
                Console.Error.WriteLine("Usage: certmgr -add [-c] <file> -s -r localmachine root|CA");
                return 1;
            }
            StoreName storeName = string.Equals(args[args.Length - 1], "root", StringComparison.OrdinalIgnoreCase) ? StoreName.Root : StoreName.CertificateAuthority;
            X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(new X509Certificate2(file));
            store.Close();
            return 0;
        }
    }
}
