/*
 * Three validation rules, each returning an error message or null: forbidden characters, a
 * required text value, and a name that is unique in its environment. The first two look only at
 * the value the validator passes in. The uniqueness rule also uses the target's id and
 * environment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutomationMachine.Data.BusinessObjects.Validation.Rules
{
    public class InvalidSymbolsRule : IValidationRule
    {
        private readonly string _invalidSymbols;

        public InvalidSymbolsRule(string invalidSymbols)
        {
            _invalidSymbols = invalidSymbols;
        }

        public string Check(BusinessBase target, string propertyName, object value)
        {
            // Null and non-string values are checked as empty text, so they always pass.
            var text = value as string ?? string.Empty;
            // Example: with invalid symbols "/:" and text "a/b/c:d", found is ['/', ':'] and the
            // message ends in "/ :".
            var found = text.Where(c => _invalidSymbols.Contains(c)).Distinct().ToArray();
            return found.Any() ? $"{propertyName} cannot contain the symbols {string.Join(" ", found)}" : null;
        }
    }

    public class RequiredRule : IValidationRule
    {
        public string Check(BusinessBase target, string propertyName, object value)
        {
            // Non-string values count as missing, as do null, empty and whitespace-only strings.
            return string.IsNullOrWhiteSpace(value as string) ? $"{propertyName} is required" : null;
        }
    }

    /// <summary>
    /// The name is not used by another object of the same kind in the same environment.
    /// </summary>
    public class IsNameUniqueRule : IValidationRule
    {
        private readonly Func<Guid, IEnumerable<IBusinessObject>> _objectsOfEnvironment;

        public IsNameUniqueRule(Func<Guid, IEnumerable<IBusinessObject>> objectsOfEnvironment)
        {
            _objectsOfEnvironment = objectsOfEnvironment;
        }

        public string Check(BusinessBase target, string propertyName, object value)
        {
            var name = value as string;
            // An object without environment info is compared against the objects returned for
            // Guid.Empty.
            var environmentId = target.EnvironmentInfo?.Id ?? Guid.Empty;
            // The target is skipped by id, so saving an object again under its own name passes.
            // Names match regardless of case.
            var taken = _objectsOfEnvironment(environmentId)
                .Any(o => o.Id != target.Id && string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
            return taken ? $"{propertyName} \"{name}\" is already in use" : null;
        }
    }
}
