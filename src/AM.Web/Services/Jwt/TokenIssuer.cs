/*
 * Issues JWTs signed with HMAC-SHA256 using a shared secret key. Login tokens carry the user name
 * and a fixed Administrators role. They expire after one month when RememberMe is set and after 12
 * hours otherwise. The second overload accepts any claims and expiry time.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using AM.Web.Utilities.Startup.Authorization;
using AM.Web.ViewModels.Account;
using Microsoft.IdentityModel.Tokens;

namespace AM.Web.Services.Jwt
{
    internal class TokenIssuer : ITokenIssuer
    {
        public string CreateToken(LoginViewModel model, string username)
        {
            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.Name, username),
                new Claim(ClaimTypes.Role, "Administrators")
            };

            return CreateToken(
                claims,
                model.RememberMe ? DateTime.UtcNow.AddMonths(1) : DateTime.UtcNow.AddHours(12));
        }

        public string CreateToken(IEnumerable<Claim> claims, DateTime? expirationDate)
        {
            // The key is the UTF-8 bytes of the configured secret, and validation needs the same
            // bytes.
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(AuthorizationConstants.TokenSecret));
            var credentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

            // The issuer comes from AuthorizationConstants. The audience and not-before values are
            // left null.
            var token = new JwtSecurityToken(
                AuthorizationConstants.TokenIssuer,
                null,
                claims,
                null,
                expirationDate,
                credentials);

            return token.WriteTokenToString();
        }
    }
}
