using AM.Web.ViewModels.Account;
using System;
using System.Collections.Generic;
using System.Security.Claims;

namespace AM.Web.Services.Jwt
{
    /// <summary>
    /// An object that issues tokens that is passed to it.
    /// </summary>
    interface ITokenIssuer
    {
        /// <summary>
        /// Creates a jwt token containing a set of claims with username in the audience field.
        /// </summary>
        /// <param name="model">User provided login credentials.</param>
        /// <param name="username">Username of the authenticated user.</param>
        /// <returns>Serialized jwt.</returns>
        string CreateToken(LoginViewModel model, string username);

        /// <summary>
        /// Creates a jwt token containing the provided set of claims
        /// </summary>
        /// <returns>Serialized jwt.</returns>
        string CreateToken(IEnumerable<Claim> claims, DateTime? expirationDate);
    }
}
