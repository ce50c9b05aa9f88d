namespace AutomationMachine.Data
{
    /// <summary>
    /// One measured parameter of a computer (processor load, free memory, free disk space...) as its AM agent
    /// reports it for the dashboard.
    /// </summary>
    public class DashboardComputerParamaterData
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
