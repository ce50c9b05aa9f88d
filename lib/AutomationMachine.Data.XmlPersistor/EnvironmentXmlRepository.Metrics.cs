using System;
using System.Collections.Generic;
using System.IO;

namespace AutomationMachine.Data.XmlPersistor
{
    public partial class EnvironmentXmlRepository
    {
        /// <summary>
        /// The parameters that the computer's AM agent last measured, kept in monitoring/systems/{computer id}/Metrics.xml;
        /// none while it has reported nothing.
        /// </summary>
        public List<DashboardComputerParamaterData> ReadComputerMetrics(Guid computerId)
        {
            return XmlStore.Load<List<DashboardComputerParamaterData>>(Path.Combine(SystemFolder(computerId), "Metrics.xml"));
        }
    }
}
