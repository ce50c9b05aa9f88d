/*
 * Produces the .rdp file text for one computer in an environment.
 */
using System;

namespace AM.Web.Services.Actions
{
    public interface IRemoteDesktopActionService
    {
        string GetRdpFileContent(Guid environmentId, Guid computerId);
    }
}
