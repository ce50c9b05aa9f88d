/*
 * Middleware that guards one path prefix. A request whose path starts with the configured segments
 * is checked against a named authorization policy, and on failure it gets a challenge on the
 * Cookies scheme instead of reaching later middleware. The path and policy name are copied from
 * the options once, when the pipeline is built.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace AM.Web.Utilities.FolderProtection
{
	public class FolderProtection
	{
		private readonly RequestDelegate _next;
		private readonly PathString _path;
		private readonly String _policyName;

		public FolderProtection(RequestDelegate next, FolderProtectionOptions options)
		{
			_next = next;
			_path = options.Path;
			_policyName = options.PolicyName; 
			
		}

		public async Task Invoke(HttpContext httpContext, IAuthorizationService authorizationService)
		{
			// Matching is by whole segments, so a prefix of /files matches /files/a but not
			// /filesx.
			if (httpContext.Request.Path.StartsWithSegments(_path))
			{
				var authorizationResult = await authorizationService.AuthorizeAsync(httpContext.User, null, _policyName);

				if (!authorizationResult.Succeeded)
				{
					await httpContext.ChallengeAsync("Cookies");

					return;
				}
			}

			await _next.Invoke(httpContext);
		}
	}
}
