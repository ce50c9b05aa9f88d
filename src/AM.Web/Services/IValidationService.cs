/*
 * Single check returning whether an environment id string is valid.
 */
namespace AM.Web.Services
{
    public interface IValidationService
    {
        bool ValidateEnvironmentId(string environmentId);
    }
}
