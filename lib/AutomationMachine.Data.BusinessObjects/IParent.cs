namespace AutomationMachine.Data.BusinessObjects
{
    /// <summary>
    /// An object that owns variables, filters or action sets.
    /// </summary>
    public interface IParent
    {
        System.Guid Id { get; }
    }
}
