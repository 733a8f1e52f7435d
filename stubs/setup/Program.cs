// Stand-in for setup.exe, the ClickOnce bootstrapper, a Windows program. Started with "-url=<install URL>" as
// ConfiguratorBase.UpdateBootstrapper does, it records that URL in setup.url beside itself.
using System;
using System.IO;
using System.Linq;

namespace PelsaVik.Stubs.Bootstrapper
{
    public static class Program
    {
        private const string cUrlArgument = "-url=";

        public static int Main(string[] args)
        {
            string url = args.Where(a => a.StartsWith(cUrlArgument, StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(cUrlArgument.Length)).FirstOrDefault();
            if (string.IsNullOrEmpty(url))
            {
                Console.Error.WriteLine("Usage: setup -url=<install URL>");
                return 1;
            }
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.url"), url);
            return 0;
        }
    }
}
