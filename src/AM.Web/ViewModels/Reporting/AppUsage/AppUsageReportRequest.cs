/*
 * Filter for an application usage report: the environments to include, a date range and a search
 * text.
 */
using System;
using System.Collections.Generic;

namespace AM.Web.ViewModels.Reporting.AppUsage
{
    public class AppUsageReportRequest
    {
        public List<string> EnvironmentIds { get; set; }

        public DateTime DateFrom { get; set; }

        public DateTime DateTo { get; set; }

        public string Search { get; set; }
    }
}
