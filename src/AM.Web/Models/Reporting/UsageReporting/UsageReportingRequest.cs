/*
 * Usage report query: the environments to include, a date range and a time frame given as free
 * text.
 */
using System;
using System.Collections.Generic;

namespace AM.Web.Models.Reporting.UsageReporting
{
    public class UsageReportingRequest
    {
        public List<string> EnvironmentIds { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public string TimeFrame { get; set; }
    }
}
