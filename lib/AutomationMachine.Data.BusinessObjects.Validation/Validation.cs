/*
 * A Validator ties one property name to one rule. It reads that property from the target by
 * reflection and returns a BrokenRule whose ValidationResult holds the rule's message, if there is
 * one. BusinessBase runs these validators and keeps the results that failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutomationMachine.Data.BusinessObjects.Validation
{
    public class ValidationException : Exception
    {
        public ValidationException()
        {
        }

        public ValidationException(string message) : base(message)
        {
        }
    }

    public enum RuleTypes
    {
        IsNameUniqueRule
    }

    /// <summary>
    /// A rule on one property: returns the error message, or null when the value keeps the rule.
    /// </summary>
    public interface IValidationRule
    {
        string Check(BusinessBase target, string propertyName, object value);
    }

    public interface IComplexValidationContainer
    {
        IValidationRule GetValidationRuleFor<TEntity>(RuleTypes ruleType);
    }

    public class ValidationResult
    {
        public IList<string> ErrorMessages { get; } = new List<string>();

        /// <summary>
        /// Valid exactly when no message has been added.
        /// </summary>
        public bool IsValid => !ErrorMessages.Any();
    }

    public class BrokenRule
    {
        public string PropertyName { get; set; }

        public ValidationResult ValidationResult { get; set; }
    }

    public interface IValidator
    {
        BrokenRule Validate(BusinessBase target);
    }

    public class Validator : IValidator
    {
        private readonly string _propertyName;
        private readonly IValidationRule _rule;

        public Validator(string propertyName, IValidationRule rule)
        {
            _propertyName = propertyName;
            _rule = rule;
        }

        public BrokenRule Validate(BusinessBase target)
        {
            // If the target's type has no property of that name, the value is null rather than an
            // exception, and the rule then handles it as it handles null.
            var value = target.GetType().GetProperty(_propertyName)?.GetValue(target);
            var result = new ValidationResult();
            var message = _rule.Check(target, _propertyName, value);
            if (message != null)
            {
                result.ErrorMessages.Add(message);
            }

            // A BrokenRule is returned even when the rule passed, so callers must filter on
            // ValidationResult.IsValid.
            return new BrokenRule { PropertyName = _propertyName, ValidationResult = result };
        }
    }
}
