/*
 * Static helpers for configuration and deployment files. DatabaseContextConfiguration holds one
 * database context's settings and flattens them to a semicolon-joined string. A fixed list of WCF
 * security algorithm suites comes with a text-to-suite lookup. IsPathValid checks that a folder
 * has the expected subfolders and usable files, and reports problems through its out message
 * instead of throwing. The address reader calls CheckConfigurationFile first, and that method
 * throws rather than returning false, so a missing, hidden or read-only file reaches the caller of
 * the reader as an exception.
 */
namespace PelsaVik.Core.Util.Configuration
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.ServiceModel.Security;
  using System.Xml;
  using System.Xml.Linq;

  using PelsaVik.Core.CommonTypes.Extentions;
  using PelsaVik.Core.Util.Configuration.Properties;

  /// <summary>
  /// Contains helpers for the configuration files
  /// </summary>
  public static class FilesConfiguration
  {

    public sealed class DatabaseContextConfiguration
    {
      /// <summary>
      /// Values 0 to 7 follow the order in which ToString writes the fields, so splitting its
      /// output on ';' puts each field at its index, as long as no value itself contains a
      /// semicolon.
      /// </summary>
      public enum ConfigArrayIndexes : int
      {
        DatabaseContext = 0,
        Server,
        Database,
        Color,
        IsTrustedConnection,
        FailoverServer,
        IsActiveDirectoryAuthentication,
        DatabaseDescription
      }

      #region Constructor

      /// <summary>
      /// Defaults are empty strings, false flags and Color 0, so a fresh instance never holds null
      /// text.
      /// </summary>
      public DatabaseContextConfiguration()
      {
        this.Color = 0;
        this.Server = string.Empty;
        this.Database = string.Empty;
        this.DatabaseContext = string.Empty;
        this.IsTrustedConnection = false;
        this.FailoverServer = string.Empty;
        this.IsActiveDirectoryAuthentication = false;
        this.DatabaseDescription = string.Empty;
      }

      #endregion Constructor

      #region Properties

      public string DatabaseContext { get; set; }

      public string Server { get; set; }

      public string Database { get; set; }

      public int Color { get; set; }

      public bool IsTrustedConnection { get; set; }

      public string FailoverServer { get; set; }

      public bool IsActiveDirectoryAuthentication { get; set; }

      public string DatabaseDescription { get; set; }

      #endregion Properties

      public override string ToString()
      {
        // A default instance yields ";;;0;False;;False;": eight fields and seven separators, with
        // bools written as "True" or "False".
        return string.Join(";", new string[] {this.DatabaseContext, this.Server, this.Database, this.Color.ToString(),
            this.IsTrustedConnection.ToString(), this.FailoverServer, this.IsActiveDirectoryAuthentication.ToString(), 
            this.DatabaseDescription});
      }

    }

    #region Constants
    public const string cFileBoot = "setup.exe";
    public const string cFileAppConfig = "app.config";
    public const string cFileWebConfig = "web.config";

    public const string cAttributeCodebase = "codebase";
    public const string cAttributeAddress = "address";

    public const string cNodeDeploymentProvider = "deploymentProvider";
    public const string cNodeEndpoint = "endpoint";
    #endregion


    #region Public methods
    /// <summary>
    /// Builds a new array of 16 suites on each call, so a caller that changes its copy does not
    /// affect later calls.
    /// </summary>
    public static SecurityAlgorithmSuite[] GetEncryptionTypes()
    {
      return new SecurityAlgorithmSuite[]
      {
        SecurityAlgorithmSuite.Basic128,
        SecurityAlgorithmSuite.Basic128Rsa15,
        SecurityAlgorithmSuite.Basic128Sha256,
        SecurityAlgorithmSuite.Basic128Sha256Rsa15,
        SecurityAlgorithmSuite.Basic192,
        SecurityAlgorithmSuite.Basic192Rsa15,
        SecurityAlgorithmSuite.Basic192Sha256,
        SecurityAlgorithmSuite.Basic192Sha256Rsa15,
        SecurityAlgorithmSuite.Basic256,
        SecurityAlgorithmSuite.Basic256Rsa15,
        SecurityAlgorithmSuite.Basic256Sha256,
        SecurityAlgorithmSuite.Basic256Sha256Rsa15,
        SecurityAlgorithmSuite.TripleDes,
        SecurityAlgorithmSuite.TripleDesRsa15,
        SecurityAlgorithmSuite.TripleDesSha256,
        SecurityAlgorithmSuite.TripleDesSha256Rsa15
      };
    }

    /// <summary>
    /// Tests value against the ToString text of each of the same 16 suites in turn, using
    /// string.CompareTo, and returns the first match.
    /// </summary>
    public static SecurityAlgorithmSuite GetSecurityAlgorithmSuiteFromString(string value)
    {
      if (!string.IsNullOrEmpty(value))
      {
        if (SecurityAlgorithmSuite.Basic128.ToString().CompareTo(value) == 0)
        {
          return SecurityAlgorithmSuite.Basic128;
        }
        if (SecurityAlgorithmSuite.Basic128Rsa15.ToString().CompareTo(value) == 0)
        {
          return SecurityAlgorithmSuite.Basic128Rsa15;
        }
        if (SecurityAlgorithmSuite.Basic128Sha256.ToString().CompareTo(value) == 0)
        {
          return SecurityAlgorithmSuite.Basic128Sha256;
        }
        if (SecurityAlgorithmSuite.Basic128Sha256Rsa15.ToString().CompareTo(value) == 0)
        {
          return SecurityAlgorithmSuite.Basic128Sha256Rsa15;
        }
        if (SecurityAlgorithmSuite.Basic192.ToString().CompareTo(value) == 0)
        {
          return SecurityAlgorithmSuite.Basic192;
        }
        if (SecurityAlgorithmSuite.Basic192Rsa15.ToString().CompareTo(value) == 0)
        {
          return SecurityAlgorithmSuite.Basic192Rsa15;
        }
        if (SecurityAlgorithmSuite.Basic192Sha256.ToString().CompareTo(value) == 0)
        {
          return SecurityAlgorithmSuite.Basic192Sha256;
        }
        if (SecurityAlgorithmSuite.Basic192Sha256Rsa15.ToString().CompareTo(value) == 0)
        {
          return SecurityAlgorithmSuite.Basic192Sha256Rsa15;
        }
        if (SecurityAlgorithmSuite.Basic256.ToString().CompareTo(value) == 0)
        {
          return SecurityAlgorithmSuite.Basic256;
        }
        if (SecurityAlgorithmSuite.Basic256Rsa15.ToString().CompareTo(value) == 0)
        {
          return SecurityAlgorithmSuite.Basic256Rsa15;
        }
        if (SecurityAlgorithmSuite.Basic256Sha256.ToString().CompareTo(value) == 0)
        {
          return SecurityAlgorithmSuite.Basic256Sha256;
        }
        if (SecurityAlgorithmSuite.Basic256Sha256Rsa15.ToString().CompareTo(value) == 0)
        {
          return SecurityAlgorithmSuite.Basic256Sha256Rsa15;
        }
        if (SecurityAlgorithmSuite.TripleDes.ToString().CompareTo(value) == 0)
        {
          return SecurityAlgorithmSuite.TripleDes;
        }
        if (SecurityAlgorithmSuite.TripleDesRsa15.ToString().CompareTo(value) == 0)
        {
          return SecurityAlgorithmSuite.TripleDesRsa15;
        }
        if (SecurityAlgorithmSuite.TripleDesSha256.ToString().CompareTo(value) == 0)
        {
          return SecurityAlgorithmSuite.TripleDesSha256;
        }
        if (SecurityAlgorithmSuite.TripleDesSha256Rsa15.ToString().CompareTo(value) == 0)
        {
          return SecurityAlgorithmSuite.TripleDesSha256Rsa15;
        }
      }
      // Null, empty or unmatched text such as "xyz" falls back to Basic256, so a caller cannot
      // tell a bad value from an explicit Basic256.
      return SecurityAlgorithmSuite.Basic256;
    }
    /// <summary>
    /// Method checks if all necessary files are exist 
    /// </summary>
    /// <param name="message">Message</param>
    /// <param name="path">Path</param>
    /// <param name="directories">Directories enumertions</param>
    /// <param name="files">Files to validate</param>
    /// <returns>True if all ok</returns>
    public static bool IsPathValid(out string message, string path,
      IEnumerable<string> directories, int directoriesCount, List<string>
      files)
    {
      bool result = false;
      // Starts with the generic message; each failing branch below replaces it, and only full
      // success clears it.
      message = Resources.IDS_CANNOT_FIND_CONFIG_FILES;

      try
      {
        // check for directory existance
        if (Directory.Exists(path) &&
          Directory.GetDirectories(path) != null)
        {
          // check for count of required directories in specified directory
          if (directories != null &&
            directories.Count(d => Directory.Exists(Path.Combine(path, d))) == directoriesCount)
          {
            // check for files inside
            if (!files.IsNullOrEmpty())
            {
              // i counts files that exist and are neither hidden nor read-only; each entry is
              // checked as given, not combined with path.
              int i = 0;

              foreach (var item in files)
              {
                if (File.Exists(item))
                {
                  if ((File.GetAttributes(item) &
                    FileAttributes.Hidden)
                    != FileAttributes.Hidden &&
                    (File.GetAttributes(item) &
                    FileAttributes.ReadOnly)
                    != FileAttributes.ReadOnly)
                  {
                    i++;
                  }
                  else
                  {
                    message = string.Format(
                      Resources.
                      IDS_CONFIG_FILE_IS_READONLY, item);
                    // Stops at the first hidden or read-only file, so the message names that file
                    // and i stays below files.Count.
                    break;
                  }

                }
                else
                {
                  message = string.Format(
                    Resources.
                    IDS_CANNOT_FIND_CONFIG_FILE, item);
                  // Stops at the first missing file, and the message names it.
                  break;
                }

              }

              // True only when every file passed; e.g. three files with the second missing leave i
              // at 1, so the result is false.
              result = i == files.Count;

              if (result)
              {
                message = string.Empty;
              }
            }
            else
            {
              // A null or empty file list counts as failure, and the message is formatted with an
              // empty file name.
              message = string.Format(Resources.
                IDS_CANNOT_FIND_CONFIG_FILE, string.Empty);
            }
          }
          else
          {
            message = Resources.IDS_CANNOT_FIND_DIRECTORIES;
          }
        }
        else
        {
          message = string.Format(
            Resources.IDS_CANNOT_FIND_DIRECTORY, path);
        }
      }
      catch (Exception ex)
      {
        // Any exception from the file system calls turns into the message text, and result stays
        // false.
        message = ex.Message;
      }

      return result;
    }

    /// <summary>
    /// Returns IP + port, i.e. "127.0.0.1:7777"
    /// </summary>
    /// <param name="configFilePath">Config path</param>
    /// <returns>IP + port</returns>
    public static string GetIPAndPortFromConfigurationFile(string configFilePath)
    {
      // Uses the codebase attribute of the first deploymentProvider element.
      return GetIPAndPortFromConfigurationFile(configFilePath, cNodeDeploymentProvider, cAttributeCodebase);
    }

    /// <summary>
    /// Returns IP + port, i.e. "127.0.0.1:7777"
    /// </summary>
    /// <param name="configFilePath">Config path</param>
    /// <param name="findNode">findNode</param>
    /// <param name="findAttribute">findAttribute</param>
    /// <returns>IP + port</returns>
    public static string GetIPAndPortFromConfigurationFile(string configFilePath, string findNode, string findAttribute)
    {
      string result = string.Empty;

      // If any argument is null or empty, returns an empty string without touching the file.
      if (!string.IsNullOrEmpty(configFilePath) &&
        !string.IsNullOrEmpty(findNode) &&
        !string.IsNullOrEmpty(findAttribute))
      {
        // Throws if the file is missing, hidden or read-only; the true it returns otherwise is not
        // needed.
        CheckConfigurationFile(configFilePath);

        // Loads the whole document and takes the first element, in document order, whose local
        // name equals findNode; namespaces are ignored, so a prefixed element also matches.
        var element = XDocument.Load(configFilePath).DescendantNodes()
          .Where(n => n.NodeType == XmlNodeType.Element)
          .FirstOrDefault(n => (n as XElement).Name.LocalName.CompareTo(findNode) == 0) as XElement;

        if (element != null)
        {
          // SingleOrDefault throws if the element has two attributes with the same local name in
          // different namespaces.
          var attribute = element.Attributes()
            .SingleOrDefault(a => a.Name.LocalName.CompareTo(findAttribute) == 0);

          if (attribute != null)
          {
            result = attribute.Value;

            result = ConfiguratorBase.GetIPAndPortString(result);
          }
        }
      }

      // Empty when the element or the attribute is absent.
      return result;
    }

    /// <summary>
    /// Checks config file
    /// </summary>
    /// <param name="configFile">User config file</param>
    /// <returns>True if success</returns>
    public static bool CheckConfigurationFile(string configFile)
    {
      if (File.Exists(configFile))
      {
        // A hidden file fails this test as well, yet it gets the read-only message.
        if ((File.GetAttributes(configFile) & FileAttributes.Hidden)
          != FileAttributes.Hidden && (File.GetAttributes(configFile)
          & FileAttributes.ReadOnly) != FileAttributes.ReadOnly)
        {
          return true;
        }
        throw new IOException(string.Format(Resources.IDS_CONFIG_FILE_IS_READONLY, configFile));
      }
      else
      {
        // Formats the plural "files" resource with the path, which is also passed as the
        // exception's file name.
        throw new FileNotFoundException(string.Format(Resources.IDS_CANNOT_FIND_CONFIG_FILES, configFile), configFile);
      }
    }

    #endregion
  }
}
