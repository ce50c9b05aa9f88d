/*
 * Serializes a JwtSecurityToken to its compact string form with a new JwtSecurityTokenHandler, the
 * form put into the bearer Authorization headers built elsewhere.
 */
using System.IdentityModel.Tokens.Jwt;

namespace AM.Web.Utilities.Startup.Authorization {
    public static class JwtSecurityTokenExtensions {
        public static string WriteTokenToString(this JwtSecurityToken token) {
            var jwtSecurityTokenHandler = new JwtSecurityTokenHandler();

            return jwtSecurityTokenHandler.WriteToken(token);
        }
    }
}
