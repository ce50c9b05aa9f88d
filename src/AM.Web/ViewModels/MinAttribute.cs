/*
 * Validates that a property holds an int of at least Minimum, reporting the error message given to
 * the constructor.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AM.Web.ViewModels
{
    /// <summary>
    /// The number is at least the minimum.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class MinAttribute : ValidationAttribute
    {
        public MinAttribute(int minimum, string errorMessage) : base(errorMessage)
        {
            Minimum = minimum;
        }

        public int Minimum { get; }

        public override bool IsValid(object value)
        {
            // Any value that is not a boxed int fails, null included, so a long 5 or the string
            // "5" is invalid even with Minimum 1.
            return value is int number && number >= Minimum;
        }
    }
}
