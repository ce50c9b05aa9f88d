/*
 * Gives a Progress<HypervisorProgressInfo> a Guid identity, either newly generated or supplied by
 * the caller, so reporters can be told apart.
 */
using System;
using AutomationMachine.Data.Threading;

namespace AM.Web.Services.ProgressReporting;

public class AmHypervisorProgress: Progress<HypervisorProgressInfo>
{
    public Guid Id { get; private set; }
    public AmHypervisorProgress()
    {
        Id = Guid.NewGuid();
    }

    public AmHypervisorProgress(Guid id)
    {
        Id = id;
    }
}
