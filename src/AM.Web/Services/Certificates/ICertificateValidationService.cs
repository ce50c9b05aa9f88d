namespace AM.Web.Services.Certificates
{
    /// <summary>
    /// Trusts the certificates of the configured AM servers
    /// </summary>
    public interface ICertificateValidationService
    {
    }
}
