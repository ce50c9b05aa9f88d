namespace AutomationMachine.Data.Domain.Models
{
    /// <summary>
    /// A layer that is given to users instead of computers.
    /// </summary>
    public partial class AmUserTargetedLayer : AmLayer
    {
    }
}
