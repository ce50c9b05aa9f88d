namespace AutomationMachine.Data.Api
{
    public enum AmObjectType
    {
        Package,
        Layer,
        Collection,
        GoldenEnvironment,
        Computer,
        UserTargetedLayer,
        MediaInfo
    }
}
