/*
 * Synchronous contract for clearing one computer's errors, keyed by environment and computer
 * identifiers.
 */
using System;

namespace AM.Web.Services.Actions
{
    public interface IComputerErrorService
    {
        void ClearErrors(Guid environmentId, Guid computerId);
    }
}
