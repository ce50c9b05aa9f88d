using AM.Data.Dto;

namespace AM.Web.Models.Data.EnvironmentCompare
{
    /// <summary>
    ///     Defines the result of a collection comparison.
    /// </summary>
    public enum CompareState
    {
        Equal = 0,
        Missing = 1,
        SingleInstance = 2,
        Unequal = 3,
    }

    public enum ObjectType
    {
        Collection = 0,
        Layer = 1,
        PackageCategory = 2,
        Package = 3    
    }
}
