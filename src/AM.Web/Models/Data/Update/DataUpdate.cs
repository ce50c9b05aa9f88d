/*
 * Change notification that carries an update type, with a generic variant that also holds the
 * changed data.
 */
using AM.Web.Models.Packages;

namespace AM.Web.Models.Data.Update
{
    public class DataUpdate
    {
        public DataUpdateType UpdateType { get; set; }
    }
    
    public class DataUpdate<T> : DataUpdate
    {
        public T Data { get; set; }

        /// <summary>
        /// Derived from the exact type argument: PackageCategoryDto, CollectionDto and PackageDto
        /// map to their entity types, while any other type, including a subclass of these, gives
        /// Unknown.
        /// </summary>
        public EntityType EntityType
        {
            get
            {
                var type = typeof(T);

                if (type == typeof(PackageCategoryDto))
                {
                    return EntityType.PackageCategory;
                }

                if (type == typeof(CollectionDto))
                {
                    return EntityType.Collection;
                }

                if (type == typeof(PackageDto))
                {
                    return EntityType.Package;
                }

                return EntityType.Unknown;
            }
        }
    }
}
