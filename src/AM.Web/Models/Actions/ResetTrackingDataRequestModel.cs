/*
 * Request listing package ids and action ids, as public fields.
 */
namespace AM.Web.Models.Actions {
  public class ResetTrackingDataRequestModel {
    public string[] PackageIds;
    public string[] ActionIds;
  }
}
