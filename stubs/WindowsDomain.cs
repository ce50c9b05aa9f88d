// Stand-in for the Windows domain (its domain controller over LDAP and the SID <-> account name lookups of
// System.Security.Principal), which this machine lacks. The domain's accounts are kept in the JSON file that
// the setting "Domain:File" names:
//   { "Name": "AMLAB", "Accounts": [ { "Name": "jdoe", "Sid": "S-1-5-21-1000-1001", "Password": "..." } ],
//     "OrganizationalUnits": [ { "Path": "AM/Golden images", "Writers": [ "jdoe" ] } ] }
// "OrganizationalUnits" (optional) are the domain's OUs, each as its path from the domain root ("parent/child"; the
// parents of a listed OU exist too) with the accounts that may create objects in it ("Writers"; absent: every account).
// They are read through System.DirectoryServices.DirectoryEntry ("LDAP://<domain>" with an account of the domain), and
// computers join the domain into them (stubs/WinRm.cs).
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
        public List<StandInOrganizationalUnit> OrganizationalUnits { get; set; } = new List<StandInOrganizationalUnit>();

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

        /// <summary>
        /// Whether a DNS name ("amlab.local") or NetBIOS name ("AMLAB") names this domain.
        /// </summary>
        public bool IsNamed(string name)
        {
            return !string.IsNullOrEmpty(Name) && (string.Equals(name, Name, StringComparison.OrdinalIgnoreCase)
                || (name ?? string.Empty).StartsWith(Name + ".", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The account that a user name ("AMLAB\\jdoe", "jdoe@amlab.local" or "jdoe") and password log on as, or null.
        /// </summary>
        public StandInDomainAccount Authenticate(string userName, string password)
        {
            var qualified = (userName ?? string.Empty).Split('\\');
            var name = qualified.Length == 2 ? qualified[1] : qualified[0].Split('@')[0];
            var account = Accounts.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            return account == null || account.Password != password || (qualified.Length == 2 && !IsNamed(qualified[0])) ? null : account;
        }

        public bool HasOrganizationalUnit(string path)
        {
            return OrganizationalUnits.Any(o => (o.Path?.Trim('/') + "/").StartsWith(path.Trim('/') + "/", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Whether an account may create objects in an OU (one that the file lists).
        /// </summary>
        public bool MayWrite(string path, StandInDomainAccount account)
        {
            var ou = OrganizationalUnits.FirstOrDefault(o => string.Equals(o.Path?.Trim('/'), path.Trim('/'), StringComparison.OrdinalIgnoreCase));
            return ou != null && (ou.Writers == null || ou.Writers.Any(w => string.Equals(w, account.Name, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class StandInOrganizationalUnit
    {
        public string Path { get; set; }
        public List<string> Writers { get; set; }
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
            // Only the "S-1-" prefix is checked here, whereas .NET parses the whole string as a
            // SID and rejects one that is malformed after the prefix.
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

        /// <summary>
        /// A null or empty name is kept here, where .NET throws ArgumentNullException or
        /// ArgumentException.
        /// </summary>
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

        /// <summary>
        /// The server of the identifier and AuthType play no part. The credential's Domain alone
        /// must equal the file's Name (case aside), or error 81 follows. A DNS name such as
        /// "amlab.local" fails here too, although IsNamed would accept it. After that, the account
        /// and password decide error 49.
        /// </summary>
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

namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes
    {
        None = 0,
        Secure = 1
    }

    public class DirectoryServicesCOMException : Exception
    {
        public DirectoryServicesCOMException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// An object of the stand-in domain: its root ("LDAP://domain") or one of its OUs, reached with an account's credentials.
    /// </summary>
    public class DirectoryEntry
    {
        private readonly string _path;
        private readonly string _userName;
        private readonly string _password;
        private readonly string _ouPath;

        /// <summary>
        /// authenticationType is ignored, and anything after the host in path is not followed, so
        /// the entry is always the domain root. .NET instead binds to the object that a
        /// distinguished name in the path names.
        /// </summary>
        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
            : this(path, username, password, string.Empty)
        {
        }

        private DirectoryEntry(string path, string username, string password, string ouPath)
        {
            _path = path;
            _userName = username;
            _password = password;
            _ouPath = ouPath;
            Children = new DirectoryEntries(this);
        }

        public DirectoryEntries Children { get; }

        public PropertyCollection Properties { get; } = new PropertyCollection();

        /// <summary>
        /// Only allowedAttributesEffective is filled: a fixed three-name list when MayWrite allows,
        /// and null otherwise. At the root, where _ouPath is empty and matches no listed OU, it is
        /// null.
        /// </summary>
        public void RefreshCache(string[] propertyNames)
        {
            var (domain, account) = Bind();
            if (propertyNames.Contains("allowedAttributesEffective"))
            {
                Properties["allowedAttributesEffective"].Value = domain.MayWrite(_ouPath, account) ? new[] { "name", "description", "objectClass" } : null;
            }
        }

        /// <summary>
        /// Only OUs are found: "OU=" is stripped, and the joined path (for example "AM", then
        /// "AM/Golden images") must be a listed OU or a parent of one. Any other child, which .NET
        /// would return, throws.
        /// </summary>
        internal DirectoryEntry Find(string name)
        {
            var (domain, _) = Bind();
            var child = name.StartsWith("OU=", StringComparison.OrdinalIgnoreCase) ? name.Substring(3) : name;
            var childPath = _ouPath.Length == 0 ? child : _ouPath + "/" + child;
            if (!domain.HasOrganizationalUnit(childPath))
            {
                throw new DirectoryServicesCOMException("There is no such object on the server.");
            }

            return new DirectoryEntry(_path, _userName, _password, childPath);
        }

        private (StandInDomain Domain, StandInDomainAccount Account) Bind()
        {
            var domain = StandInDomain.Load();
            if (!domain.IsNamed((_path ?? string.Empty).Replace("LDAP://", string.Empty, StringComparison.OrdinalIgnoreCase).Split('/')[0]))
            {
                throw new DirectoryServicesCOMException("The server is not operational.");
            }

            return (domain, domain.Authenticate(_userName, _password) ?? throw new DirectoryServicesCOMException("The user name or password is incorrect."));
        }
    }

    public class DirectoryEntries
    {
        private readonly DirectoryEntry _parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            _parent = parent;
        }

        public DirectoryEntry Find(string name)
        {
            return _parent.Find(name);
        }
    }

    public class PropertyCollection
    {
        private readonly Dictionary<string, PropertyValueCollection> _values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        public PropertyValueCollection this[string propertyName] =>
            _values.TryGetValue(propertyName, out var value) ? value : _values[propertyName] = new PropertyValueCollection();
    }

    public class PropertyValueCollection
    {
        public object Value { get; set; }
    }
}
