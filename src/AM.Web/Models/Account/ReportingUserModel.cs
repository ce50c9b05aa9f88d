/*
 * Carries a computer GUID and an environment GUID together.
 */
using System;

namespace AM.Web.Models.Account {
  public class ReportingUserModel {
    public Guid ComputerId { get; set; }
    public Guid EnvironmentId { get; set; }
  }
}
