/*
 * Collects validation error messages grouped by property name; the result is valid only while no
 * property has a message. Errors are added one at a time or copied from an MVC model state, and
 * Reset empties them for reuse.
 */
namespace AM.Web.Utilities.Validation
{
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.AspNetCore.Mvc.ModelBinding;

    public class AmValidationResult
    {
        private Dictionary<string, List<string>> _errors = new Dictionary<string, List<string>>();

        /// <summary>
        /// Read-only only at the top level: the lists inside remain mutable.
        /// </summary>
        public IReadOnlyDictionary<string, List<string>> Errors => _errors;

        public bool IsValid => !Errors.Any();

        public void Reset()
        {
            _errors.Clear();
        }

        public void AddError(string propertyName, string errorMessage)
        {
            // A repeated property name appends to the same list, and duplicate messages are kept.
            if (!_errors.ContainsKey(propertyName))
            {
                _errors.Add(propertyName, new List<string>());
            }

            _errors[propertyName].Add(errorMessage);
        }

        public void AddErrors(ModelStateDictionary modelStateDictionary)
        {
            foreach (var entry in modelStateDictionary)
            {
                foreach (var error in entry.Value.Errors)
                {
                    // Model state entries without errors add nothing, so they create no empty keys
                    // that would make IsValid false.
                    AddError(entry.Key, error.ErrorMessage);
                }
            }
        }
    }
}
