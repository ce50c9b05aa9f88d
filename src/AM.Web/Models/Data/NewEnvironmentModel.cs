/*
 * An EnvironmentModel extended with the Id of a template environment.
 */
namespace AM.Web.Models.Data
{
    public class NewEnvironmentModel : EnvironmentModel
    {
        public string TemplateEnvironmentId { get; set; }
    }
}
