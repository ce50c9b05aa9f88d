// Stand-in support: the settings that the stand-ins in stubs/ read (the registry's values, the domain's
// accounts file, ...). Program hands the program's configuration in at start.
using Microsoft.Extensions.Configuration;

namespace AM.Stubs
{
    public static class StandInSettings
    {
        public static IConfiguration Configuration { get; set; }

        public static string Get(string key)
        {
            return Configuration?[key];
        }
    }
}
