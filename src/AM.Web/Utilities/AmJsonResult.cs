/*
 * Serializes any object to JSON with type names written into every object, and wraps the text as
 * an application/json content result for MVC actions.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace AM.Web.Utilities
{
    public static class AmJsonResult
    {
        public static ContentResult NewJsonResult(object result)
        {
            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };

            var resultJson = JsonConvert.SerializeObject(result, settings);
            return new ContentResult { Content = resultJson, ContentType = "application/json" };
        }
    }
}
