/*
 * Builds JWTs for a user name, signed with HMAC-SHA256 using a symmetric key taken from a shared
 * constant.
 */
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace AM.Web.Utilities.Startup.Authorization
{
    public static class TokenUtilities
    {
        public static SymmetricSecurityKey GetTokenSecurityKey()
        {
            // Each call makes a new key object from the UTF-8 bytes of the same constant, so every
            // key it returns is equal.
            return new SymmetricSecurityKey(Encoding.UTF8.GetBytes(AuthorizationConstants.TokenSecret));
        }

        public static JwtSecurityToken CreateSecurityToken(AmAuthorizationContext authorizationContext)
        {
            // The name is stored twice, under the custom username claim type and under
            // ClaimTypes.Name. Jti is a new Guid, so two tokens issued together for one user still
            // differ.
            var claims = new List<Claim>
            {
                new Claim(AuthorizationConstants.UsernameClaimType, authorizationContext.UserName), 
                new Claim(ClaimTypes.Name, authorizationContext.UserName),
                new Claim(JwtRegisteredClaimNames.Jti, System.Guid.NewGuid().ToString()),
            };

            // No audience is set, and the token expires the lifetime constant's number of minutes
            // after the current UTC time.
            var token = new JwtSecurityToken(
                issuer: AuthorizationConstants.TokenIssuer,
                claims: claims,
                expires: System.DateTime.UtcNow.AddMinutes(AuthorizationConstants.TokenLifetimeInMinutes),
                signingCredentials: new SigningCredentials(GetTokenSecurityKey(), SecurityAlgorithms.HmacSha256));

            return token;
        }
    }
}
