/*
 * Groups a report's usage rows with an optional earliest date; Usages starts as an empty list.
 */
namespace AM.Web.ViewModels.Reporting.AppUsage
{
    using System;
    using System.Collections.Generic;

    public class AppUsagesViewModel
    {
        public List<AppUsageViewModel> Usages { get; set; } = new List<AppUsageViewModel>();
        public DateTime? MinDate { get; set; }
    }
}
