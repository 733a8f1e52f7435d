namespace PelsaVik.Core.CommonTypes.DatabaseContextConfig
{
    /// <summary>
    /// How the application authenticates its users
    /// </summary>
    public enum ApplicationAuthType
    {
        CertificateAuth
    }
}
