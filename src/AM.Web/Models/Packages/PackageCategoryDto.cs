/*
 * Package category reference holding an id and a display name.
 */
using System;

namespace AM.Web.Models.Packages
{
    public class PackageCategoryDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
