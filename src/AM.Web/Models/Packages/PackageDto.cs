/*
 * Basic package view; CategoryName starts as an empty string rather than null, while CategoryId is
 * a string that starts null.
 */
using System;

namespace AM.Web.Models.Packages
{
    public class PackageDto
    {
        public PackageDto()
        {
            CategoryName = "";
        }
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string CategoryId { get; set; }
        public string CategoryName { get; set; }
        public Guid EnvironmentId { get; set; }
    }
}
