/*
 * Identifies a user by id, user name and email, all strings.
 */
namespace AM.Web.Models.Account {
  public class AmTokenUser {
    public string Id { get; set; }
    public string UserName { get; set; }
    public string Email { get; set; }
  }
}
