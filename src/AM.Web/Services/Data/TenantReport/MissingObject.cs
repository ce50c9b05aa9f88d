using AM.Web.Models.Data.EnvironmentCompare;

namespace AM.Web.Services.Data.TenantReport
{
    /// <summary>
    /// An object found only in the target, recorded with the name of the source environment that
    /// lacks it.
    /// </summary>
    public class MissingObject
    {
        /// <summary>
        /// The name of the environment where the object is missing
        /// </summary>
        public string EnvironmentName;
        
        /// <summary>
        /// The name of the missing object
        /// </summary>
        public string Name;
        
        /// <summary>
        /// The type of the missing object
        /// </summary>
        public ObjectType Type;
    }
}
