/*
 * Local admin user name and password, with a flag saying whether a password is set.
 */
namespace AM.Web.Models.Imaging
{
    public class LocalAdminAccountDto
    {
        public string UserName {get; set;}

        public string Password {get; set;}
        
        public bool IsPasswordSet {get; set;}
    }
}
