/*
 * Chains Entity Framework Core Include calls for several navigation expressions onto a query, so
 * the related entities load with it.
 */
namespace AM.Web.Utilities
{
    using System;
    using System.Linq;
    using System.Linq.Expressions;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Query;

    /// <summary>
    /// Extensions for queryable types
    /// </summary>
    public static class QueryableExtensions
    {
        public static IIncludableQueryable<TEntity, TProperty> AddIncludes<TEntity, TProperty>(
            this IQueryable<TEntity> source,
            params Expression<Func<TEntity, TProperty>>[] includeProperties) where TEntity : class
        {
            // Stays null when includeProperties is empty, so a call with no expressions returns
            // null rather than the source query.
            IIncludableQueryable<TEntity, TProperty> retVal = null;
            foreach (var includeProperty in includeProperties)
            {
                // The first expression starts the chain from source, and each later one extends
                // the chain built so far. All expressions therefore share one property type,
                // TProperty.
                retVal = retVal == null
                    ? source.Include(includeProperty)
                    : retVal.Include(includeProperty);
            }

            return retVal;
        }
    }
}
