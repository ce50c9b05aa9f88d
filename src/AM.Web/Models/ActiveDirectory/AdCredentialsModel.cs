/*
 * Holds a username, password and domain as one credential set.
 */
namespace AM.Web.Models.ActiveDirectory {
  public class AdCredentialsModel {
    public string Username { get; set; }
    public string Password { get; set; }
    public string Domain { get; set; }
  }
}
