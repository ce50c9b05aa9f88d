/*
 * Holds a token string together with the user's id, name and email.
 */
namespace AM.Web.Models.Account {
  public class AmTokenModel {
    public AmTokenUser User { get; set; }
    public string Token { get; set; }
  }
}
