/*
 * Wraps the value of every action result in a PayloadViewModel with result code 200 just before
 * the result runs, so all responses share one envelope shape.
 */
using System.Reflection;
using AM.Web.ViewModels;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace AM.Web.Filters
{
    public class DefaultResultFilter : ResultFilterAttribute
    {
        public override void OnResultExecuting(ResultExecutingContext context)
        {
            // Reads the result's Value property by reflection, so any result type that exposes one
            // is unwrapped the same way. The original status code is not carried over, because
            // ResultCode is always set to 200.
            PropertyInfo propInfo = context.Result.GetType().GetProperty("Value");
            object result = propInfo.GetValue(context.Result, null);

            var payload = new PayloadViewModel
            {
                Result = result,
                ResultCode = StatusCodes.Status200OK
            };
            context.Result = new ObjectResult(payload);
        }
    }
}
