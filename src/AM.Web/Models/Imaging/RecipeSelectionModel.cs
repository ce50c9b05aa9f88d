/*
 * A recipe's Id, name and description, with an IsNew flag.
 */
using System;

namespace AM.Web.Models.Imaging
{
    public class RecipeSelectionModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsNew { get; set; }
    }
}
