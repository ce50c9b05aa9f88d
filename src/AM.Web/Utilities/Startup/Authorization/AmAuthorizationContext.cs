/*
 * Holds the signed-in user's name read from HttpContext.User.Identity; TokenHttpClient hands this
 * value to TokenUtilities to build its bearer token.
 */
using Microsoft.AspNetCore.Http;

namespace AM.Web.Utilities.Startup.Authorization {
    public struct AmAuthorizationContext {
        public string UserName {
            get;
            set;
        }

        public static AmAuthorizationContext FromHttpContext(HttpContext context) {
            return new AmAuthorizationContext {
                UserName = context.User.Identity.Name
            };
        }
    }
}
