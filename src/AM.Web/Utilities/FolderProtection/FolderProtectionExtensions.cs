/*
 * Adds FolderProtection to the pipeline with the given options; it guards only middleware
 * registered after it.
 */
using Microsoft.AspNetCore.Builder;

namespace AM.Web.Utilities.FolderProtection
{
	public static class FolderProtectionExtensions
	{
		public static IApplicationBuilder UseProtectFolder(this IApplicationBuilder builder, FolderProtectionOptions options)
		{
			return builder.UseMiddleware<FolderProtection>(options);
		}
	}
}
