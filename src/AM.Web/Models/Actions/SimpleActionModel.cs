/*
 * Identifies a target by its environment GUID and computer GUID.
 */
using System;


namespace AM.Web.Models.Actions {
  public class SimpleActionModel {
    public Guid EnvironmentId { get; set; }
    public Guid ComputerId { get; set; }
  }
}
