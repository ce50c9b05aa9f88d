/*
 * Declares the read of dashboard parameter data kept for one computer.
 */
using System;
using System.Collections.Generic;

namespace AutomationMachine.Data.Domain.Persistence
{
    public partial interface IAMRepository
    {
        List<DashboardComputerParamaterData> ReadComputerMetrics(Guid computerId);
    }
}
