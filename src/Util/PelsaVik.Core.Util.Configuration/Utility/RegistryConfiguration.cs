/*
 * Reads and writes named values in the 32-bit view of the local machine registry, and the
 * constants name the values that callers look up. WriteDisplayVersion replaces the DisplayVersion
 * value under the Uninstall entry for a given GUID. GetStringValueFromInstallHive reads any value
 * from a given subkey by a case-insensitive name match. Each method opens and disposes its own
 * keys, so no state is shared between calls.
 */
namespace PelsaVik.Core.Util.Configuration
{
  using System;
  using System.Linq;
  using Microsoft.Win32;

  public static class RegistryConfiguration
  {
    /// <summary>
    /// Value names only; the subkey that holds them is passed by the caller, for example as the
    /// name argument of GetStringValueFromInstallHive.
    /// </summary>
    internal const string cRegistryKeyHost = "Host";
    internal const string cRegistryKeyPort = "Port";
    public const string cRegistryKeyInstall = "Install";
    public const string cRegistryKeyInstallPath = "InstallPath";
    public const string cRegistryKeyConfigurationUtility = "ConfigurationUtility";
    public const string cRegistryKeyWebSitePort = "WebSitePort";
    public const string cRegistrySecurityMode = "SecurityMode";
    public const string cRegistryKeyLanguage = "Language";
    public const string cRegistryKeyActiveDirectoryAuthentication = "ActiveDirectoryAuthentication";
    public const string cBypassLogin = "BypassLogin";
    public const string cRegistryKeyShowBOSSUserCount = "ShowBOSSUserCount";
    public const string cRegistryKeyTimeTrackModule = "TimeTrackModule";
    internal const string cRegistryDisplayVersion = "DisplayVersion";
    internal const string cRegistrySecurityAlgorithmSuite = "SecurityAlgorithmSuite";
    internal const string cRegistryWebSiteDescription = "WebSiteDescription";
    internal const string cRegistryKeyLoginMessage = "LoginMessage";
    internal const string cRegistryKeyLoginMessageBold = "LoginMessageBold";
    internal const string cRegistryKeyDatabaseOrder = "DatabaseOrder";
    public const string cRegistryKeyBOSSAuthType = "AuthType";
    public const string cRegistryKeyClientID = "ida:ClientId";
    public const string cRegistryKeyTenantID = "ida:TenantId";
    public const string cRegistryKeyRedirectUrl = "ida:RedirectUri";
    public const string cRegistryKeyADInstance = "ida:AADInstance";
    public const string cRegistryKeyAppStartup = "owin:appStartup";
    public const string cRegistryKeyAutomaticAppStartup = "owin:AutomaticAppStartup";

    /// <summary>
    /// Returns true only when version is non-empty, guid parses, and the Uninstall subkey for guid
    /// exists; otherwise it returns false without writing.
    /// </summary>
    public static bool WriteDisplayVersion(
      string guid,
      string version)
    {
      if (!string.IsNullOrEmpty(version))
      {
        Guid result;
        // Parsing only checks the format; the path is built from the guid string exactly as it was
        // passed.
        if (!Guid.TryParse(guid, out result))
          return false;
        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        {
          if (baseKey != null)
          {
            // The second argument opens the key for writing, which SetValue needs.
            using (RegistryKey uninstallKey = baseKey.OpenSubKey(string.Format("{0}\\{1}", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", guid), true))
            {
              if (uninstallKey == null)
                return false;
              // Passing false means no exception is thrown when the value is absent; SetValue then
              // writes the string.
              uninstallKey.DeleteValue(cRegistryDisplayVersion, false);
              uninstallKey.SetValue(cRegistryDisplayVersion, version);
              return true;
            }
          }
        }
      }
      return false;
    }

    public static string GetStringValueFromInstallHive(string name, string key)
    {
      if (string.IsNullOrEmpty(name))
        throw new ArgumentException("name");
      if (string.IsNullOrEmpty(key))
        throw new ArgumentException("key");
      using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
      {
        if (baseKey != null)
        {
          using (RegistryKey installKey = baseKey.OpenSubKey(name))
          {
            if (installKey != null)
            {
              string[] valueNames = installKey.GetValueNames();
              if (valueNames != null && valueNames.Any())
              {
                // SingleOrDefault throws if more than one value name matches.
                string valueName = valueNames.SingleOrDefault(k => string.Equals(k, key, StringComparison.InvariantCultureIgnoreCase));
                if (!string.IsNullOrEmpty(valueName))
                  return installKey.GetValue(valueName).ToString();
              }
            }
          }
        }
      }
      // A missing subkey or value gives the same empty string as a stored empty value.
      return string.Empty;
    }
  }
}
