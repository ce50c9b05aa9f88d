/*
 * Settings for the image build schedule. Every member is nullable or a sequence, so a caller can
 * leave any of them unset.
 */
using AM.Data.Manager.Images.Scheduling;
using System;
using System.Collections.Generic;

namespace AM.Web.Models.Imaging.Configuration
{
    public class ImageSchedulingConfigurationModel
    {
        public bool? SchedulingEnabled { get; set; }
        public DateTime? StartTime { get; set; }
        public TaskRegularity? Regularity { get; set; }
        public short? BuildRecurrence { get; set; }
        public IEnumerable<DayOfWeek> WeekDays { get; set; }
    }
}
