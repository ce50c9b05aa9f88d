// Stand-in for the SCCM connector (AutomationMachine.SccmConnector), which reads the programs of an SCCM
// server's SMS provider; these machines have no SCCM server. The site is kept in the JSON file that the setting
// "Sccm:File" names:
//   { "Server": "sccm.amlab.local", "UserName": "AMLAB\\sccm", "Password": "...",
//     "Programs": [ { "PackageId": "AML00001", "PackageName": "7-Zip", "ProgramName": "Install", "UniqueId": "AML00001-Install" } ] }
// A server other than the site's fails as an unreachable one does, a wrong user or password as a refused login.
using System;
using System.Collections.Generic;
using System.IO;
using AM.Stubs;
using AutomationMachine.SccmConnector.Exceptions;
using AutomationMachine.SccmConnector.Models;
using Newtonsoft.Json;

namespace AutomationMachine.SccmConnector.Models
{
    public class InboundServerVariables
    {
        public string ServerUrl { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }

    public class SccmProgram
    {
        public string PackageId { get; set; }

        public string PackageName { get; set; }

        public string ProgramName { get; set; }

        public string UniqueId { get; set; }
    }
}

namespace AutomationMachine.SccmConnector.Exceptions
{
    public class SccmServerConnectionException : Exception
    {
        public SccmServerConnectionException(string message) : base(message)
        {
        }
    }

    public class InvalidServerConfigurationException : Exception
    {
        public InvalidServerConfigurationException(string message) : base(message)
        {
        }
    }
}

namespace AutomationMachine.SccmConnector.Utilities
{
    public static class SccmProgramExtensions
    {
        public static string GetDisplayName(this SccmProgram program)
        {
            return $"{program.PackageName} {program.ProgramName}".Trim();
        }
    }
}

namespace AutomationMachine.SccmConnector
{
    public class SccmConnectorFacade
    {
        private class Site
        {
            public string Server { get; set; }

            public string UserName { get; set; }

            public string Password { get; set; }

            public List<SccmProgram> Programs { get; set; } = new List<SccmProgram>();
        }

        public IEnumerable<SccmProgram> GetAllSccmPrograms(InboundServerVariables server)
        {
            if (string.IsNullOrWhiteSpace(server?.ServerUrl) || string.IsNullOrWhiteSpace(server.UserName))
            {
                throw new InvalidServerConfigurationException("The SCCM server and user must be given.");
            }

            var file = StandInSettings.Get("Sccm:File");
            var site = file != null && File.Exists(file) ? JsonConvert.DeserializeObject<Site>(File.ReadAllText(file)) : null;
            if (site == null || !string.Equals(site.Server, server.ServerUrl, StringComparison.OrdinalIgnoreCase))
            {
                throw new SccmServerConnectionException($"The SCCM server {server.ServerUrl} cannot be reached.");
            }

            if (!string.Equals(site.UserName, server.UserName, StringComparison.OrdinalIgnoreCase) || site.Password != server.Password)
            {
                throw new SccmServerConnectionException($"Access to the SCCM server {server.ServerUrl} is denied.");
            }

            return site.Programs;
        }
    }
}
