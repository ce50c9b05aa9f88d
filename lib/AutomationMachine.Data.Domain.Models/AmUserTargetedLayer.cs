namespace AutomationMachine.Data.Domain.Models
{
    /// <summary>
    /// A layer that AM delivers to users rather than computers (this store keeps none).
    /// </summary>
    public class AmUserTargetedLayer : AmLayer
    {
    }
}
