/*
 * Settings that FolderProtection copies once: the guarded path prefix and the policy name.
 */
using Microsoft.AspNetCore.Http;

namespace AM.Web.Utilities.FolderProtection
{
	public class FolderProtectionOptions
	{
		public PathString Path { get; set; }
		public string PolicyName { get; set; }
	}
}
