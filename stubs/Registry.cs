// Stand-in for the Windows registry (Microsoft.Win32.Registry), which this machine lacks: a value is read
// from the setting "Registry:<value name>", e.g. Registry:InstallPath for
// HKEY_LOCAL_MACHINE\Software\Automation Machine\InstallPath (the AM central data folder).
using AM.Stubs;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            return StandInSettings.Get("Registry:" + valueName) ?? defaultValue;
        }
    }
}
