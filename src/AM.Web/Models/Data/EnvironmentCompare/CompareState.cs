using AM.Data.Dto;

namespace AM.Web.Models.Data.EnvironmentCompare
{
    /// <summary>
    ///     Defines the result of a collection comparison.
    /// </summary>
    public enum CompareState
    {
        Equal = 0,
        /// <summary>
        /// Missing and SingleInstance mark the two sides of an object that exists in only one
        /// environment.
        /// </summary>
        Missing = 1,
        SingleInstance = 2,
        Unequal = 3,
    }
}
