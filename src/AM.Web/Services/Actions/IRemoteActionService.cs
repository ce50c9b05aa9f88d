/*
 * Asynchronous contract for running a named command on one computer, tagged with subscriber and
 * action identifiers.
 */
using System;
using System.Threading.Tasks;

namespace AM.Web.Services.Actions
{
    public interface IRemoteActionService
    {
        Task Execute(Guid environmentId, Guid computerId, string commandName, string subscriberId, Guid actionId);
    }
}
