/*
 * The four DTAP stages, in order from development to production.
 */
namespace AutomationMachine.Data
{
    public enum EnvironmentType
    {
        Development,
        Test,
        Acceptance,
        Production
    }
}
