/*
 * Sets JWT bearer as the default scheme for authenticating, challenging and signing in. Tokens
 * must name AuthorizationConstants.TokenIssuer as issuer, must be unexpired and must be signed
 * with the key from TokenUtilities; the audience is not checked. When validation fails, the
 * exception is logged through Serilog, and an expired token also gets a Token-Expired: true
 * response header, which marks expiry apart from other failures.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace AM.Web.Utilities.Startup.Authorization {
    public static class ServiceCollectionAuthenticationExtensions {
        public static IServiceCollection ConfigureAmAuthentication(this IServiceCollection services) {
            services
                .AddAuthentication(options => {
                    // Use the same scheme for all authentication methods
                    options.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
                    options.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
                    options.DefaultSignInScheme = JwtBearerDefaults.AuthenticationScheme;
                })
                .AddJwtBearer(JwtBearerDefaults.AuthenticationScheme, JwtBearerDefaults.AuthenticationScheme, options => {
                    // This options callback runs when the bearer options are built, so
                    // GetTokenSecurityKey is called then and not once per request.
                    options.TokenValidationParameters =
                        new Microsoft.IdentityModel.Tokens.TokenValidationParameters {
                            ValidateIssuer = true,
                            ValidateAudience = false,
                            ValidateLifetime = true,
                            ValidateIssuerSigningKey = true,

                            ValidIssuer = AuthorizationConstants.TokenIssuer,
                            IssuerSigningKey = TokenUtilities.GetTokenSecurityKey()
                        };

                    options.Events = new JwtBearerEvents {
                        OnAuthenticationFailed = context => {
                            // The comparison is on the exact type, so an exception derived from
                            // SecurityTokenExpiredException would not get the header.
                            if (context.Exception.GetType() ==
                                typeof(Microsoft.IdentityModel.Tokens.SecurityTokenExpiredException)) {
                                context.Response.Headers.Add("Token-Expired", "true");
                            }

                            Log.Error(context.Exception, "Authentication failed");

                            return Task.CompletedTask;
                        },
                        OnTokenValidated = context => Task.CompletedTask
                    };
                });

            return services;
        }
    }
}
