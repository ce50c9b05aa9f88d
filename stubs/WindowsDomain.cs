// Stand-in for the Windows domain (its domain controller over LDAP and the SID <-> account name lookups of
// System.Security.Principal), which this machine lacks. The domain's accounts are kept in the JSON file that
// the setting "Domain:File" names:
//   { "Name": "AMLAB", "Accounts": [ { "Name": "jdoe", "Sid": "S-1-5-21-1000-1001", "Password": "..." } ] }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using AM.Stubs;
using Newtonsoft.Json;

namespace AM.Stubs
{
    public class StandInDomain
    {
        public string Name { get; set; }
        public List<StandInDomainAccount> Accounts { get; set; } = new List<StandInDomainAccount>();

        public static StandInDomain Load()
        {
            var file = StandInSettings.Get("Domain:File");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return new StandInDomain();
            }

            return JsonConvert.DeserializeObject<StandInDomain>(File.ReadAllText(file)) ?? new StandInDomain();
        }

        public string QualifiedName(StandInDomainAccount account)
        {
            return Name + "\\" + account.Name;
        }

        public StandInDomainAccount FindByName(string domain, string userName)
        {
            if (!string.Equals(domain, Name, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return Accounts.FirstOrDefault(a => string.Equals(a.Name, userName, StringComparison.OrdinalIgnoreCase));
        }

        public StandInDomainAccount FindByQualifiedName(string qualifiedName)
        {
            var parts = (qualifiedName ?? string.Empty).Split('\\');
            return parts.Length == 2 ? FindByName(parts[0], parts[1]) : null;
        }
    }

    public class StandInDomainAccount
    {
        public string Name { get; set; }
        public string Sid { get; set; }
        public string Password { get; set; }
    }
}

namespace System.Security.Principal
{
    public abstract class IdentityReference
    {
        public abstract string Value { get; }

        public abstract IdentityReference Translate(Type targetType);
    }

    public class SecurityIdentifier : IdentityReference
    {
        private readonly string _sid;

        public SecurityIdentifier(string sddlForm)
        {
            if (string.IsNullOrEmpty(sddlForm) || !sddlForm.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Value was invalid.", nameof(sddlForm));
            }

            _sid = sddlForm;
        }

        public override string Value => _sid;

        public override IdentityReference Translate(Type targetType)
        {
            var domain = StandInDomain.Load();
            var account = domain.Accounts.FirstOrDefault(a => string.Equals(a.Sid, _sid, StringComparison.OrdinalIgnoreCase));
            if (account == null)
            {
                throw new IdentityNotMappedException("Some or all identity references could not be translated.");
            }

            return targetType == typeof(NTAccount) ? new NTAccount(domain.QualifiedName(account)) : this;
        }
    }

    public class NTAccount : IdentityReference
    {
        private readonly string _name;

        public NTAccount(string name)
        {
            _name = name;
        }

        public override string Value => _name;

        public override IdentityReference Translate(Type targetType)
        {
            var account = StandInDomain.Load().FindByQualifiedName(_name);
            if (account == null)
            {
                throw new IdentityNotMappedException("Some or all identity references could not be translated.");
            }

            return targetType == typeof(SecurityIdentifier) ? new SecurityIdentifier(account.Sid) : this;
        }
    }
}

namespace System.DirectoryServices.Protocols
{
    public enum AuthType
    {
        Anonymous,
        Basic,
        Negotiate
    }

    public class LdapException : Exception
    {
        public LdapException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }

    public class LdapDirectoryIdentifier
    {
        public LdapDirectoryIdentifier(string server, bool fullyQualifiedDnsHostName, bool connectionless)
        {
            Server = server;
        }

        public string Server { get; }
    }

    public class LdapConnection : IDisposable
    {
        private const int InvalidCredentials = 49;
        private const int ServerDown = 81;

        public LdapConnection(LdapDirectoryIdentifier identifier)
        {
        }

        public AuthType AuthType { get; set; }

        public void Bind(NetworkCredential credential)
        {
            var domain = StandInDomain.Load();
            if (!string.Equals(credential.Domain, domain.Name, StringComparison.OrdinalIgnoreCase))
            {
                throw new LdapException(ServerDown, "The LDAP server is unavailable.");
            }

            var account = domain.FindByName(credential.Domain, credential.UserName);
            if (account == null || account.Password != credential.Password)
            {
                throw new LdapException(InvalidCredentials, "The supplied credential is invalid.");
            }
        }

        public void Dispose()
        {
        }
    }
}
