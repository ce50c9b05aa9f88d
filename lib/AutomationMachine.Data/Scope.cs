namespace AutomationMachine.Data
{
    /// <summary>
    /// Where an overridden variable applies.
    /// </summary>
    public enum Scope
    {
        Environment,
        Collection,
        Package
    }

    public class Filter
    {
        public System.Guid Id { get; set; }

        public string Name { get; set; }

        public string Expression { get; set; }
    }
}
