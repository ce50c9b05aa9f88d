/*
 * Holds one executable's usage figures for a report row, plus chart points given as integer X and
 * Y pairs.
 */
namespace AM.Web.ViewModels.Reporting.AppUsage
{
    using System.Collections.Generic;

    public class AppUsageViewModel
    {
        public int Tendency { get; set; }
        public string ExecutableName { get; set; }
        public int NumberOfUsers { get; set; }
        public int NumberOfUse { get; set; }
        public ChartData ChartData { get; set; }

        public string ProcessPath { get; set; }
    }

    public class ChartData
    {
        public ChartData()
        {
            // Points starts as an empty list, so callers can add to it without a null check.
            Points = new List<IntegerPoint>();
        }

        public List<IntegerPoint> Points { get; set; }
    }

    public class IntegerPoint
    {
        public int X { get; set; }
        public int Y { get; set; }
    }
}
